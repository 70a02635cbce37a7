using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

public partial class FooterPanel : UserControl
{
    public FooterPanel()
    {
        // Loads the XAML; its bindings expect a MainScreenViewModel data context.
        InitializeComponent();
    }
}
