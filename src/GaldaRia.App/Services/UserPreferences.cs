using GaldaRia.App.Services.PzJvm;
using GaldaRia.App.Services.PzRam;

namespace GaldaRia.App.Services;

/// <summary>
/// The user's launcher settings, kept as JSON by <see cref="UserPreferencesStore"/>.
/// </summary>
public sealed class UserPreferences
{
    public AppTheme Theme { get; set; } = AppTheme.Wasteland;
    public bool ChimeEnabled { get; set; } = true;
    public bool AutoLaunchFromQueue { get; set; }
    public bool AutoLaunchProjectPal { get; set; }
    public bool MultiAccountEnabled { get; set; }
    public string? LastSeenChangelogVersion { get; set; }

    /// <summary>Requested Java heap in GiB; null lets the launcher choose.</summary>
    public int? PzHeapGiB { get; set; }
    public bool PzUseG1 { get; set; }

    // Kept for the Necroid, JVM-consent and RAM-consent screens of the older launcher.
    public List<string>? EnabledNecroidMods { get; set; }
    public DateTimeOffset? LastNecroidCheck { get; set; }
    public PzJvmManagementMode PzJvmManagement { get; set; }
    public PzProfile? SelectedPzProfile { get; set; }
    public PzVmArgsOverride? PzArgsOverride { get; set; }
    public RamManagementMode RamManagement { get; set; }
    public string? DesiredPzRamXmx { get; set; }
}
