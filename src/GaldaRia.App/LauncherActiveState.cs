using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GaldaRia.App;

/// <summary>
/// Snapshot of which panel is currently visible, plus enabled flags for the
/// titlebar tabs.
/// </summary>
/// <remarks>
/// This used to hold a <c>CoreState</c> enum; launching became chord-driven
/// rather than button-driven so the panel only used to surface Launching /
/// Closing / WindowOpen states. That UI was dropped; the dispatcher now
/// just routes <c>launch</c> / <c>close</c> to <see cref="Mods.ILaunchService"/>
/// silently.
/// </remarks>
public partial class LauncherActiveState : ObservableObject
{
    /// <summary>
    /// The generator creates the public ActivePanel property from this field, with Patcher as the
    /// initial tab.
    /// </summary>
    [ObservableProperty]
    private AppPanel _activePanel = AppPanel.Patcher;

    /// <summary>
    /// Both flags start true, so the Patcher tab is usable until something clears them.
    /// </summary>
    [ObservableProperty]
    private bool _patcherEnabled = true;

    // Cross-panel toggles (Activity / Settings) ignore this — the user is
    // always allowed to navigate within the titlebar regardless of patch
    // state, since gating those panels would strand the user with no way
    // back if patching ever threw.
    [ObservableProperty]
    private bool _patcherTabEnabled = true;

    /// <summary>
    /// Convenience for XAML <c>{Binding ActivePanel, Converter=…}</c> usages
    /// that want a single-property check per tab. The CommunityToolkit generator
    /// raises <c>PropertyChanged("ActivePanel")</c> when <c>_activePanel</c>
    /// changes, but not for this composite.
    /// </summary>
    public bool IsPatcherActive => _activePanel == AppPanel.Patcher;
    /// <summary>
    /// The expression reads the field directly and has no change notification of its own, so a
    /// binding to it is not told when the panel switches.
    /// </summary>
    public bool IsSettingsActive => _activePanel == AppPanel.Settings;

    /// <summary>
    /// Stored values from older builds that no longer resolve to a live panel
    /// (Bot, Log) and the canonical "what to do instead" target. Persistence
    /// reads and writes silently fall through this map so a launcher upgrade
    /// doesn't strand a user on a removed panel and a stale settings file
    /// doesn't fail to deserialize.
    /// </summary>
    public static string NormalizeStoredPanel(string? stored)
    {
        // Null and empty both mean nothing was stored, and resolve to the default Patcher tab.
        if (string.IsNullOrEmpty(stored))
            return nameof(AppPanel.Patcher);

        // Bot and Log match in any casing; other unknown names fall through unchanged.
        if (string.Equals(stored, "Bot", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(stored, "Log", System.StringComparison.OrdinalIgnoreCase))
        {
            return nameof(AppPanel.Patcher);
        }

        // Valid names are returned exactly as stored, and any other unrecognised name is passed
        // through unchanged rather than mapped to Patcher.
        return stored;
    }
}
