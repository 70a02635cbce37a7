namespace GaldaRia.App.Services;

/// <summary>Opens external URLs.</summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Returns nothing, so callers cannot tell whether the URL actually opened.
    /// </summary>
    void Open(string url);
}
