/*
 * Calls QueueClient and ServerClient of a composed launcher directly, under both the WLP and
 * Legacy contracts. Each test starts a launcher and signs in Ann. It then alternates client calls
 * with control calls that advance or overwrite her entry or change a server. The assertions check
 * how portal statuses map to SessionState, countdowns and permissions, and how refusals surface as
 * HttpRequestException with the portal's message and status code.
 */
using System.Net;
using GaldaRia.Core.Models;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>Queue calls of both contracts against the stand-in's queue state machine.</summary>
public sealed class QueueTests : PortalTest
{
    /// <summary>
    /// Fixed ids from World.G name the seeded players and servers used by the calls.
    /// </summary>
    static readonly Guid Alice = G(102), Staff = G(101), Muldraugh = G(601), Knox = G(602);

    [Fact]
    public async Task Wlp_queue_runs_from_no_entry_through_ready_and_launch_to_online_and_leave()
    {
        var l = Start(Wlp);
        await SignIn(l);
        Assert.Null(await l.Queue.GetMeAsync()); // literal null body

        var joined = (await l.Queue.JoinWlpAsync(Alice, Muldraugh))!;
        // A fresh entry waits at position 1 and may be left.
        Assert.Equal((SessionState.Queued, 1, true, "Waiting"), (joined.SessionState, joined.Position, joined.MemberCanLeave, joined.WlpStatus));
        var entry = joined.EntryId!.Value;

        await Control($"queue/{Ann}/advance"); // Provisioning
        await Control($"queue/{Ann}/advance"); // Ready
        var ready = (await l.Queue.GetMeAsync())!;
        // Ready maps to Joining and enables extending and dropping back, by at most 5 positions.
        Assert.Equal((SessionState.Joining, entry, true, true, 5), (ready.SessionState, ready.EntryId, ready.MemberCanExtendLogin, ready.MemberCanDropBack, ready.MaxDropBackPositions));
        // For a ready entry JoinGameTime is ExpiresAt in UTC, the time the countdown runs to.
        Assert.Equal(ready.ExpiresAt!.Value.UtcDateTime, ready.JoinGameTime);

        var extended = (await l.Queue.ExtendLoginAsync(entry, default))!;
        // Extending adds exactly five minutes to the expiry and uses up the one extension.
        Assert.Equal(TimeSpan.FromMinutes(5), extended.ExpiresAt - ready.ExpiresAt);
        Assert.False(extended.MemberCanExtendLogin);

        // Fetching launch details moves the entry to Connected: the next GetMeAsync shows Online,
        // no countdown, and the player online.
        var login = await l.Queue.GetLaunchDetailsAsync(entry, default);
        Assert.Equal(("127.0.0.1", 16261, "ann_alice", "alice-pass"), (login.Host, login.Port, login.Username, login.Password));
        var online = (await l.Queue.GetMeAsync())!;
        Assert.Equal((SessionState.Online, null), (online.SessionState, online.JoinGameTime));
        Assert.True(online.SelectedPlayer.IsOnlineNow);

        // Leaving returns null, and afterwards there is no entry at all.
        Assert.Null(await l.Queue.LeaveAsync());
        Assert.Null(await l.Queue.GetMeAsync());
    }

    [Fact]
    public async Task Wlp_entry_status_maps_to_session_state_and_only_an_unpaused_joining_entry_counts_down()
    {
        var l = Start(Wlp);
        await SignIn(l);
        var at = DateTimeOffset.UtcNow.AddMinutes(3);
        // Each row is a portal status with a pause flag and the expected state and countdown. An
        // unknown status such as "SomethingNew" maps to Leaving, and a paused Ready entry stays
        // Joining without a countdown.
        var cases = new (string Status, bool Paused, SessionState State, bool Countdown)[]
        {
            ("Waiting", false, SessionState.Queued, false), ("Provisioning", false, SessionState.Queued, false),
            ("Ready", false, SessionState.Joining, true), ("Reconnecting", false, SessionState.Joining, true),
            ("Ready", true, SessionState.Joining, false), ("Connected", false, SessionState.Online, false),
            ("Removing", false, SessionState.Leaving, false), ("SomethingNew", false, SessionState.Leaving, false),
        };
        foreach (var (status, paused, state, countdown) in cases)
        {
            // Each set overwrites the entry with the same expiry and message, so only status and
            // pause differ between rows.
            await Control($"queue/{Ann}/set", new { status, paused, expiresAt = at, message = "note" });
            var me = (await l.Queue.GetMeAsync())!;
            // JoinGameTime equals the expiry only for rows with a countdown and is null otherwise;
            // expiry, pause and message pass through unchanged.
            Assert.Equal((state, countdown ? at.UtcDateTime : null, at, paused, "note"), (me.SessionState, me.JoinGameTime, me.ExpiresAt, me.Paused, me.Message));
            Assert.Equal(state == SessionState.Queued, me.InQueue);
        }
    }

    [Fact]
    public async Task Refused_wlp_actions_throw_with_the_portals_message()
    {
        var l = Start(Wlp);
        await SignIn(l);

        // A refusal carries the portal's text as the exception message and its HTTP status: 403
        // for a closed server, 409 for a second entry.
        var closed = await Assert.ThrowsAsync<HttpRequestException>(() => l.Queue.JoinWlpAsync(Staff, Knox));
        Assert.Equal(("This server is closed.", HttpStatusCode.Forbidden), (closed.Message, closed.StatusCode));
        var entry = (await l.Queue.JoinWlpAsync(Alice, Muldraugh))!.EntryId!.Value;
        var twice = await Assert.ThrowsAsync<HttpRequestException>(() => l.Queue.JoinWlpAsync(Staff, Muldraugh));
        Assert.Equal(("You already have a queue entry.", HttpStatusCode.Conflict), (twice.Message, twice.StatusCode));
        // Launch details before the entry is ready, and dropping back while waiting, are both
        // refused with the portal's message.
        var early = await Assert.ThrowsAsync<HttpRequestException>(() => l.Queue.GetLaunchDetailsAsync(entry, default));
        Assert.Equal("Your login window is not open yet.", early.Message);
        var noDrop = await Assert.ThrowsAsync<HttpRequestException>(() => l.Queue.DropBackAsync(entry, 1, default));
        Assert.Equal("You cannot drop back now.", noDrop.Message);
    }

    [Fact]
    public async Task Wlp_drop_back_returns_a_ready_entry_to_waiting_behind_the_others()
    {
        var l = Start(Wlp);
        await SignIn(l);
        // An empty body gives Bob an entry ahead of Ann, so the server's queue length is 2 after
        // she joins.
        await Control($"queue/{Bob}/set", new { });
        var entry = (await l.Queue.JoinWlpAsync(Alice, Muldraugh))!.EntryId!.Value;
        Assert.Equal(2, (await l.Servers.GetWlpStatusesAsync())!.Single(s => s.ServerId == Muldraugh).QueueLength);
        await Control($"queue/{Ann}/advance");
        await Control($"queue/{Ann}/advance");

        // Dropping back by 1 from Ready returns the entry to Waiting at position 2, behind Bob,
        // with no expiry and no further drop-back.
        var back = (await l.Queue.DropBackAsync(entry, 1, default))!;

        Assert.Equal((SessionState.Queued, "Waiting", 2, null, false), (back.SessionState, back.WlpStatus, back.Position, back.ExpiresAt, back.MemberCanDropBack));
        // Under WLP the overview and legacy server status return null without any request to
        // /api/v1, as the request log confirms.
        Assert.Null(await l.Queue.GetOverviewAsync()); // no overview, nor server status, in WLP
        Assert.Null(await l.Servers.GetStatusAsync());
        Assert.DoesNotContain(await Log(), h => h.StartsWith("GET /api/v1/"));
    }

    [Fact]
    public async Task Legacy_queue_join_swap_extend_drop_back_and_leave()
    {
        var l = Start(Legacy);
        await SignIn(l);
        // Under the older contract, having no entry is an object in state None rather than null.
        Assert.Equal(SessionState.None, (await l.Queue.GetMeAsync())!.SessionState);

        var me = (await l.Queue.JoinAsync(Alice))!;
        Assert.Equal((true, SessionState.Queued, 1, "ann_alice"), (me.InQueue, me.SessionState, me.Position, me.SelectedPlayer.Username));
        var twice = await Assert.ThrowsAsync<HttpRequestException>(() => l.Queue.JoinAsync(Alice));
        Assert.Equal(HttpStatusCode.Conflict, twice.StatusCode);
        me = (await l.Queue.SwapAsync(Staff))!;
        Assert.Equal((true, PlayerType.Staff), (me.DidSwapFromPlayer, me.SelectedPlayer.Type));
        Assert.Equal(1, (await l.Queue.GetOverviewAsync())!.Length);

        await Control($"queue/{Ann}/advance");
        await Control($"queue/{Ann}/advance");
        var joining = (await l.Queue.GetMeAsync())!;
        Assert.Equal((SessionState.Joining, true), (joining.SessionState, joining.HasActiveSession));
        me = (await l.Queue.ExtendLoginAsync())!;
        // The older contract extends by moving JoinGameTime five minutes later.
        Assert.Equal(TimeSpan.FromMinutes(5), me.JoinGameTime - joining.JoinGameTime);
        Assert.True(me.DidExtendLoginChance);
        me = (await l.Queue.DropBackAsync())!;
        // Dropping back returns the entry to the queue, counts one drop-back and clears the
        // countdown.
        Assert.Equal((SessionState.Queued, 1, null), (me.SessionState, me.DropBacksUsedThisSession, me.JoinGameTime));

        // Leaving under the older contract returns state None rather than null.
        Assert.Equal(SessionState.None, (await l.Queue.LeaveAsync())!.SessionState);
    }

    [Fact]
    public async Task Legacy_server_status_follows_the_portals_server_state()
    {
        var l = Start(Legacy);
        await SignIn(l);
        var status = (await l.Servers.GetStatusAsync())!;
        Assert.Equal((true, true, 5, 3), (status.IsOnline, status.CanPlayersLogin, status.DropBackMinutes, status.MaxDropBacksPerSession));
        Assert.Equal(("127.0.0.1", 16261), ((await l.Servers.GetAsync())!.Host, (await l.Servers.GetAsync())!.Port));

        // A restarting server must read as offline and restarting, with logins closed.
        await Control("servers/set", new { serverId = Muldraugh, state = "Restarting" });

        status = (await l.Servers.GetStatusAsync())!;
        Assert.Equal((false, true, false), (status.IsOnline, status.IsRestarting, status.CanPlayersLogin));
        Assert.Equal(99, (await l.Queue.GetOverviewAsync())!.OpenSpots);
    }
}
