/*
 * Declares the patch service contract and its state enums. Callers read the current patch state, a
 * button label, update and bootstrap flags, and the accumulated log lines. They subscribe to
 * events for state, log, status text, optional progress, completion success, and a missing Java
 * tool.
 */
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services.Necroid;
using GaldaRia.Core.Models;

namespace GaldaRia.App.Services;

public interface IPatchService
{
    PatchState State { get; }
    string ButtonLabel { get; }
    bool HasModUpdates { get; }
    bool IsBootstrapping { get; }
    IReadOnlyList<string> LogLines { get; }
    event EventHandler? StateChanged;
    event EventHandler? LogAppended;
    event EventHandler<string>? StatusChanged;
    event EventHandler<double?>? ProgressChanged;
    event EventHandler<bool>? OperationCompleted;
    event EventHandler? JavaToolMissing;
    Task RefreshStateAsync(CancellationToken ct = default);
    Task PatchAsync(CancellationToken ct = default);
    Task EnsureUpToDateAsync(bool force = false, CancellationToken ct = default);
    IReadOnlySet<string> GetInstalledMods();
    IReadOnlyDictionary<string, string> GetInstalledModVersions();
}

public enum PatchState
{
    /// <summary>
    /// Unknown is the first member, so it is the default value of an unset PatchState.
    /// </summary>
    Unknown,
    Patched,
    NotPatched,
    Patching,
    Checking,
}

public enum PzJvmManagementMode
{
    Undecided,
    Enabled,
    Disabled,
}
