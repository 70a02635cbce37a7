/*
 * Drives launcher-level features through the running app: theme choice and its persistence, and
 * self-update checks against a release feed steered by Control. It also covers the post-update
 * release notes, the footer links, debug-log collection and the crash dialog, plus how the status
 * bar reports each operation. Effects are checked where they land: windows through OpenWindow,
 * opened links and folders through the BrowserLog file, and files on disk. Setting Installed
 * before start switches between a build that checks the feed and one that reports self-update
 * unavailable.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Diagnostics;
using GaldaRia.App.ViewModels;
using GaldaRia.App.Views;
using GaldaRia.Platform;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>
/// J35 theme, J6/J36/J37 updates, J5/J38 release notes, J42 links, J39 log collection,
/// J40 crash dialog, J41 the status bar.
/// </summary>
public sealed class LauncherJobTests : AppTest
{
    /// <summary>
    /// Reads the accent colour from the application resources, so a theme change is seen in the
    /// brush the UI draws with.
    /// </summary>
    private static Color Accent => ((ISolidColorBrush)Application.Current!.Resources["AccentBrush"]!).Color;

    [AvaloniaFact]
    public async Task Theme_choice_recolours_at_once_and_is_kept_for_the_next_start()
    {
        await SignedIn();
        var wasteland = Accent;

        // Selecting a theme both swaps the resources at once and stores the choice, which
        // RestartApp then reads back.
        Main.Appearance.SelectedTheme = Main.Appearance.Themes.Single(t => t.Value == AppTheme.Inferno);

        Assert.NotEqual(wasteland, Accent);
        var inferno = Accent;
        await RestartApp();
        Assert.Equal((AppTheme.Inferno, inferno), (Main.Appearance.SelectedTheme.Value, Accent));
    }

    [AvaloniaFact]
    public async Task Update_check_of_a_build_that_is_not_installed_says_so_on_the_status_bar()
    {
        await SignedIn();

        Main.CheckForLauncherUpdatesCommand.Execute(null);

        // Without Installed, the check reports self-update as unavailable but counts as a success,
        // not a failure.
        await Until(() => Main.OperationStatus.Log.Contains("Self-update unavailable in this build (dev/portable)."));
        Assert.True(Main.OperationStatus is { IsBarVisible: true, Title: "Launcher updates", IsFailed: false });
        // A finished check leaves the bar on its own.
        await Until(() => !Main.OperationStatus.IsVisible);
    }

    [AvaloniaFact]
    public async Task Installed_launcher_checks_the_feed_at_start_and_on_request_and_finds_no_update()
    {
        Installed = true;
        await SignedIn();
        // Waits for the start-up check's feed request to succeed before asking again by hand.
        await Until(async () => (await Log()).Any(line => line.StartsWith("GET /releases/releases.") && line.EndsWith(" 200")));

        Main.CheckForLauncherUpdatesCommand.Execute(null);

        await Until(() => Main.OperationStatus.Log.Contains("Launcher is up to date."));
        // Finding no update opens no prompt window.
        Assert.Null(OpenWindow<UpdatePromptWindow>());
    }

    [AvaloniaFact]
    public async Task Unreachable_feed_fails_the_check_until_dismissed()
    {
        Installed = true;
        // UpdateFeedUrl is overridden with an address that nothing answers, so the check fails.
        await SignedIn(Wlp, ("UpdateFeedUrl", "http://127.0.0.1:9/releases"));

        Main.CheckForLauncherUpdatesCommand.Execute(null);

        await Until(() => Main.OperationStatus is { IsFailed: true, IsRunning: false });
        Assert.Equal("Launcher update check failed.", Main.OperationStatus.Log.Last());
        Main.OperationStatus.DismissCommand.Execute(null);
        // A failed check stays on the bar until dismissed, whereas a finished one hides by itself.
        Assert.False(Main.OperationStatus.IsVisible);
    }

    [AvaloniaFact]
    public async Task Published_update_is_offered_at_start_and_on_request_and_reports_a_failed_download()
    {
        Installed = true;
        // Publishes a newer release with notes before start, so the start-up check already finds
        // it.
        await Control("releases?version=0.2.0&notes=Faster%20queue.");
        await SignedIn();

        await Until(() => OpenWindow<UpdatePromptWindow>() is not null);
        var window = OpenWindow<UpdatePromptWindow>()!;
        var prompt = (UpdatePromptViewModel)window.DataContext!;
        Assert.Equal(("0.2.0", "Faster queue."), (prompt.Version, prompt.Notes));
        prompt.InstallCommand.Execute(null);
        // The download is expected to fail here; the prompt stays open with ErrorMessage set and
        // downloading stopped.
        await Until(() => prompt is { ErrorMessage: not null, IsDownloading: false });

        // The error shows beside the buttons and leaves "Later" inside the window, to be pressed.
        window.UpdateLayout();
        var later = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Later"));
        // The button's window-relative bounds must lie inside the client area. The click is then
        // sent as real mouse down and up at its centre, so a clipped button fails the test.
        var placed = new Rect(later.TranslatePoint(default, window)!.Value, later.Bounds.Size);
        Assert.True(new Rect(window.ClientSize).Contains(placed), $"Later at {placed} is outside {window.ClientSize}.");
        window.MouseDown(placed.Center, MouseButton.Left);
        window.MouseUp(placed.Center, MouseButton.Left);
        await Until(() => OpenWindow<UpdatePromptWindow>() is null);

        // After "Later" closes the prompt, a manual check offers the same update again and logs it
        // on the status bar.
        Main.CheckForLauncherUpdatesCommand.Execute(null);

        await Until(() => OpenWindow<UpdatePromptWindow>() is not null);
        Assert.Contains("Update available: 0.2.0", Main.OperationStatus.Log);
    }

    [AvaloniaFact]
    public async Task Whats_new_shows_after_an_update_and_is_not_shown_again()
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        // A stored last-seen version older than the running v0.1.0 makes start-up show What's new
        // with that one section.
        File.WriteAllText(Path.Combine(AppPaths.DataDir, "preferences.json"), """{"lastSeenChangelogVersion":"0.0.9"}""");
        await StartApp();

        await Until(() => OpenWindow<WhatsNewWindow>() is not null);
        var notes = (WhatsNewViewModel)OpenWindow<WhatsNewWindow>()!.DataContext!;
        Assert.Equal("v0.1.0", notes.Sections.Single().DisplayVersion);
        notes.CloseCommand.Execute(null);
        await Until(() => OpenWindow<WhatsNewWindow>() is null);

        // Closing records the shown version without its v prefix, so the next start opens no
        // release notes.
        Assert.Equal("0.1.0", Get<IUserPreferencesStore>().Current.LastSeenChangelogVersion);
        await RestartApp();
        Assert.Null(OpenWindow<WhatsNewWindow>());
    }

    [AvaloniaFact]
    public async Task Footer_reopens_the_release_notes_and_opens_the_community_links()
    {
        await SignedIn();

        Main.ShowReleaseNotesCommand.Execute(null);
        await Until(() => OpenWindow<WhatsNewWindow>() is not null);
        Main.OpenDiscordCommand.Execute(null);
        Main.OpenWebsiteCommand.Execute(null);

        // Both links go out through the browser opener, which is recorded in BrowserLog.
        await Until(() => File.ReadAllText(BrowserLog).Contains(AppLinks.WebsiteUrl));
        Assert.Contains(AppLinks.DiscordUrl, File.ReadAllText(BrowserLog));
    }

    [AvaloniaFact]
    public async Task Collecting_logs_zips_the_chosen_files_into_downloads_and_reveals_the_zip()
    {
        await SignedIn();
        Main.CollectLogsCommand.Execute(null);
        await Until(() => OpenWindow<CollectDebugLogsWindow>() is not null);
        var collect = (CollectDebugLogsViewModel)OpenWindow<CollectDebugLogsWindow>()!.DataContext!;
        Assert.Equal("Launcher", collect.Groups.Single().Title);

        // With nothing selected, collecting is refused with an error message.
        collect.SelectNoneCommand.Execute(null);
        collect.CollectCommand.Execute(null);
        Assert.Equal("Select at least one file.", collect.ErrorMessage);

        collect.SelectAllCommand.Execute(null);
        collect.CollectCommand.Execute(null);
        await Until(() => collect.IsDone);
        // The zip lands in Downloads under the test home, with the launcher logs under launcher/
        // inside it.
        Assert.StartsWith(Path.Combine(Home.Root, "home", "Downloads"), collect.ZipPath);
        using (var zip = ZipFile.OpenRead(collect.ZipPath!))
            Assert.Contains(zip.Entries, entry => entry.FullName.StartsWith("launcher/launcher-"));

        // Reveal opens the Downloads folder through the same opener that BrowserLog records.
        collect.RevealCommand.Execute(null);
        await Until(() => File.Exists(BrowserLog) && File.ReadAllText(BrowserLog).Contains("Downloads"));
        collect.CloseCommand.Execute(null);
        Assert.Null(OpenWindow<CollectDebugLogsWindow>());
    }

    [AvaloniaFact]
    public async Task Crash_dialog_shows_the_report_copies_it_and_opens_the_logs_folder()
    {
        await StartApp();
        var crash = Get<CrashDialogViewModel>();
        // The dialog is fed a report and shown by hand, since no real crash occurs.
        crash.SetReport(new CrashReport("UI Thread", DateTime.UtcNow, new InvalidOperationException("boom")));
        var window = new CrashDialogWindow { DataContext = crash };
        window.Show();

        Assert.Contains("boom", crash.ReportText);
        crash.CopyCommand.Execute(null);
        // Copy confirms itself by changing its button text.
        await Until(() => crash.CopyButtonText == "Copied ✓");
        crash.OpenLogsFolderCommand.Execute(null);

        await Until(() => File.Exists(BrowserLog) && File.ReadAllText(BrowserLog).Contains(AppPaths.LogsDir));
    }
}
