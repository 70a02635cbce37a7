/*
 * Decides, from each new queue snapshot, whether the app should launch the game by itself,
 * remembering what it last launched so the same entry or join time does not launch twice in a row.
 * Queues that carry an EntryId are followed through their status strings; when there is no
 * EntryId, the decision falls back to a change in JoinGameTime. MarkLaunched records a launch
 * started some other way. ShouldAssistTravel reads the same launched-entry state.
 */
using GaldaRia.Core.Models;

namespace GaldaRia.App.Services.MainScreen;

public sealed class AutoLaunchCoordinator
{
    /// <summary>
    /// The last launched join time and entry id are compared against new snapshots to suppress
    /// repeats.
    /// </summary>
    private DateTime? _lastLaunchedJoinGameTime;
    private Guid? _lastLaunchedEntryId;
    /// <summary>
    /// Holds the entry last seen in Waiting or Provisioning; a Ready entry can only auto-launch if
    /// it was first seen queuing here.
    /// </summary>
    private Guid? _queuedEntryId;

    public bool ShouldLaunch(QueueMe? queueState, bool autoLaunchEnabled, bool canLaunchGame)
    {
        if (queueState?.EntryId is { } entryId)
        {
            // Travel entries are handled by ShouldAssistTravel and never auto-launch.
            if (queueState.LinkedTravelId is not null)
            {
                return false;
            }

            if (queueState.WlpStatus is "Waiting" or "Provisioning")
            {
                _queuedEntryId = entryId;
            }

            // A reconnect of the same entry id counts as already launched.
            if (queueState.WlpStatus is "Connected" or "Reconnecting")
            {
                MarkLaunched(queueState);
            }

            // Launch needs every condition: auto-launch on, launching possible, status Ready, the
            // entry previously seen queuing, and not already launched. An entry first observed
            // already at Ready never matches _queuedEntryId, so it is not launched.
            if (!autoLaunchEnabled || !canLaunchGame || queueState.WlpStatus != "Ready" || entryId != _queuedEntryId || entryId == _lastLaunchedEntryId)
            {
                return false;
            }

            _lastLaunchedEntryId = entryId;
            return true;
        }

        // With no entry id, the remembered queued entry is dropped, so that entry must be seen
        // queuing again before a Ready can launch it.
        _queuedEntryId = null;

        if (!autoLaunchEnabled || !canLaunchGame)
        {
            return false;
        }

        var joinGameTime = queueState?.JoinGameTime;
        // The same join time on later polls is ignored, while a new value triggers one more
        // launch.
        if (joinGameTime is null || joinGameTime == _lastLaunchedJoinGameTime)
        {
            return false;
        }

        _lastLaunchedJoinGameTime = joinGameTime;
        return true;
    }

    /// <summary>
    /// A travel entry shares the EntryId but carries LinkedTravelId; assistance is offered while it
    /// is waiting, provisioning or ready and the entry has not been launched yet.
    /// </summary>
    public bool ShouldAssistTravel(QueueMe? state)
    {
        if (state?.LinkedTravelId is not null
            && state.EntryId is { } entryId
            && state.WlpStatus is "Waiting" or "Provisioning" or "Ready")
        {
            return entryId != _lastLaunchedEntryId;
        }
        return false;
    }

    /// <summary>
    /// When an entry id is present, only it is recorded and the join time is left unchanged.
    /// </summary>
    public void MarkLaunched(QueueMe? queueState)
    {
        if (queueState?.EntryId is { } entryId)
        {
            _lastLaunchedEntryId = entryId;
            return;
        }

        if (queueState?.JoinGameTime is { } joinGameTime)
        {
            _lastLaunchedJoinGameTime = joinGameTime;
        }
    }
}
