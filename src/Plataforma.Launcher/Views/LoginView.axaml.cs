using Avalonia.Controls;

namespace Plataforma.Launcher.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the controls declared in the matching .axaml file.
        InitializeComponent();
    }
}
