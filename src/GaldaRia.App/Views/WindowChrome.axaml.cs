using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GaldaRia.App.Views;

/// <summary>
/// Title bar for windows whose system chrome is hidden: drag to move, double-click to maximise,
/// and minimise, maximise and close buttons, with the page's own header on the left.
/// </summary>
public partial class WindowChrome : UserControl
{
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<WindowChrome, object?>(nameof(HeaderContent));

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public WindowChrome()
    {
        InitializeComponent();
    }

    private Window? Host => TopLevel.GetTopLevel(this) as Window;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.Handled || Host is not { } window || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (e.ClickCount == 2) ToggleMaximized(window);
        else window.BeginMoveDrag(e);
    }

    private static void ToggleMaximized(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnMinimize(object? sender, RoutedEventArgs e)
    {
        if (Host is { } window) window.WindowState = WindowState.Minimized;
    }

    private void OnMaximize(object? sender, RoutedEventArgs e)
    {
        if (Host is { } window) ToggleMaximized(window);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Host?.Close();
}
