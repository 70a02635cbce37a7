/*
 * Closes this window whenever its view model raises CloseRequested, wiring that event each time a
 * matching DataContext is assigned.
 */
using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

public partial class NecroidJdkMissingWindow : Window
{
    public NecroidJdkMissingWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Other DataContext types, or null, add no close handler.
        if (DataContext is NecroidJdkMissingViewModel viewModel)
        {
            viewModel.CloseRequested += (_, _) => Close();
        }
    }
}
