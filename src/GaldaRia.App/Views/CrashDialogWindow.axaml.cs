using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

/// <summary>Shows a crash report with copy and open-logs actions.</summary>
public partial class CrashDialogWindow : Window
{
    public CrashDialogWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is CrashDialogViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }
}
