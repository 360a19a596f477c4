using Avalonia.Controls;

namespace Plataforma.Launcher.Views;

public partial class DownloadsView : UserControl
{
    public DownloadsView()
    {
        // Builds the controls declared in the matching .axaml file.
        InitializeComponent();
    }
}
