/*
 * Closes this window when a PzJvmConsentViewModel assigned as its DataContext raises
 * CloseRequested.
 */
using System;
using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

public partial class PzJvmConsentWindow : Window
{
    public PzJvmConsentWindow()
    {
        InitializeComponent();
        // The view model is often assigned after construction, so the subscription waits for
        // DataContext to change.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Subscribe once DataContext is set.
        if (DataContext is PzJvmConsentViewModel vm)
            vm.CloseRequested += (_, _) => Close();
    }
}
