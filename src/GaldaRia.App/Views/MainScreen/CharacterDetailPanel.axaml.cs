/*
 * Avalonia user control whose content is built from its paired XAML.
 */
using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

public partial class CharacterDetailPanel : UserControl
{
    public CharacterDetailPanel()
    {
        // Must run first; named XAML children are unset until then.
        InitializeComponent();
    }
}
