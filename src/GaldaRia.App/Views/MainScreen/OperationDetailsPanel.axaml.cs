using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views.MainScreen;

/// <summary>
/// Operation log panel: title, subtitle and a close button in the header, the
/// captured output lines in a monospace view below that follows new lines.
/// </summary>
public partial class OperationDetailsPanel : UserControl
{
    private OperationStatusViewModel? _vm;

    public OperationDetailsPanel()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Drops the log subscription when the panel leaves the tree.
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaches the previous view model first, so an old log never keeps scrolling this panel.
        Unsubscribe();
        if (DataContext is OperationStatusViewModel vm)
        {
            _vm = vm;
            vm.Log.CollectionChanged += OnLogChanged;
            ScrollLogToEnd();
        }
    }

    private void Unsubscribe()
    {
        if (_vm != null)
            _vm.Log.CollectionChanged -= OnLogChanged;
        _vm = null;
    }

    /// <summary>
    /// Posted at Background priority so the scroll runs after the ItemsControl has laid out the new
    /// line; scrolling inside the handler would stop short of it.
    /// </summary>
    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(ScrollLogToEnd, DispatcherPriority.Background);

    private void ScrollLogToEnd() => this.FindControl<ScrollViewer>("LogScroll")?.ScrollToEnd();
}
