using Avalonia.Controls;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Views;

/// <summary>Lets the user pick log files and zip them for support.</summary>
public partial class CollectDebugLogsWindow : Window
{
    public CollectDebugLogsWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is CollectDebugLogsViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }
}
