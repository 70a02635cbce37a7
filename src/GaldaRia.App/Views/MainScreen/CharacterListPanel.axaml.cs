/*
 * Avalonia user control whose layout comes from its paired markup file.
 */
using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

public partial class CharacterListPanel : UserControl
{
    public CharacterListPanel()
    {
        // Builds the markup-defined children; without this call the control stays empty.
        InitializeComponent();
    }
}
