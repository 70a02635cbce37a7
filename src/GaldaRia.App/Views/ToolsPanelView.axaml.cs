using Avalonia.Controls;

namespace GaldaRia.App.Views;

public partial class ToolsPanelView : UserControl
{
    /// <summary>
    /// Declares no data type, so its markup binds nothing from the DataContext.
    /// </summary>
    public ToolsPanelView()
    {
        // Builds the static cards from ToolsPanelView.axaml.
        InitializeComponent();
    }
}
