using Avalonia.Controls;

namespace Plataforma.Launcher.Views;

public partial class LoadingView : UserControl
{
    public LoadingView()
    {
        // Builds the controls declared in the matching .axaml file.
        InitializeComponent();
    }
}
