using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

/// <summary>Release notes for the versions the user has not seen yet.</summary>
public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow()
    {
        InitializeComponent();
        // The view model asks to close through CloseRequested, as the other dialogs do.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is WhatsNewViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }
}
