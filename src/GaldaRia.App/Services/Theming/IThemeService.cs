/*
 * Exposes the current theme, applies a new one, and raises Changed.
 */
namespace GaldaRia.App.Services.Theming;

public interface IThemeService
{
    AppTheme Current { get; }

    void Apply(AppTheme theme);

    event EventHandler? Changed;
}
