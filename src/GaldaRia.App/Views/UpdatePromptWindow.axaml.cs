/*
 * Window code-behind that closes itself whenever its view model raises a close request, wired up
 * once that view model becomes the data context.
 */
using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow()
    {
        InitializeComponent();
        // Subscribing to the change event means a view model assigned after construction still
        // gets its close request connected.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is UpdatePromptViewModel vm)
            vm.CloseRequested += (_, _) => Close();
    }
}
