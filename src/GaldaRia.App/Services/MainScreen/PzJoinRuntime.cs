/*
 * Checks the Steam installation of the game and starts it with a bundled Java agent on Windows and
 * Linux. LaunchAsync and PrepareOnStartupAsync hold the same one-slot semaphore, so a startup
 * migration and a launch never overlap. On Windows, PrepareWindowsAsync removes leftover Necroid
 * files when the migration check finds work and then calls PrepareJoinArgumentsAsync; on Linux
 * that method is called directly. It validates the bundle catalog, the game jar hash, the Java
 * runtime version and the agent hash, seeds client module activation, and returns JVM arguments
 * that PzManagedLaunch combines with heap and GC settings.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using GaldaRia.App.Services.PzJvm;
using GaldaRia.Core;
using GaldaRia.Platform;
using GaldaRia.Platform.Posix;
using GaldaRia.Platform.Windows;

namespace GaldaRia.App.Services.MainScreen;

/// <summary>
/// Prepares Project Zomboid for launch on Windows and Linux.
/// </summary>
internal sealed class PzJoinRuntime
{
    private readonly IOptions<LauncherOptions> _options;
    private readonly IUserPreferencesStore _prefs;
    private readonly IPzProcessDetector _pzDetector;
    private readonly IToastService _toasts;
    private readonly ILogger<PzJoinRuntime> _log;
    /// <summary>
    /// A single permit shared by launch and startup preparation; a Join click during startup
    /// migration waits until the migration has finished.
    /// </summary>
    private readonly SemaphoreSlim _prepareGate = new(1, 1);

    public PzJoinRuntime(
        IOptions<LauncherOptions> options,
        IUserPreferencesStore prefs,
        IPzProcessDetector detector,
        IToastService toasts,
        ILogger<PzJoinRuntime> log)
    {
        _options = options;
        _prefs = prefs;
        _pzDetector = detector;
        _toasts = toasts;
        _log = log;
    }

    private static string ConfigDirectory => ClientJavaMods.ConfigDirectory;

    private static string ProjectPalDirectory =>
        Path.Combine(AppContext.BaseDirectory, "ProjectPal");

    /// <summary>True when bundled ProjectPal assets exist beside the launcher.</summary>
    public static bool HasProjectPalAssets =>
        File.Exists(Path.Combine(ProjectPalDirectory, "index.html"));

    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>
    /// Path of the client IPC endpoint file in the config directory.
    /// </summary>
    public string EndpointPath => Path.Combine(ConfigDirectory, "ipc", "client.json");

    /// <summary>
    /// Launch Steam Project Zomboid directly with the bundled Java agent.
    /// Returns the process id, or null when the game is already running.
    /// </summary>
    public async Task<int?> LaunchAsync(CancellationToken ct)
    {
        await _prepareGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Null means the game is already running, not an error; the method then starts
            // nothing.
            if (_pzDetector.IsPzRunning())
            {
                return null;
            }
            var requestedHeap = _prefs.Current.PzHeapGiB;
            // The resolved heap, in GiB, is used both for the launch arguments and for the
            // low-memory warning below.
            var heap = PzHeap.Resolve(requestedHeap, PzMemory.InstalledGiB);
            var useG1 = _prefs.Current.PzUseG1;

            string gameDirectory;
            ProcessStartInfo startInfo;
            if (OperatingSystem.IsWindows())
            {
                gameDirectory = WindowsSteamPz.FindGameDirectory()
                    ?? throw new InvalidOperationException("The Windows Steam installation of Project Zomboid was not found.");
                // Signing in to Steam can take up to 30 seconds, and the game may have been
                // started in the meantime, so the running check is repeated.
                await EnsureSteamSessionAsync(ct).ConfigureAwait(false);
                if (_pzDetector.IsPzRunning())
                {
                    return null;
                }
                // No status service is passed, so any pending Necroid migration runs here without
                // progress reporting.
                var args = await PrepareWindowsAsync(gameDirectory, status: null, ct).ConfigureAwait(false);
                startInfo = PzManagedLaunch.CreateWindows(gameDirectory, args, heap, useG1);
            }
            else if (OperatingSystem.IsLinux())
            {
                gameDirectory = LinuxSteamPz.FindGameDirectory()
                    ?? throw new InvalidOperationException("The native Steam installation of Project Zomboid was not found. Install the Linux version through Steam.");
                // No legacy migration callback is passed on Linux.
                var args = await PrepareJoinArgumentsAsync(gameDirectory, migrateLegacyFiles: null, ct).ConfigureAwait(false);
                startInfo = PzManagedLaunch.CreateLinux(gameDirectory, args, heap, useG1);
            }
            else
            {
                throw new PlatformNotSupportedException("Project Zomboid launch is available on Windows and Linux.");
            }

            // Hashing and staging take time, so the running check is repeated right before the
            // process is started.
            if (_pzDetector.IsPzRunning())
            {
                return null;
            }
            // Warns when free memory is below the heap plus 2 GiB; for example, a 6 GiB heap needs
            // 8 × 2^30 bytes. A null reading skips the warning, and the launch goes ahead either
            // way.
            if (PzMemory.AvailableBytes() is { } availableBytes && availableBytes < (heap + 2) * (1L << 30))
            {
                _toasts.Show(
                    $"Available system memory is low for a {heap} GiB Java heap. Close other apps if the game stutters or fails to load.",
                    TimeSpan.FromSeconds(8));
            }
            // Last cancellation point; once Process.Start returns, the game keeps running
            // regardless of ct.
            ct.ThrowIfCancellationRequested();
            // Disposing only releases the Process handle; the started game is not affected.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Steam Project Zomboid could not be started.");
            return process.Id;
        }
        finally
        {
            _prepareGate.Release();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task EnsureSteamSessionAsync(CancellationToken ct)
    {
        if (HasSteamSession()) return;
        var steamDirectory = WindowsSteamPz.FindSteamDirectory()
            ?? throw new InvalidOperationException("Open Steam and sign in before launching Project Zomboid.");
        var steamExecutable = Path.Combine(steamDirectory, "steam.exe");
        var steamStart = new ProcessStartInfo(steamExecutable)
        {
            WorkingDirectory = steamDirectory,
            UseShellExecute = true,
        };
        // The handle is discarded at once; success is judged only by polling the registry below.
        using var _ = Process.Start(steamStart);

        var wait = Stopwatch.StartNew();
        // Polls every 500 ms for up to 30 seconds; cancellation surfaces as an exception from
        // Task.Delay.
        while (wait.Elapsed < TimeSpan.FromSeconds(30))
        {
            await Task.Delay(500, ct).ConfigureAwait(false);
            if (HasSteamSession()) return;
        }

        throw new InvalidOperationException("Sign in to Steam, then try again.");
    }

    // Steam records the signed-in user and its process id under
    // HKCU\Software\Valve\Steam\ActiveProcess; the process must still be Steam.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool HasSteamSession()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
        // Both values must be integers, ActiveUser must be nonzero and pid positive; anything else
        // counts as signed out.
        if (key?.GetValue("ActiveUser") is not int activeUser || activeUser == 0
            || key.GetValue("pid") is not int pid || pid <= 0)
        {
            return false;
        }
        try
        {
            using var process = Process.GetProcessById(pid);
            // If the recorded pid now belongs to another program, the name check fails and the
            // session counts as absent.
            return process.ProcessName.Equals("steam", StringComparison.OrdinalIgnoreCase) && !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public async Task PrepareOnStartupAsync(OperationStatus.IOperationStatusService status)
    {
        // Runs only on Windows with UsesWlp set; otherwise it returns without any work.
        if (!OperatingSystem.IsWindows() || !_options.Value.UsesWlp) return;
        await _prepareGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var directory = WindowsSteamPz.FindGameDirectory();
            // Nothing to migrate means no status is started and no files are touched.
            if (directory is null || !HasLegacyMigration(directory)) return;
            if (_pzDetector.IsPzRunning())
                throw new InvalidOperationException("Close Project Zomboid to finish replacing Necroid, then restart the launcher or click Join.");
            // CancellationToken.None: once begun, the startup migration is not cancelled.
            await PrepareWindowsAsync(directory, status, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _prepareGate.Release();
        }
    }

    private static string LegacyToolsCache => AppPaths.NecroidDir;

    private static bool HasLegacyMigration(string directory) =>
        LegacyNecroidMigration.HasWork(directory, LegacyToolsCache,
            AppPaths.AutoJoinFilePath);

    private async Task<string[]> PrepareWindowsAsync(
        string directory, OperationStatus.IOperationStatusService? status,
        CancellationToken ct)
    {
        // With no migration work pending, this path reports no status.
        if (!HasLegacyMigration(directory))
            return await PrepareJoinArgumentsAsync(directory, migrateLegacyFiles: null, ct).ConfigureAwait(false);
        status?.Start("Replacing Necroid");
        status?.SetStatus("Checking the Steam installation and Java bundle…");
        try
        {
            var removed = 0;
            // Migration is passed as a callback, so files are removed only after the catalog, game
            // jar, Java runtime and agent checks pass, and before the loose-class check that
            // follows it.
            var joinArguments = await PrepareJoinArgumentsAsync(directory, () =>
            {
                status?.SetStatus("Removing Necroid files…");
                removed = LegacyNecroidMigration.RemoveFromBuild42(directory, ct);
            }, ct).ConfigureAwait(false);
            // Runs only when argument preparation succeeded; on any exception the status is
            // completed as failed and the exception is rethrown.
            LegacyNecroidMigration.Finish(directory, LegacyToolsCache, AppPaths.AutoJoinFilePath);
            _log.LogInformation("Removed Necroid workspace and cache, legacy join file, and {ClassCount} loose game classes.", removed);
            status?.Complete(true);
            return joinArguments;
        }
        catch (Exception ex)
        {
            status?.Complete(false, ex.Message);
            throw;
        }
    }

    private async Task<string[]> PrepareJoinArgumentsAsync(string pzDirectory, Action? migrateLegacyFiles, CancellationToken ct)
    {
        // On Linux, stage the bundle off an AppImage mount before using it.
        var bundle = ClientJavaMods.BundleDirectory(_options.Value);
        var catalogPath = Path.Combine(bundle, "module-catalog.json");
        if (!File.Exists(catalogPath))
            throw new InvalidOperationException("This launcher build has no bundled Build 42 join runtime.");
        if (OperatingSystem.IsLinux())
        {
            // StageIfMounted may return another directory, so the catalog path is recomputed and
            // the agent path and bundleDir argument then point at the staged copy.
            bundle = AppImagePayload.StageIfMounted(bundle, "module-catalog.json", ct);
            catalogPath = Path.Combine(bundle, "module-catalog.json");
        }
        var catalog = await File.ReadAllTextAsync(catalogPath, ct).ConfigureAwait(false);
        using var metadata = JsonDocument.Parse(catalog);
        var root = metadata.RootElement;
        var pz = root.GetProperty("pz");
        // The catalog must declare production mode and list the wl-launcher-join module on the
        // client side; a missing property makes GetProperty throw.
        if (root.GetProperty("artifactMode").GetString() != "production" ||
            !root.GetProperty("modules").EnumerateArray().Any(module =>
                module.GetProperty("id").GetString() == "wl-launcher-join"
                && module.GetProperty("side").GetString() == "client"))
        {
            throw new InvalidOperationException("The bundled Java release does not contain the production client join bridge.");
        }
        await using var gameJar = File.OpenRead(Path.Combine(pzDirectory, "projectzomboid.jar"));
        // Convert.ToHexString yields uppercase hex, so the comparison with the catalog hash
        // ignores case.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(gameJar, ct).ConfigureAwait(false)).Equals(pz.GetProperty("projectZomboidSha256").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"This launcher needs Project Zomboid {pz.GetProperty("version").GetString()} with clean Steam files.");
        // Needs a line in jre64/release that starts with JAVA_VERSION="25; for example
        // JAVA_VERSION="25.0.1" passes and JAVA_VERSION="21.0.2" fails. Only the prefix is
        // checked, so a trailing carriage return does not matter.
        if (!File.Exists(Path.Combine(pzDirectory, "jre64", "release"))
            || !(await File.ReadAllTextAsync(Path.Combine(pzDirectory, "jre64", "release"), ct)
                    .ConfigureAwait(false))
                .Split('\n').Any(line => line.StartsWith("JAVA_VERSION=\"25", StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("The Build 42 Java 25 runtime is missing. "
                + "Verify the game through Steam.");
        }
        // The Java agent must be exactly the bundled artifact.
        var agentPath = Path.Combine(bundle, "wasteland-runtime.jar");
        await using var agentJar = File.OpenRead(agentPath);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(agentJar, ct).ConfigureAwait(false))
                .Equals(root.GetProperty("runtime").GetProperty("sha256").GetString(),
                    StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The bundled Java agent did not pass its integrity check.");
        }

        migrateLegacyFiles?.Invoke();
        var zombieDirectory = Path.Combine(pzDirectory, "zombie");
        // Checked after migration, so any .class file anywhere under the zombie directory blocks
        // the launch.
        if (Directory.Exists(zombieDirectory)
            && Directory.EnumerateFiles(zombieDirectory, "*.class", SearchOption.AllDirectories).Any())
        {
            throw new InvalidOperationException("Unrecognized loose game classes were found. Restore the clean Steam installation before loading the Java bundle.");
        }
        // Only modules whose side is client or both are seeded; server-only modules are skipped.
        ClientJavaMods.SeedActivation(ConfigDirectory,
            root.GetProperty("modules").EnumerateArray()
                .Where(static module =>
                    module.GetProperty("side").GetString() is "client" or "both")
                .Select(static module => module.GetProperty("id").GetString()!));
        var arguments = new List<string>
        {
            $"-javaagent:{agentPath}",
            "-Dwasteland.side=client",
            $"-Dwasteland.bundleDir={bundle}",
            $"-Dwasteland.configDir={ConfigDirectory}",
            "-Dwasteland.artifactMode=production",
            "-DgaldariaJoin=true"
        };
        // The assets property is added only when index.html exists beside the launcher.
        if (HasProjectPalAssets)
        {
            // Like the bundle dir above: stage off the mount on Linux.
            var palSource = OperatingSystem.IsLinux()
                ? AppImagePayload.StageIfMounted(ProjectPalDirectory, "index.html", ct)
                : ProjectPalDirectory;
            arguments.Add("-Dwasteland.projectPalAssets=" + palSource);
        }
        return arguments.ToArray();
    }

    /// <summary>
    /// True if the PID still belongs to Project Zomboid on Windows or Linux.
    /// </summary>
    public bool IsExpectedProcess(int pid)
    {
        // Each platform uses its own check; any other OS returns false.
        if (OperatingSystem.IsLinux()) return LinuxSteamPz.IsExpectedProcess(pid);
        return OperatingSystem.IsWindows() && WindowsPzProcessDetector.IsExpectedProcess(pid);
    }
}
