using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

/// <summary>Settings page; app-wide settings live here.</summary>
public partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Layout and bindings come from SettingsPanel.axaml, typed against MainScreenViewModel.
    /// </summary>
    public SettingsPanel()
    {
        InitializeComponent();
    }
}
