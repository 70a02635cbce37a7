/*
 * Constructs the settings user control by loading its XAML-defined layout.
 */
using Avalonia.Controls;

namespace GaldaRia.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
