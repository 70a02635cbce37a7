/*
 * Chooses which player is selected. A user's own choice wins, then the player the queue reports,
 * then the first online player, then the current player or the first in the list.
 */
using GaldaRia.App.ViewModels;
using GaldaRia.Core.Models;

namespace GaldaRia.App.Services.MainScreen;

public static class AutoSelectionStrategy
{
    public static PlayerVm? Pick(
        IReadOnlyList<PlayerVm> players,
        QueueMe? queueState,
        PlayerVm? current,
        bool userInteracted)
    {
        // With no players nothing can be picked, so the current value, possibly null, is kept.
        if (players.Count == 0)
        {
            return current;
        }

        if (userInteracted && current is not null)
        {
            return current;
        }

        // A queue player id absent from the list falls through to the online check.
        if (queueState?.SelectedPlayer?.PlayerId is { } qid)
        {
            var match = players.FirstOrDefault(p => p.PlayerId == qid);
            if (match is not null)
            {
                return match;
            }
        }

        var online = players.FirstOrDefault(p => p.IsOnlineNow);
        if (online is not null)
        {
            return online;
        }

        return current ?? players.FirstOrDefault();
    }
}
