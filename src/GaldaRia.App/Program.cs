/*
 * Process entry point that runs Velopack's startup hook, allows one running copy through a named
 * mutex, builds and starts the generic host, installs the crash handler and then runs the Avalonia
 * desktop loop. The host is stopped and disposed once the UI loop returns or throws. BuildHost
 * layers configuration from two optional JSON files beside the executable and WL_-prefixed
 * environment variables. It sets debug-level logging to a rolling file and registers core,
 * platform, view-model and app services, which App later reads through AppHost.
 */
using Avalonia;
using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Diagnostics;
using GaldaRia.App.Services.Update;
using GaldaRia.App.Services.MainScreen;
using GaldaRia.App.Services.Theming;
using GaldaRia.App.ViewModels;
using GaldaRia.App.ViewModels.MainScreen;
using GaldaRia.Core;
using GaldaRia.Platform;
using Velopack;

namespace GaldaRia.App;

public static class Program
{
    /// <summary>
    /// The Global\ prefix puts the name in the machine-wide namespace on Windows, so the check
    /// spans user sessions.
    /// </summary>
    private const string SingleInstanceMutex = @"Global\GaldaRia.SingleInstance.v1";

    /// <summary>
    /// Assigned once in Main before the UI starts; App reads it during framework initialization, so
    /// any earlier access sees null.
    /// </summary>
    public static IHost AppHost { get; internal set; } = null!;

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs first so Velopack can handle its install and update hooks, which may end the
        // process, before any other startup work.
        VelopackApp.Build().Run();

        using var singleInstance = new Mutex(
            initiallyOwned: true,
            name: SingleInstanceMutex,
            out bool createdNew);
        // createdNew is false when another process already owns the name, and this copy then exits
        // without building a host; the using keeps the mutex held until Main returns.
        if (!createdNew)
        {
            Console.Error.WriteLine("GaldaRia is already running.");
            return;
        }

        AppHost = BuildHost(args);
        AppHost.Start();

        // Installed after Start because the handler is given the running host's service provider.
        CrashHandler.Install(AppHost.Services);

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Blocks for at most two seconds so a slow hosted service cannot hold up process exit
            // indefinitely.
            AppHost.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            AppHost.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <param name="configure">Lets tests replace a service that would act outside the process,
    /// such as the relaunch after an account switch.</param>
    internal static IHost BuildHost(string[] args, Action<IServiceCollection>? configure = null)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Later sources override earlier keys: appsettings.Local.json beats appsettings.json, and
        // WL_ environment variables beat both, with the prefix stripped so WL_Launcher__X maps to
        // Launcher:X.
        builder.Configuration
            .AddJsonFile(
                Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                optional: true, reloadOnChange: false)
            .AddJsonFile(
                Path.Combine(AppContext.BaseDirectory, "appsettings.Local.json"),
                optional: true, reloadOnChange: false)
            .AddEnvironmentVariables(prefix: "WL_");

        // Binds the Launcher section to LauncherOptions for options-based consumers.
        builder.Services.Configure<LauncherOptions>(builder.Configuration.GetSection("Launcher"));

        builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
        builder.Logging.AddProvider(new RollingFileLoggerProvider(Microsoft.Extensions.Logging.LogLevel.Debug));

        builder.Services.AddLauncherCore();
        builder.Services.AddPlatformServices();

        // Singletons give one shared view-model instance per process; the transient registrations
        // below give each resolve a fresh instance, as for prompts and dialogs.
        builder.Services.AddSingleton<MainWindowViewModel>();
        builder.Services.AddSingleton<LoginViewModel>();
        builder.Services.AddSingleton<MainScreenViewModel>();
        builder.Services.AddSingleton<AccountPanelViewModel>();
        builder.Services.AddSingleton<ToolsPanelViewModel>();
        builder.Services.AddSingleton<ServerInfoViewModel>();
        builder.Services.AddSingleton<PlayerSelectionViewModel>();
        builder.Services.AddSingleton<OnlinePlayersViewModel>();
        builder.Services.AddSingleton<PlayerSearchViewModel>();
        builder.Services.AddSingleton<CharacterColumnViewModel>();
        builder.Services.AddSingleton<QueueActionsViewModel>();
        builder.Services.AddSingleton<LaunchPanelViewModel>();
        builder.Services.AddSingleton<OperationStatusViewModel>();
        builder.Services.AddSingleton<JavaModsViewModel>();
        builder.Services.AddTransient<UpdatePromptViewModel>();
        builder.Services.AddTransient<WhatsNewViewModel>();
        builder.Services.AddSingleton<PzJvmSettingsViewModel>();
        builder.Services.AddSingleton<AppearanceSettingsViewModel>();
        builder.Services.AddTransient<CollectDebugLogsViewModel>();
        builder.Services.AddTransient<CrashDialogViewModel>();

        builder.Services.AddSingleton<IUpdateService, VelopackUpdateService>();
        builder.Services.AddSingleton<Services.Changelogs.IChangelogService, Services.Changelogs.ChangelogService>();
        builder.Services.AddSingleton<IBrowserLauncher, BrowserLauncher>();
        builder.Services.AddSingleton<Services.OperationStatus.IOperationStatusService, Services.OperationStatus.OperationStatusService>();
        builder.Services.AddHttpClient("HttpImageCache");
        builder.Services.AddSingleton<IImageCache, HttpImageCache>();
        builder.Services.AddSingleton<IUserPreferencesStore, UserPreferencesStore>();
        builder.Services.AddSingleton<IToastService, ToastService>();
        builder.Services.AddSingleton<IAppRestartService, AppRestartService>();
        builder.Services.AddSingleton<IThemeService, ThemeService>();
        builder.Services.AddSingleton<IDebugLogCollector, DebugLogCollector>();
        builder.Services.AddSingleton<IShellService, ShellService>();
        builder.Services.AddSingleton<IChimeService, ChimeService>();
        builder.Services.AddSingleton<PzJoinRuntime>();
        builder.Services.AddSingleton<ClientJavaMods>();
        // A factory resolves each constructor argument from the container when the launcher is
        // first requested.
        builder.Services.AddSingleton<IGameLauncher>(sp =>
            new GameLauncher(
                sp.GetRequiredService<IBrowserLauncher>(),
                sp.GetRequiredService<Platform.IPzProcessDetector>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<GameLauncher>>(),
                sp.GetRequiredService<Core.Api.QueueClient>(),
                sp.GetRequiredService<PzJoinRuntime>(),
                sp.GetRequiredService<IUserPreferencesStore>()));
        builder.Services.AddSingleton<AutoLaunchCoordinator>();
        builder.Services.AddSingleton<ChimeTrigger>();

        // Runs after every default registration, so a service a test adds here is the one a
        // single-service resolve returns.
        configure?.Invoke(builder.Services);
        return builder.Build();
    }
}
