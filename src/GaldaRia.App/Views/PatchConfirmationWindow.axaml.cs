/*
 * Lets the confirmation view model close this window: once a PatchConfirmationViewModel becomes
 * the DataContext, its CloseRequested event triggers Close.
 */
using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

public partial class PatchConfirmationWindow : Window
{
    public PatchConfirmationWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is PatchConfirmationViewModel viewModel)
        {
            // The event's sender and arguments are ignored, so any raise closes the window.
            viewModel.CloseRequested += (_, _) => Close();
        }
    }
}
