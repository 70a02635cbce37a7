/*
 * Checks MeClient and PlayersClient on the WLP and Legacy contracts. They read the roster,
 * seasons, own characters, online lists, search and public profiles of the seeded members Ann and
 * Bob. The WLP tests check how accounts become players, how seasons scope the results, and that
 * picture paths stay relative to the portal. The legacy tests check that values are read as sent,
 * except that a zero age is dropped.
 */
using GaldaRia.Core.Models;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>Roster, own and public characters, online list and search, in both contracts.</summary>
public sealed class RosterTests : PortalTest
{
    [Fact]
    public async Task Wlp_accounts_become_players_with_seasons_and_owned_picture_paths()
    {
        var l = Start(Wlp);
        await SignIn(l, Ann);

        var me = (await l.Me.GetMeAsync())!;
        var (players, seasons) = await l.Me.GetRosterAsync();

        // Ann is staff, yet her access level is None.
        Assert.Equal(("100000000000000001", "Ann", true, StaffAccessLevel.None), (me.DiscordId, me.Username, me.IsStaff, me.StaffAccessLevel));
        Assert.Null(me.Avatar);
        // With no avatar value, AvatarUrl is still an absolute URL on the portal's base address.
        Assert.StartsWith(Stub.BaseAddress!.ToString(), me.AvatarUrl);
        Assert.Equal(["Season 2", "Season 1"], seasons!.Select(s => s.Name));
        var staff = players[0];
        // The staff login comes first, named "Ann (staff)", and has no picture.
        Assert.Equal((G(101), "Ann (staff)", PlayerType.Staff, null), (staff.PlayerId, staff.Username, staff.Type, staff.CharacterImageUrl));
        var alice = players[1];
        Assert.Equal((G(102), "ann_alice", PlayerType.Character, G(201), "Alice Marsh", CharacterStatus.Alive),
            (alice.PlayerId, alice.Username, alice.Type, alice.CharacterId, alice.CharacterName, alice.CharacterStatus));
        // An own character's picture is a relative path under my-character-pictures, keyed by
        // picture id G(301) rather than by character id.
        Assert.Equal($"/api/launcher/v1/my-character-pictures/{G(301)}", alice.CharacterImageUrl);
        Assert.Equal((G(502), "Season 2"), (alice.SeasonId, alice.SeasonName));
        // Alice may queue on two servers, of which only the first is enabled.
        Assert.Equal([true, false], alice.QueueServers!.Select(s => s.Enabled));
        var arthur = players[2];
        // Arthur's login cannot be used, and the reasons are listed.
        Assert.Equal((false, null), (arthur.CanUseCredentials, arthur.CharacterStatus));
        Assert.NotEmpty(arthur.UnavailableReasons!);

        var own = (await l.Me.GetCharacterAsync(G(201)))!;
        Assert.Equal(("Alice Marsh", "Peaceful", alice.CharacterImageUrl, 29), (own.Name, own.PlayStyle, own.ImageUrl, own.Age));
        Assert.Null(await l.Me.GetCharacterAsync(G(203))); // Bob's: 404 → null
        // The relative picture path resolves against the portal's base address and serves a PNG.
        var picture = await new HttpClient { BaseAddress = Stub.BaseAddress }.GetAsync(alice.CharacterImageUrl);
        Assert.Equal("image/png", picture.EnsureSuccessStatusCode().Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Wlp_online_is_scoped_to_the_season_and_search_filters_and_pages()
    {
        var l = Start(Wlp);
        await SignIn(l);

        // Scoping to season G(502) lists only Alice; without a season two characters are online.
        var inSeason2 = await l.Players.GetOnlineAsync(seasonId: G(502));
        Assert.Equal(["Alice Marsh"], inSeason2.Select(c => c.Name));
        Assert.True(inSeason2[0].IsOnlineNow);
        // Public pictures use characters/{id}/picture, a different path from own pictures.
        Assert.Equal($"/api/launcher/v1/characters/{G(201)}/picture", inSeason2[0].ImageUrl);
        Assert.Equal(2, (await l.Players.GetOnlineAsync()).Count);

        // Name search ignores case.
        Assert.Equal(["Bella Stone"], (await l.Players.SearchAsync("sTONe")).Results.Select(c => c.Name));
        var dead = await l.Players.SearchAsync(null, graveyard: true, playStyle: PlayStyle.Violent);
        Assert.Equal(("Arthur Vale", "Graveyard"), (dead.Results.Single().Name, dead.Results[0].Status));
        // Page 2 of season G(501) returns page size 24 and total 1 with no results. The logged
        // query shows that unset filters are left out.
        var page2 = await l.Players.SearchAsync(null, page: 2, seasonId: G(501));
        Assert.Equal((2, 24, 1), (page2.Page, page2.PageSize, page2.Total));
        Assert.Empty(page2.Results);
        Assert.Contains($"GET /api/launcher/v1/characters?page=2&seasonId={G(501)} 200", await Log());

        var profile = (await l.Players.GetCharacterByIdAsync(G(202)))!;
        Assert.Equal(("Graveyard", "Violent"), (profile.Status, profile.PlayStyle));
        Assert.NotNull(profile.GraveyardedAt);
        Assert.Null(await l.Players.GetCharacterByIdAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Legacy_roster_and_own_character_are_read_as_sent_and_a_zero_age_is_dropped()
    {
        var l = Start(Legacy);
        await SignIn(l, Bob);

        var (players, seasons) = await l.Me.GetRosterAsync();
        // The older contract sends no seasons, so seasons is null.
        Assert.Null(seasons);
        Assert.Equal([CharacterStatus.Alive, CharacterStatus.PendingReview], players.Select(p => p.CharacterStatus));
        Assert.Equal(("bob_bella", "bella-pass", true), (players[0].Username, players[0].Password, players[0].IsOnlineNow));
        // Under the older contract picture URLs come back absolute on the portal's address.
        Assert.StartsWith(Stub.BaseAddress!.ToString(), players[0].CharacterImageUrl);
        // A character pending review cannot use its login.
        Assert.False(players[1].CanUseCredentials);

        var bruno = (await l.Me.GetCharacterAsync(G(204)))!; // sent with age 0
        // An age of 0 is read as no age.
        Assert.Null(bruno.Age);
        Assert.Equal(("bob_bruno", 190), (bruno.Player.Username, bruno.HeightCm));
        Assert.NotEmpty(bruno.Skills);
        Assert.Equal(0, bruno.Stats.ZombieKills);
        Assert.Null(await l.Me.GetCharacterAsync(G(201))); // Ann's: 404 → null
        Assert.Equal(StaffAccessLevel.None, (await l.Me.GetMeAsync())!.StaffAccessLevel);
    }

    [Fact]
    public async Task Legacy_online_search_and_public_profile()
    {
        var l = Start(Legacy);
        await SignIn(l);

        Assert.Equal(["Alice Marsh", "Bella Stone"], (await l.Players.GetOnlineAsync()).Select(c => c.Name));
        var found = await l.Players.SearchAsync("a", onlyOnline: true, minAge: 30);
        Assert.Equal((1, 12, "Bella Stone"), (found.Total, found.PageSize, found.Results.Single().Name));
        // The older contract pages by 12 and sends search, page, onlyOnline and minAge in that
        // order.
        Assert.Contains("GET /api/v1/characters?search=a&page=1&onlyOnline=true&minAge=30 200", await Log());

        var arthur = (await l.Players.GetCharacterByIdAsync(G(202)))!;
        // The older contract's status is kept as sent, in lower case, unlike WLP's "Graveyard".
        Assert.Equal(("graveyard", "Ann", 41), (arthur.Status, arthur.DiscordUsername, arthur.Age));
        Assert.NotNull(arthur.GraveyardStory);
        Assert.Null(await l.Players.GetCharacterByIdAsync(G(204))); // pending review: not public
    }
}
