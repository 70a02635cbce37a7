namespace GaldaRia.App;

/// <summary>
/// Top-level titlebar tabs.
/// </summary>
/// <remarks>
/// Stored as a stable string in <see cref="LauncherSettings.ActivePanel"/>
/// so user preferences survive a future reorder of the titlebar.
/// <para>
/// The legacy "Bot" panel was removed;
/// the Log panel was removed when its body was inlined into
/// <see cref="MainWindow"/> as a persistent strip. Settings is a regular
/// panel. Stale stored values map to the Patcher default via
/// <see cref="LauncherActiveState"/>'s reverse-lookup.
/// </para>
/// </remarks>
public enum AppPanel
{
    /// <summary>
    /// Each member name is what gets stored, so renaming a member orphans stored values of the old
    /// name.
    /// </summary>
    Patcher,
    Settings,
}
