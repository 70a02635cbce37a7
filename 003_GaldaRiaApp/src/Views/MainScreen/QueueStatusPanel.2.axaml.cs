using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

/// <summary>
/// Indikátor fronty pro tlačítko hlavního spuštění.
/// </summary>
public partial class QueueStatusPanel : UserControl
{
    /// <summary>
    /// Code-behind only; layout and bindings live in the paired AXAML file.
    /// </summary>
    public QueueStatusPanel()
    {
        // Must run first so named controls from markup exist.
        InitializeComponent();
    }
}
