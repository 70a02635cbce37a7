/*
 * Plays a chime on each transition into ready-to-login, meaning a Joining session with a created
 * selected player, if chimes are enabled. Observe must see every queue update so _wasReady
 * reflects the previous one. The chime runs on the thread pool so the caller is not blocked.
 */
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Models;

namespace GaldaRia.App.Services.MainScreen;

public sealed class ChimeTrigger
{
    private readonly IChimeService _chime;
    private readonly IUserPreferencesStore _prefs;
    private readonly ILogger<ChimeTrigger> _log;
    private bool _wasReady;

    public ChimeTrigger(IChimeService chime, IUserPreferencesStore prefs, ILogger<ChimeTrigger> log)
    {
        _chime = chime;
        _prefs = prefs;
        _log = log;
    }

    public void Observe(QueueMe? value)
    {
        var isReady = value is { SessionState: SessionState.Joining, SelectedPlayer.IsCreated: true };
        if (isReady && !_wasReady && _prefs.Current.ChimeEnabled)
        {
            _log.LogInformation("ChimeTrigger: ready-to-login transition; firing chime.");
            _ = Task.Run(_chime.PlayChime);
        }
        // This is updated even when chimes are off, so turning them on while already ready waits
        // for the next transition.
        _wasReady = isReady;
    }
}
