/*
 * Turns a theme into eleven colors and writes them as solid brushes under fixed resource keys in
 * the application's resources, plus a diagonal gradient built from two of them. It then records
 * the theme as current, saves it to preferences only if it differs from the stored one, and raises
 * Changed. Current starts from the saved preference, but this class sets no brushes until Apply
 * runs.
 */
using Avalonia;
using Avalonia.Media;

namespace GaldaRia.App.Services.Theming;

/// <summary>
/// Swaps the application's palette brushes in place, so every DynamicResource follows at once,
/// and keeps the choice in the user's preferences.
/// </summary>
public sealed class ThemeService(IUserPreferencesStore prefs) : IThemeService
{
    // Per theme: base, panel, alternate panel, border, divider, bright text, body text, muted text,
    // accent, warning, success.
    private static readonly Dictionary<AppTheme, string[]> Palettes = new()
    {
        [AppTheme.Wasteland] = ["#1B1A17", "#25231F", "#2F2C27", "#4A453C", "#3A362F", "#F2EDE4", "#D6CFC2", "#9A9183", "#C8893B", "#E0B341", "#6FAF5F"],
        [AppTheme.Pink] = ["#2A1623", "#37202F", "#45283B", "#6B4160", "#543249", "#FFEAF5", "#F2CDE2", "#BC8EAA", "#FF6FB5", "#FFC35C", "#7CD39A"],
        [AppTheme.Techno] = ["#0B0F14", "#121922", "#1A2330", "#2B3B50", "#223044", "#E6F7FF", "#BFD8E6", "#7894A8", "#00E5FF", "#FFD23F", "#39FF88"],
        [AppTheme.CoffeeAndCream] = ["#2B211B", "#382B23", "#45352B", "#6A5444", "#574537", "#FBF2E6", "#E8D9C5", "#B19B83", "#D9A66B", "#E9B949", "#8DB36B"],
        [AppTheme.EnglishCoast] = ["#18222A", "#202D37", "#293945", "#445867", "#354753", "#F0F5F7", "#D0DCE2", "#8FA3AE", "#5FA8C8", "#E3B65A", "#6DB38B"],
        [AppTheme.OrangeCreamsicle] = ["#2A1D14", "#37271B", "#453223", "#6E5039", "#58402D", "#FFF4E8", "#F3DCC3", "#C09A78", "#FF9A3D", "#FFD166", "#7FC98A"],
        [AppTheme.SkyScape] = ["#14202F", "#1B2A3D", "#23354C", "#3C5575", "#2F4560", "#EEF6FF", "#CCDDF0", "#8CA6C4", "#6CB4FF", "#FFCF5C", "#71D1A0"],
        [AppTheme.NightWitch] = ["#17131F", "#201A2B", "#2A2238", "#463A5C", "#372E49", "#F1EBFF", "#D5CAEB", "#9C8DB8", "#A77BFF", "#F2C14E", "#6FCF97"],
        [AppTheme.Inferno] = ["#1C0F0C", "#281512", "#341B17", "#5A2E26", "#45231D", "#FFEDE6", "#F0CFC4", "#B88E82", "#FF4D1F", "#FFB020", "#8BC34A"],
    };

    /// <summary>
    /// Keys pair with each palette's colors by index, so both must keep the same order, and a
    /// palette shorter than Keys would throw in the loop.
    /// </summary>
    private static readonly string[] Keys =
    [
        "BgBaseBrush", "BgPanelBrush", "BgPanelAltBrush", "BorderBrush", "DividerBrush", "TextHiBrush",
        "TextBodyBrush", "TextMutedBrush", "AccentBrush", "WarningBrush", "SuccessBrush",
    ];

    public AppTheme Current { get; private set; } = prefs.Current.Theme;

    public event EventHandler? Changed;

    public void Apply(AppTheme theme)
    {
        // A theme missing from Palettes gets Wasteland's colors, while Current still records the
        // requested theme.
        var colors = (Palettes.GetValueOrDefault(theme) ?? Palettes[AppTheme.Wasteland]).Select(Color.Parse).ToArray();
        // With no running application no resources change, but the theme is still stored and
        // Changed still fires.
        if (Application.Current is { } app)
        {
            for (var i = 0; i < Keys.Length; i++)
                app.Resources[Keys[i]] = new SolidColorBrush(colors[i]);
            // The gradient runs from the top-left to the bottom-right corner, from the base color
            // at index 0 to the alternate panel color at index 2.
            app.Resources["BgBaseGradientBrush"] = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(colors[0], 0), new GradientStop(colors[2], 1) },
            };
        }

        Current = theme;
        // Applying the theme that is already stored leaves the preferences file unwritten.
        if (prefs.Current.Theme != theme)
        {
            prefs.Current.Theme = theme;
            prefs.Save();
        }
        // Changed is raised on every Apply, even when the theme did not change.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
