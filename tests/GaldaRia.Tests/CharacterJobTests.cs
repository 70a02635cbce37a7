/*
 * Drives the signed-in main screen's character features through its view models. Covered are the
 * roster with its selection and detail panel, the game login shown under Legacy, the online list
 * per season, name search and another character's public profile. Each test waits with Until for
 * the loads to settle instead of asserting straight after a change. Where the query sent matters,
 * it checks the portal request log.
 */
using Avalonia.Headless.XUnit;
using GaldaRia.App.ViewModels;
using GaldaRia.App.Views.MainScreen;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>J16 my roster, J31 the game login, J32 online now, J33 search, J34 a character's profile.</summary>
public sealed class CharacterJobTests : AppTest
{
    /// <summary>
    /// Runs under both Wlp and Legacy, so the roster must behave the same under either prefix.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(Wlp)]
    [InlineData(Legacy)]
    public async Task Roster_auto_selects_the_playable_character_and_shows_its_detail(string prefix)
    {
        await SignedIn(prefix);

        // Waiting on HasDetail and Avatar as well ensures the detail and the picture have loaded,
        // not just the list.
        await Until(() => Main.SelectedPlayer is { DisplayName: "Alice Marsh", HasDetail: true, Avatar: not null });
        // The graveyarded character is left out; staff always stay.
        Assert.Equal(["Alice Marsh", "Ann (staff)"], Main.Players.Select(p => p.DisplayName));
        // The auto-selected character is also the viewed one, which is what the detail panel
        // shows.
        Assert.Same(Main.SelectedPlayer, Main.ViewedPlayer);
        Assert.Equal("she/her", Main.ViewedPlayer!.PronounsText);
        Assert.NotNull(Find<CharacterDetailPanel>());
    }

    [AvaloniaFact]
    public async Task Older_contract_shows_the_game_login_masked_until_revealed()
    {
        await SignedIn(Legacy);
        await Until(() => Main.SelectedPlayer is { DisplayName: "Alice Marsh" });
        var alice = Main.SelectedPlayer!;

        Assert.True(alice.ShowGameLogin);
        // The password shows as a fixed mask until toggled, then in plain text.
        Assert.Equal(("ann_alice", "••••••••••"), (alice.Username, alice.DisplayPassword));
        alice.TogglePasswordCommand.Execute(null);
        Assert.Equal("alice-pass", alice.DisplayPassword);
    }

    [AvaloniaFact]
    public async Task Online_tab_lists_who_is_in_game_in_the_chosen_season()
    {
        await SignedIn(Wlp);
        await Until(() => Main.Queue.SelectedSeason?.Name == "Season 2");

        // Tab index 1 is the online tab; its list follows the season selected in the queue.
        Main.Column.ActiveTabIndex = 1;
        await Until(() => Main.Column.Online.Players.Select(p => p.DisplayName).SequenceEqual(["Alice Marsh"]));
        // Changing the queue's season reloads the online list, and the log shows that the request
        // carried that season's id.
        Main.Queue.SelectedSeason = Main.Queue.Seasons.Single(s => s.Name == "Season 1");

        await Until(() => Main.Column.Online.Players.Select(p => p.DisplayName).SequenceEqual(["Bella Stone"]));
        Assert.Contains(await Log(), line => line.StartsWith($"GET /api/launcher/v1/characters/online?seasonId={G(501)}"));
    }

    [AvaloniaFact]
    public async Task Search_waits_for_two_letters_and_says_when_nothing_matches()
    {
        await SignedIn(Legacy);
        var search = Main.Column.Search;
        Main.Column.ActiveTabIndex = 2;

        search.Query = "a";
        // After 600 ms, a one-letter query must still have sent no search request.
        await Task.Delay(600);
        Assert.DoesNotContain(await Log(), line => line.Contains("/characters?"));

        search.Query = "el";
        await Until(() => search.Results.Count == 1 && !search.IsSearching);
        Assert.Equal("Bella Stone", search.Results[0].DisplayName);
        Assert.False(search.HasMoreResults);

        search.Query = "zz";
        // A query with no match ends in IsNoResults.
        await Until(() => search.IsNoResults);
    }

    [AvaloniaFact]
    public async Task Viewing_another_characters_profile_loads_its_public_detail()
    {
        await SignedIn(Legacy);
        Main.Column.ActiveTabIndex = 2;
        Main.Column.Search.Query = "bella";
        await Until(() => Main.Column.Search.Results.Count == 1);

        // Selecting a search result makes it the viewed player and loads its public detail and
        // stats, while the game login stays hidden for it.
        Main.Column.Search.SelectedPlayer = Main.Column.Search.Results[0];

        await Until(() => Main.ViewedPlayer is { HasDetail: true, HasStats: true, Avatar: not null });
        Assert.Equal("they/them", Main.ViewedPlayer!.PronounsText);
        Assert.False(Main.ViewedPlayer.ShowGameLogin);
        Assert.True(Main.IsCharacterPanelActive);
    }
}
