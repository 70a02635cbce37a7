/*
 * Checks the main screen's server card, season filter and queue actions through headless Avalonia
 * against the portal, on both the WLP contract and the older Legacy one. ReadyToJoin signs in and
 * waits for the first poll. Advance moves Ann's entry one step through the portal's control
 * surface. Each test runs commands on Main and then waits for the view models to follow the
 * portal's state.
 */
using Avalonia.Headless.XUnit;
using GaldaRia.App.ViewModels;
using GaldaRia.Core.Models;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>J14 server status, J15 season and server, J17–J21 queue actions, J22 following the entry, J23 the chime.</summary>
public sealed class QueueJobTests : AppTest
{
    private async Task ReadyToJoin(string prefix)
    {
        await SignedIn(prefix);
        // The first poll has landed: the older contract's poll does not drop replies that a queue
        // action has overtaken.
        await Until(() => Main.CanJoin && (prefix == Wlp ? Main.Queue.HasQueueSnapshot : Main.Server.HasSummary));
    }

    private Task Advance() => Control($"queue/{Ann}/advance");

    [AvaloniaFact]
    public async Task Server_card_shows_the_chosen_servers_status_and_follows_it()
    {
        await ReadyToJoin(Wlp);
        Assert.Equal(("Online", "1/100", "0"), (Main.Server.ServerStateText, Main.Server.OnlineCountText, Main.Server.QueueLengthText));

        // Changing server G(601) on the portal must reach the card through polling alone, with no
        // command from the view.
        await Control("servers/set", new { serverId = G(601), state = "Restarting", worldReady = false });

        await Until(() => Main.Server is { ServerStateText: "Restarting", IsServerRestarting: true });
    }

    [AvaloniaFact]
    public async Task Older_contract_shows_the_servers_status_and_the_queues_spots()
    {
        await ReadyToJoin(Legacy);

        Assert.Equal(("Online", "1/100", "Join Now"), (Main.Server.ServerStateText, Main.Server.OnlineCountText, Main.JoinButtonText));
    }

    [AvaloniaFact]
    public async Task Season_choice_filters_the_roster_and_the_servers()
    {
        await ReadyToJoin(Wlp);
        Assert.Equal(["Season 2", "Season 1"], Main.Queue.Seasons.Select(s => s.Name));
        Assert.Equal("Muldraugh", Main.Queue.SelectedQueueServer?.Name);

        // Selecting "Season 1" filters players and servers as soon as the property is set, so the
        // checks after it need no Until.
        Main.Queue.SelectedSeason = Main.Queue.Seasons[1];

        // Only the staff login plays in every season; that season's server is closed.
        Assert.Equal(["Ann (staff)"], Main.Players.Select(p => p.DisplayName));
        Assert.Empty(Main.Queue.QueueServers);
        Assert.Equal("No enabled servers are available for this season.", Main.Queue.JoinBlockReason);
    }

    [AvaloniaFact]
    public async Task Joining_follows_the_entry_to_ready_with_a_countdown_and_a_chime_then_leaving_clears_it()
    {
        await ReadyToJoin(Wlp);

        Main.JoinCommand.Execute(null);
        await Until(() => Main is { InQueue: true, Position: 1 });
        Assert.Equal("Queue position: 1", Main.Queue.QueueStatusText);
        // Waiting in the queue must not chime.
        Assert.Equal(0, Chimes);

        await Advance();
        await Advance();
        await Until(() => Main.Queue.QueueStatusText == "Ready to connect" && Main.TimeLeftText is not null);
        // The countdown reads 4:5x shortly after the entry turns ready, and exactly one chime
        // sounds on that transition.
        Assert.Matches(@"^4:5\d$", Main.TimeLeftText);
        Assert.Equal(1, Chimes);

        Main.LeaveCommand.Execute(null);
        await Until(() => Main.QueueState is null && Main.CanJoin);
    }

    [AvaloniaFact]
    public async Task Chime_stays_silent_when_turned_off_in_settings()
    {
        await ReadyToJoin(Wlp);
        // The chime is turned off before joining, so the ready transition must stay silent.
        Main.ChimeEnabled = false;

        Main.JoinCommand.Execute(null);
        await Until(() => Main.InQueue);
        await Advance();
        await Advance();
        await Until(() => Main.Queue.QueueStatusText == "Ready to connect");

        Assert.Equal(0, Chimes);
    }

    [AvaloniaFact]
    public async Task Ready_entry_can_extend_its_login_once_and_drop_back_to_waiting()
    {
        await ReadyToJoin(Wlp);
        Main.JoinCommand.Execute(null);
        await Until(() => Main.InQueue);
        await Advance();
        await Advance();
        await Until(() => Main.CanExtendLogin);
        // The expiry is kept so the extension can be seen as a later ExpiresAt.
        var expires = Main.QueueState!.ExpiresAt;

        Main.ExtendLoginCommand.Execute(null);
        await Until(() => Main.QueueState!.ExpiresAt > expires);
        // A login can be extended only once, so the command is no longer offered afterwards.
        Assert.False(Main.CanExtendLogin);

        // The number of places to drop back is chosen before the command and shows in the button
        // text.
        Main.Queue.DropBackPositions = 2;
        Assert.Equal("Drop back 2 places", Main.Queue.DropBackButtonText);
        Main.DropBackCommand.Execute(null);
        await Until(() => Main.QueueState?.WlpStatus == "Waiting");
    }

    [AvaloniaFact]
    public async Task Refused_action_shows_the_portals_message()
    {
        await ReadyToJoin(Wlp);
        // Disabling the server makes the portal refuse the join; its message reaches ActionError
        // and the member is not queued.
        await Control("servers/set", new { serverId = G(601), enabled = false });

        Main.JoinCommand.Execute(null);

        await Until(() => Main.Queue.ActionError == "This server is closed.");
        Assert.False(Main.InQueue);
    }

    [AvaloniaFact]
    public async Task Older_contract_joins_swaps_extends_drops_back_and_leaves()
    {
        await ReadyToJoin(Legacy);
        // The first selected player is Alice; choosing the staff player while queued enables a
        // swap, and the queue state must then show the staff player.
        var alice = Main.SelectedPlayer!;
        var staff = Main.Players.Single(p => p.IsStaff);

        Main.JoinCommand.Execute(null);
        await Until(() => Main.InQueue);
        Main.SelectedPlayer = staff;
        Assert.True(Main.CanSwap);
        Main.SwapCommand.Execute(null);
        await Until(() => Main.QueueState!.SelectedPlayer.PlayerId == staff.PlayerId);

        await Until(() => Main.CanDropBack);
        Main.DropBackCommand.Execute(null);
        await Until(() => Main.QueueState!.DropBacksUsedThisSession == 1);
        // Under the older contract drop-backs are counted per session against a maximum of 3.
        Assert.Equal("Drop-backs used: 1/3", Main.DropBacksUsedText);

        await Advance();
        await Advance();
        await Until(() => Main.CanExtendLogin);
        Main.ExtendLoginCommand.Execute(null);
        await Until(() => Main.QueueState!.DidExtendLoginChance);

        Main.LeaveCommand.Execute(null);
        // Leaving under the older contract clears both the queue flag and the active session.
        await Until(() => Main.QueueState is { InQueue: false, HasActiveSession: false });
        Assert.NotEqual(alice.PlayerId, staff.PlayerId);
    }
}
