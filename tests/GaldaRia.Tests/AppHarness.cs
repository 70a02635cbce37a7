using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using GaldaRia.App;
using GaldaRia.App.Services;
using GaldaRia.App.ViewModels;
using GaldaRia.App.ViewModels.MainScreen;
using GaldaRia.Platform;
using GaldaRia.Stubs.FakePzJava;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Velopack;
using Velopack.Locators;

[assembly: AvaloniaTestApplication(typeof(GaldaRia.Tests.TestApp))]

namespace GaldaRia.Tests;

/// <summary>
/// The launcher's own Avalonia application with a desktop lifetime, on the headless platform with
/// Skia drawing. Its start-up runs once per test, when the test has built the launcher's host.
/// </summary>
public sealed class TestApp : App.App
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        base.RegisterServices();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (Program.AppHost is not null) base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// The launcher started as <see cref="Program"/> starts it (its host, then the application's
/// start-up with a desktop lifetime), pointed at the portal stand-in through its WL_ settings.
/// </summary>
public abstract class AppTest : PortalTest
{
    /// <summary>The repository's stand-in opener (stubs/bin/xdg-open) goes first on PATH.</summary>
    private static readonly string StubBin = Path.Combine(RepoRoot(), "stubs", "bin");

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "GaldaRia.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private (string Prefix, (string, string)[] Settings) _started;

    protected Window Window { get; private set; } = null!;
    protected MainWindowViewModel Shell => Get<MainWindowViewModel>();
    protected MainScreenViewModel Main => Get<MainScreenViewModel>();
    /// <summary>How often the launcher asked to relaunch itself, or to chime; tests record both instead.</summary>
    protected int Relaunches { get; private set; }
    protected int Chimes { get; private set; }
    protected string BrowserLog => Path.Combine(Home.Root, "browser.log");
    /// <summary>Starts the launcher as a Velopack install rather than a build output.</summary>
    protected bool Installed { get; set; }

    protected T Get<T>() where T : notnull => Program.AppHost.Services.GetRequiredService<T>();

    /// <summary>Property changes that a watched view model raised off the UI thread; the shell is watched from its start.</summary>
    protected List<string?> OffUiThread { get; } = [];

    protected void WatchThread(System.ComponentModel.INotifyPropertyChanged vm) =>
        vm.PropertyChanged += (_, e) => { if (!Dispatcher.UIThread.CheckAccess()) OffUiThread.Add(e.PropertyName); };

    /// <summary>Starts the launcher and waits until its first page is up.</summary>
    protected async Task StartApp(string prefix = Wlp, params (string Key, string Value)[] settings)
    {
        Environment.SetEnvironmentVariable("WL_Launcher__ApiBaseUrl", Stub.BaseAddress!.ToString());
        Environment.SetEnvironmentVariable("WL_Launcher__ApiVersionPrefix", prefix);
        Environment.SetEnvironmentVariable("WL_Launcher__UpdateFeedUrl", new Uri(Stub.BaseAddress, "releases").ToString());
        foreach (var (key, value) in settings)
            Environment.SetEnvironmentVariable("WL_Launcher__" + key, value);
        Environment.SetEnvironmentVariable("GALDARIA_BROWSER_LOG", BrowserLog);
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(StubBin))
            Environment.SetEnvironmentVariable("PATH", StubBin + ":" + Environment.GetEnvironmentVariable("PATH"));
        _started = (prefix, settings);
        // As Main does: Velopack first, then the host, then the application's start-up. An
        // installed launcher is one whose locator Velopack gets from the test.
        VelopackApp.Build().SetLocator(Installed
            ? new TestVelopackLocator("GaldaRia", "0.1.0", Path.Combine(Home.Root, "packages"), null)
            : VelopackLocator.CreateDefaultForPlatform()).Run();
        Program.AppHost = Program.BuildHost([], services => services
            .AddSingleton<IAppRestartService>(new Record(() => Relaunches++))
            .AddSingleton<IChimeService>(new Record(() => Chimes++)));
        await Program.AppHost.StartAsync();

        var desktop = (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        WatchThread(Shell);
        Application.Current.OnFrameworkInitializationCompleted();
        Window = desktop.MainWindow!;
        Window.Show();
        await Until(() => Shell.Content is not null);
    }

    /// <summary>Closes the launcher and starts it again over the same home.</summary>
    protected async Task RestartApp()
    {
        await StopApp();
        await StartApp(_started.Prefix, _started.Settings);
    }

    /// <summary>Starts the launcher and signs in as Ann, up to the main screen.</summary>
    protected async Task SignedIn(string prefix = Wlp, params (string Key, string Value)[] settings)
    {
        await StartApp(prefix, settings);
        await SignInFromLoginScreen();
        await Until(() => Shell.Content is MainScreenViewModel);
    }

    /// <summary>Signs in from the login screen, approving the shown code for <paramref name="member"/>.</summary>
    protected async Task SignInFromLoginScreen(string member = Ann)
    {
        var login = Get<LoginViewModel>();
        // The stand-in opener visits the verification page as this member too.
        Environment.SetEnvironmentVariable("GALDARIA_APPROVE_AS", member);
        login.SignInCommand.Execute(null);
        await Until(() => login.UserCode is not null);
        await Control($"device/{login.UserCode}/approve?member={member}");
        await Until(() => !login.IsPolling);
    }

    /// <summary>Runs the UI thread until <paramref name="done"/> holds, failing after the timeout.</summary>
    protected static Task Until(Func<bool> done, int seconds = 15) => Until(() => Task.FromResult(done()), seconds);

    protected static async Task Until(Func<Task<bool>> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The launcher did not get there in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    private static readonly List<Window> Opened = [];

    static AppTest() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    /// <summary>
    /// Lays out the stand-in game in this test's Steam library and the Java bundle beside it;
    /// returns the bundle folder for <c>JavaBundleDirectory</c>.
    /// </summary>
    protected string LayOutGame()
    {
        var bundle = Path.Combine(Home.Root, "JavaBundle");
        GameDir = Fixture.LayOut(Home.DataHome, bundle);
        Environment.SetEnvironmentVariable("FAKE_PZ_READY_AFTER_MS", "300");
        return bundle;
    }

    protected string GameDir { get; private set; } = null!;
    protected static string GameIpc => Path.Combine(AppPaths.DataDir, "java", "client", "ipc");
    protected static string[] Joins => File.Exists(Path.Combine(GameIpc, "joins.log"))
        ? File.ReadAllLines(Path.Combine(GameIpc, "joins.log")) : [];

    /// <summary>The stand-in games started from this test's home, with their command lines.</summary>
    protected string[][] Games() => GameProcesses()
        .Select(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries))
        .ToArray();

    private IEnumerable<Process> GameProcesses() => Process.GetProcessesByName("java")
        .Where(p => File.ResolveLinkTarget($"/proc/{p.Id}/exe", false)?.FullName.StartsWith(Home.Root) == true);

    /// <summary>The open window of type <typeparamref name="T"/>, if any.</summary>
    protected static T? OpenWindow<T>() where T : Window => Opened.OfType<T>().LastOrDefault(window => window.IsVisible);

    /// <summary>The first control of type <typeparamref name="T"/> on screen in the main window.</summary>
    protected T? Find<T>() where T : Control =>
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(Window).OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible);

    public override async Task DisposeAsync()
    {
        foreach (var game in GameProcesses()) game.Kill();
        await StopApp();
        foreach (var key in new[] { "ApiBaseUrl", "ApiVersionPrefix", "UpdateFeedUrl", "JavaBundleDirectory" })
            Environment.SetEnvironmentVariable("WL_Launcher__" + key, null);
        await base.DisposeAsync();
    }

    private async Task StopApp()
    {
        Window?.Close();
        Dispatcher.UIThread.RunJobs();
        if (Program.AppHost is { } host)
        {
            await host.StopAsync();
            host.Dispose();
            Program.AppHost = null!;
        }
    }

    private sealed class Record(Action record) : IAppRestartService, IChimeService
    {
        public void RelaunchAndExit() => record();
        public void PlayChime() => record();
    }
}
