using Avalonia.Controls;

namespace GaldaRia.App.Views;

public partial class ToolsView : UserControl
{
    /// <summary>
    /// Declares no data type, so its markup binds nothing from the DataContext.
    /// </summary>
    public ToolsView()
    {
        // Builds the static cards from ToolsView.axaml.
        InitializeComponent();
    }
}
