/*
 * Starts the whole app and checks that it opens on the sign-in view model with its view rendered.
 * It then resolves each service and view model that the main screen and the dialogs use, so a
 * broken registration fails here rather than when a screen first asks for it.
 */
using Avalonia.Headless.XUnit;
using GaldaRia.App.Services;
using GaldaRia.App.Services.MainScreen;
using GaldaRia.App.ViewModels;
using GaldaRia.App.ViewModels.MainScreen;
using GaldaRia.App.Views;
using Xunit;

namespace GaldaRia.Tests;

public sealed class AppStartTests : AppTest
{
    [AvaloniaFact]
    public async Task Launcher_starts_on_the_sign_in_screen_with_every_service_resolving()
    {
        await StartApp();

        Assert.IsType<LoginViewModel>(Shell.Content);
        Assert.NotNull(Find<LoginView>());
        // The rest of the graph, as the main screen and the dialogs will ask for it.
        Assert.NotNull(Get<MainScreenViewModel>());
        Assert.NotNull(Get<IGameLauncher>());
        Assert.NotNull(Get<UpdatePromptViewModel>());
        Assert.NotNull(Get<WhatsNewViewModel>());
        Assert.NotNull(Get<CollectDebugLogsViewModel>());
        Assert.NotNull(Get<CrashDialogViewModel>());
        Assert.NotNull(Get<IDebugLogCollector>());
        Assert.NotNull(Get<IShellService>());
        Assert.NotNull(Get<ToolsPanelViewModel>());
    }
}
