using Avalonia.Controls;

namespace GaldaRia.App.Views;

/// <summary>
/// Sign-in page shown to users before authentication.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Loads the compiled XAML layout; controls and bindings exist only after this call.
        InitializeComponent();
    }
}
