/*
 * Loads the XAML-defined application, then, on a classic desktop lifetime, takes services from the
 * host that Program has already built and started. It applies the saved theme, creates the main
 * window bound to the main view model, installs the UI-thread crash handler and starts the view
 * model. AppHost must be set before this runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Theming;
using GaldaRia.App.ViewModels;
using GaldaRia.App.Views;

namespace GaldaRia.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = Program.AppHost.Services;

            var themeService = services.GetRequiredService<IThemeService>();
            var preferences  = services.GetRequiredService<IUserPreferencesStore>();
            themeService.Apply(preferences.Current.Theme);

            var mainVm = services.GetRequiredService<MainWindowViewModel>();
            desktop.MainWindow = new MainWindow
            {
                DataContext = mainVm,
            };

            Services.Diagnostics.CrashHandler.InstallUiThread();

            mainVm.StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
