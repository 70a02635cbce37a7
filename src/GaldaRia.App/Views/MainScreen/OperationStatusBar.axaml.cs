/*
 * Code-behind for an Avalonia user control whose constructor loads its markup layout.
 */
using Avalonia.Controls;

namespace GaldaRia.App.Views.MainScreen;

public partial class OperationStatusBar : UserControl
{
    public OperationStatusBar()
    {
        InitializeComponent();
    }
}
