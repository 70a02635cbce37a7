/*
 * Activates the dashboard view model whenever this control joins the visual tree, and deactivates
 * it as the control leaves.
 */
using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // A DataContext that is null or of another type is skipped silently.
        base.OnAttachedToVisualTree(e);
        (DataContext as DashboardViewModel)?.Activate();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        (DataContext as DashboardViewModel)?.Deactivate();
        base.OnDetachedFromVisualTree(e);
    }
}
