/*
 * Copies every OffScreenMargin value of the window into its Padding, through a subscription made
 * after the XAML content loads, and disposes that subscription when the window closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GaldaRia.App.Views;

public partial class MainWindow : Window
{
    private IDisposable? _offScreenMarginSub;

    public MainWindow()
    {
        InitializeComponent();

        // GetObservable pushes the current value on subscribing, so Padding matches at once.
        _offScreenMarginSub = this.GetObservable(OffScreenMarginProperty)
            .Subscribe(new ActionObserver<Avalonia.Thickness>(m => Padding = m));
    }

    protected override void OnClosed(EventArgs e)
    {
        // Clearing the field makes a repeated close skip the dispose.
        _offScreenMarginSub?.Dispose();
        _offScreenMarginSub = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// Forwards only values; completion and errors are ignored.
    /// </summary>
    private sealed class ActionObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;

        public ActionObserver(Action<T> onNext)
        {
            _onNext = onNext;
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(T value)
        {
            _onNext(value);
        }
    }
}
