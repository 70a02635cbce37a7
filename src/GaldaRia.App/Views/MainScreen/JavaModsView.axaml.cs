using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

/// <summary>The optional Java mods picker of the main screen.</summary>
public partial class JavaModsView : UserControl
{
    public JavaModsView()
    {
        InitializeComponent();
    }
}
