using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GaldaRia.App.Views.MainScreen;

/// <summary>
/// Queue indicator for the main launch button.
/// </summary>
public partial class QueueStatusPanel : UserControl
{
    /// <summary>
    /// Layout comes from the paired .axaml file; InitializeComponent must run before child controls
    /// are accessed.
    /// </summary>
    public QueueStatusPanel()
    {
        // Must run first so named controls from markup exist.
        InitializeComponent();
    }
}
