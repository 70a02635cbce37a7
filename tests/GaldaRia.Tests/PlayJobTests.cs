/*
 * Drives the launcher's view models headlessly through Avalonia to check launching the game. The
 * covered cases are joining a ready queue entry, auto-launch, joining a linked travel, standalone
 * launch, opening Project Pal in the browser, the Java mods panel, and JVM heap and collector
 * flags. It also checks launch refusals when game or bundle files change. SignedInWithGame signs
 * in with LayOutGame's directory set as JavaBundleDirectory. ReadyEntry then joins and advances
 * Ann's entry to ready through the portal's control surface. Tests read the outcome from Games(),
 * one argument list per started game, and from Joins, one JSON record per join hand-off.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using GaldaRia.App.ViewModels;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>
/// J24 launch and join, J25 auto-launch, J26 linked travel, J27 standalone, J28 Project Pal,
/// J29 Java mods, J30 heap and collector, and the checks a launch rests on; against the stand-in game.
/// </summary>
public sealed class PlayJobTests : AppTest
{
    /// <summary>
    /// Waiting for CanJoin means the roster and queue have loaded, so callers can issue queue
    /// commands at once.
    /// </summary>
    private async Task SignedInWithGame()
    {
        await SignedIn(Wlp, ("JavaBundleDirectory", LayOutGame()));
        await Until(() => Main.CanJoin);
    }

    /// <summary>
    /// Precondition: CanJoin is already true. The two advances move the entry from Waiting through
    /// Provisioning to Ready, and the status-text wait makes callers act only once the view shows
    /// it ready.
    /// </summary>
    private async Task ReadyEntry()
    {
        Main.JoinCommand.Execute(null);
        await Until(() => Main.InQueue);
        await Control($"queue/{Ann}/advance");
        await Control($"queue/{Ann}/advance");
        await Until(() => Main.Queue.QueueStatusText == "Ready to connect");
    }

    /// <summary>
    /// Parses the newest join record on every read; reading it before any join fails because
    /// Joins[^1] on an empty array is out of range.
    /// </summary>
    private static JsonElement LastJoin => JsonDocument.Parse(Joins[^1]).RootElement;

    [AvaloniaFact]
    public async Task Launch_and_join_starts_the_game_and_hands_it_the_reservation_then_joins_the_running_game()
    {
        await SignedInWithGame();
        await ReadyEntry();

        Main.LaunchGameCommand.Execute(null);

        // The larger limit passed to Until allows for starting the game before the join is handed
        // over.
        await Until(() => Joins.Length == 1, 30);
        Assert.Equal(("127.0.0.1", 16261, "ann_alice"), (LastJoin.GetProperty("host").GetString(), LastJoin.GetProperty("port").GetInt32(), LastJoin.GetProperty("username").GetString()));
        var game = Assert.Single(Games());
        // The game must be started with the bundle's agent jar from the home's JavaBundle
        // directory, and with the main screen state class as its last argument.
        Assert.Contains($"-javaagent:{Path.Combine(Home.Root, "JavaBundle", "wasteland-runtime.jar")}", game);
        Assert.Equal("zombie.gameStates.MainScreenState", game[^1]);
        // The launch operation must settle without failing before the entry is left, so the second
        // reservation starts from a finished launch.
        await Until(() => Main.OperationStatus is { IsRunning: false, IsFailed: false });

        // Next reservation, game still running: "Join game" hands it over without a second game.
        Main.LeaveCommand.Execute(null);
        await Until(() => Main.CanJoin);
        await ReadyEntry();
        await Until(() => Main.CanLoginAsPlayer);
        Main.LoginAsPlayerCommand.Execute(null);
        await Until(() => Joins.Length == 2, 30);
        Assert.Single(Games());
    }

    [AvaloniaFact]
    public async Task Auto_launch_joins_when_the_waiting_entry_becomes_ready()
    {
        await SignedInWithGame();
        // Auto-launch is switched on before the entry turns ready and no launch command is run, so
        // the join can only come from the ready transition.
        Main.AutoLaunchFromQueue = true;

        await ReadyEntry();

        await Until(() => Joins.Length == 1, 30);
    }

    [AvaloniaFact]
    public async Task Linked_travel_is_joined_once_the_running_game_reports_it_ready()
    {
        await SignedInWithGame();
        // The game is started standalone first, so it runs without any join before the travel
        // appears.
        Main.Launch.LaunchStandaloneCommand.Execute(null);
        await Until(() => Main.IsPzRunning);
        var travel = G(901);

        await Control($"queue/{Ann}/set", new { id = G(900), status = "Ready", linkedTravelId = travel, expiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        // For six seconds no join may happen: a ready entry linked to a travel waits for the
        // running game to report that travel ready.
        await Task.Delay(6000);
        Assert.Empty(Joins);
        // Writing the travel id into travel-ready in the game's IPC directory is the game's report
        // that the travel is ready.
        File.WriteAllText(Path.Combine(GameIpc, "travel-ready"), travel.ToString());

        await Until(() => Joins.Length == 1, 30);
        Assert.Equal(travel.ToString(), LastJoin.GetProperty("travelId").GetString());
    }

    [AvaloniaFact]
    public async Task Standalone_launch_from_the_login_screen_starts_the_game_at_its_main_menu()
    {
        // The app is started without signing in, so the launch comes from the login screen's
        // LoginViewModel.
        await StartApp(Wlp, ("JavaBundleDirectory", LayOutGame()));
        var launch = Get<LoginViewModel>().Launch;

        launch.LaunchStandaloneCommand.Execute(null);

        await Until(() => Games().Length == 1 && !launch.IsLaunching);
        // A null StandaloneLaunchMessage after launching has finished means the launch raised no
        // refusal.
        Assert.Null(launch.StandaloneLaunchMessage);
        // The config directory passed to the game is the parent of GameIpc, the same directory
        // where activation.toml is written later.
        Assert.Contains($"-Dwasteland.configDir={Path.GetDirectoryName(GameIpc)}", Games()[0]);
        Assert.Empty(Joins);
    }

    [AvaloniaFact]
    public async Task Project_pal_opens_in_the_browser_on_request_and_after_each_join()
    {
        await SignedInWithGame();
        Main.Launch.AutoLaunchProjectPal = true;
        await ReadyEntry();
        Main.LaunchGameCommand.Execute(null);
        // The first browser open comes from AutoLaunchProjectPal after the join; lines are counted
        // by their ipcPort fragment.
        await Until(() => File.ReadAllLines(BrowserLog).Count(line => line.Contains("/#ipcPort=")) == 1, 30);

        Main.Launch.OpenProjectPalCommand.Execute(null);

        await Until(() => File.ReadAllLines(BrowserLog).Count(line => line.Contains("/#ipcPort=")) == 2);
        // The URL must use loopback HTTP and carry ipcPort and a ticket of 43 URL-safe characters,
        // the unpadded Base64url length of 32 bytes.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/#ipcPort=\d+&ticket=[A-Za-z0-9_-]{43}$", File.ReadAllLines(BrowserLog)[^1]);
    }

    [AvaloniaFact]
    public async Task Java_mods_panel_saves_the_choice_and_refuses_while_the_game_runs()
    {
        await SignedInWithGame();
        // Index 1 selects the Java mods panel, as the wait on IsJavaModsPanelActive confirms.
        Main.NavSelectedIndex = 1;
        var mods = Main.JavaMods;
        await Until(() => Main.IsJavaModsPanelActive && mods.Items.Count > 0);
        // The join bridge is never offered; the zoom mod is on until the user says otherwise.
        Assert.Equal(["Map Marks", "Project Pal", "Zoom Levels"], mods.Items.Select(item => item.DisplayName));
        Assert.Equal(["wl-zoom-levels"], mods.Items.Where(item => item.Enabled).Select(item => item.Id));

        // Items[0] is Map Marks by the asserted order; enabling and applying it must write its id
        // into activation.toml.
        mods.Items[0].Enabled = true;
        mods.ApplyCommand.Execute(null);
        await Until(() => mods.Status?.StartsWith("Saved.") == true);
        Assert.Contains("\"wl-map-marks\"", File.ReadAllText(Path.Combine(Path.GetDirectoryName(GameIpc)!, "activation.toml")));

        // Once a game is running, applying a change is refused with the close-the-game error
        // instead of saving.
        Main.Launch.LaunchStandaloneCommand.Execute(null);
        await Until(() => Games().Length == 1 && !Main.Launch.IsLaunching);
        mods.Items[0].Enabled = false;
        mods.ApplyCommand.Execute(null);
        await Until(() => mods.Error == "Close Project Zomboid before saving Java mods in the launcher.");
    }

    [AvaloniaFact]
    public async Task Heap_and_collector_chosen_in_settings_start_the_next_game()
    {
        await SignedInWithGame();
        // Single throws unless exactly one heap option has 4 GiB.
        Main.JvmSettings.SelectedHeap = Main.JvmSettings.HeapOptions.Single(option => option.GiB == 4);
        Main.JvmSettings.UseG1 = true;

        Main.Launch.LaunchStandaloneCommand.Execute(null);

        await Until(() => Games().Length == 1);
        // The filter keeps only heap and collector arguments; both heap bounds must equal the
        // chosen size, followed by the G1 flag, in that order.
        Assert.Equal(["-Xms4g", "-Xmx4g", "-XX:+UseG1GC"], Games()[0].Where(arg => arg.StartsWith("-Xm") || arg.StartsWith("-XX:+Use")));
    }

    [AvaloniaFact]
    public async Task Launch_refuses_a_changed_game_or_bundle_with_the_codes_message()
    {
        var bundle = LayOutGame();
        await StartApp(Wlp, ("JavaBundleDirectory", bundle));
        var launch = Get<LoginViewModel>().Launch;

        // Overwrites one file, runs a standalone launch, waits for it to end, then restores the
        // original bytes or deletes a file that did not exist. The returned message belongs to
        // that launch alone, because each case changes only its own file.
        async Task<string?> Launch(string file, string content)
        {
            var original = File.Exists(file) ? File.ReadAllBytes(file) : null;
            File.WriteAllText(file, content);
            launch.LaunchStandaloneCommand.Execute(null);
            await Until(() => !launch.IsLaunching);
            if (original is null) File.Delete(file);
            else File.WriteAllBytes(file, original);
            return launch.StandaloneLaunchMessage;
        }

        // Each case changes one file: the game jar, the Java runtime's release version, the agent
        // jar, and a loose class file. Each must give its own refusal message.
        Assert.Equal("This launcher needs Project Zomboid 42.x-test with clean Steam files.",
            await Launch(Path.Combine(GameDir, "projectzomboid.jar"), "patched"));
        Assert.Equal("The Build 42 Java 25 runtime is missing. Verify the game through Steam.",
            await Launch(Path.Combine(GameDir, "jre64", "release"), "JAVA_VERSION=\"21.0.4\"\n"));
        Assert.Equal("The bundled Java agent did not pass its integrity check.",
            await Launch(Path.Combine(bundle, "wasteland-runtime.jar"), "tampered"));
        // The directory is created so the class file can be written; it stays after the helper
        // deletes the file.
        Directory.CreateDirectory(Path.Combine(GameDir, "zombie", "gameStates"));
        Assert.StartsWith("Unrecognized loose game classes were found.",
            await Launch(Path.Combine(GameDir, "zombie", "gameStates", "MainScreenState.class"), "class"));
        // No refused launch may have started a game.
        Assert.Empty(Games());
    }

    [AvaloniaFact]
    public async Task Mod_jar_that_disagrees_with_the_catalog_fails_the_java_mods_panel()
    {
        var bundle = LayOutGame();
        await StartApp(Wlp, ("JavaBundleDirectory", bundle));
        var catalog = Path.Combine(bundle, "module-catalog.json");
        var json = JsonNode.Parse(File.ReadAllText(catalog))!;
        // Setting wl-map-marks to version 2.0.0 in the catalog makes it disagree with the jar's
        // own metadata.
        json["modules"]!.AsArray().Single(module => (string?)module!["id"] == "wl-map-marks")!["version"] = "2.0.0";
        File.WriteAllText(catalog, json.ToJsonString());
        var mods = Get<App.ViewModels.MainScreen.JavaModsViewModel>();

        mods.ReloadCommand.Execute(null);

        await Until(() => mods.Error is not null);
        Assert.Equal("Module metadata does not match the catalog for wl-map-marks.jar.", mods.Error);
        // On a mismatch the panel shows the error and offers no mods at all.
        Assert.Empty(mods.Items);
    }
}
