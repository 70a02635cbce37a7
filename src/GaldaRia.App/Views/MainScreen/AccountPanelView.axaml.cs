using Avalonia.Controls;
using Avalonia.Interactivity;
using GaldaRia.App.ViewModels.MainScreen;

namespace GaldaRia.App.Views.MainScreen;

/// <summary>
/// The signed-in member's popover: profile, sign-out, the version (tapped to unlock
/// multi-account mode) and the account menu, rebuilt each time it opens.
/// </summary>
public partial class AccountPanelView : UserControl
{
    public AccountPanelView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The menu is rebuilt on every opening, so the check marks and enabled states reflect the
    /// accounts at that moment.
    /// </summary>
    private void OnMenuOpening(object? sender, EventArgs e)
    {
        if (DataContext is not AccountPanelViewModel vm) return;
        var menu = this.FindControl<StackPanel>("AccountMenu")!;
        // Clearing first keeps rows from an earlier opening from piling up under the new ones.
        menu.Children.Clear();
        foreach (var item in vm.BuildAccountMenuItems())
        {
            if (item.Kind == "separator")
            {
                menu.Children.Add(new Separator());
                continue;
            }
            // The item rides in Tag so the click handler gets its Kind and AccountId without a
            // lookup.
            var row = new Button
            {
                Classes = { "ghost" },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Content = item.IsActive ? "✓ " + item.Header : item.Header,
                IsEnabled = item.IsEnabled,
                Tag = item,
            };
            row.Click += OnMenuItemClick;
            menu.Children.Add(row);
        }
    }

    private async void OnMenuItemClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountPanelViewModel vm || (sender as Button)?.Tag is not AccountMenuItem item) return;
        // Kinds other than these three do nothing when clicked.
        switch (item.Kind)
        {
            case "switch": await vm.SwitchAccountAsync(item.AccountId); break;
            case "add": vm.StartAddAccount(); break;
            case "signout": await vm.SignOutCurrentAsync(); break;
        }
    }
}
