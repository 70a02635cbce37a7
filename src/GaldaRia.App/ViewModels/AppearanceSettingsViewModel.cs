/*
 * Offers a fixed list of selectable themes, starts the selection on the entry matching the theme
 * service's current theme, and applies the chosen theme through that service whenever the
 * selection changes. The toolkit-generated SelectedTheme setter calls OnSelectedThemeChanged,
 * which is the only place Apply is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Theming;

namespace GaldaRia.App.ViewModels;

public sealed record ThemeOption(AppTheme Value, string Label)
{
    /// <summary>
    /// Returning the label lets any control that renders the item as a string show the
    /// human-readable name.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Drives the theme picker. Selection change calls
/// <see cref="IThemeService.Apply"/>.
/// </summary>
public partial class AppearanceSettingsViewModel : ViewModelBase
{
    private readonly IThemeService _theme;

    public IReadOnlyList<ThemeOption> Themes { get; } =
    [
        new(AppTheme.Wasteland, "Wasteland (default)"),
        new(AppTheme.Pink, "Pink Mode"),
        new(AppTheme.Techno, "Techno Mode"),
        new(AppTheme.CoffeeAndCream, "Coffee and Cream"),
        new(AppTheme.EnglishCoast, "English Coast"),
        new(AppTheme.OrangeCreamsicle, "Orange Creamsicle"),
        new(AppTheme.SkyScape, "Sky Scape"),
        new(AppTheme.NightWitch, "Night Witch"),
        new(AppTheme.Inferno, "Inferno"),
    ];

    [ObservableProperty]
    private ThemeOption _selectedTheme;

    public AppearanceSettingsViewModel(IThemeService theme)
    {
        _theme = theme;
        // The constructor writes the backing field directly, so no change callback fires and
        // nothing is applied at startup; if the current theme has no entry, the first option is
        // shown.
        _selectedTheme = Themes.FirstOrDefault(t => t.Value == theme.Current) ?? Themes[0];
    }

    partial void OnSelectedThemeChanged(ThemeOption value)
    {
        // Skips Apply when the chosen option already matches the service's current theme.
        if (_theme.Current != value.Value)
        {
            _theme.Apply(value.Value);
        }
    }
}
