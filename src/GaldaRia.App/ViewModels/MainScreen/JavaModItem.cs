using CommunityToolkit.Mvvm.ComponentModel;
using GaldaRia.App.Services.MainScreen;

namespace GaldaRia.App.ViewModels.MainScreen;

// Per-row view-model for the client settings modal. Bridges ClientJavaMods' immutable Module
// and the mutable Enabled flag so the row's checkbox has stable per-instance state.
public sealed partial class JavaModItem : ObservableObject
{
    [ObservableProperty]
    private bool _enabled;

    public string Id { get; }
    public string DisplayName { get; }
    public string Description { get; }

    internal JavaModItem(ClientJavaMods.Module module, bool enabled)
    {
        Id = module.Id;
        DisplayName = module.DisplayName;
        // Known module ids get an extra note added to the shared description; other ids keep it
        // unchanged.
        Description = module.Id switch
        {
            "project-pal" => module.Description + " Opens in a web browser.",
            "wl-cheat-views" => "Staff only. " + module.Description,
            "wl-lua-profiler" => "For development only. " + module.Description,
            _ => module.Description,
        };
        // Sets the backing field directly so building the row raises no change notification.
        _enabled = enabled;
    }
}
