/*
 * Backs a dialog whose two commands both end by raising CloseRequested, so the view closes either
 * way. One of them first tries to start the Necroid GUI through the injected launcher.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services.Necroid;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Modal that announces the missing JDK prerequisite and offers to
/// launch Necroid in GUI mode.
/// </summary>
public partial class NecroidJdkMissingViewModel : ViewModelBase
{
    private readonly INecroidGuiLauncher _necroidGui;
    private readonly ILogger<NecroidJdkMissingViewModel> _log;

    public event EventHandler? CloseRequested;

    public NecroidJdkMissingViewModel(
        INecroidGuiLauncher necroidGui,
        ILogger<NecroidJdkMissingViewModel> log)
    {
        _necroidGui = necroidGui;
        _log = log;
    }

    [RelayCommand]
    private async Task LaunchNecroidAsync()
    {
        // A failed launch is only logged as a warning, so the dialog still closes rather than
        // passing the exception to the command.
        try
        {
            await _necroidGui.LaunchAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Necroid GUI launch failed from JDK-missing dialog.");
        }

        this.CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close() => this.CloseRequested?.Invoke(this, EventArgs.Empty);
}
