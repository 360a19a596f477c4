using Avalonia.Controls;

namespace Plataforma.Launcher.Views;

public partial class ForcedUpdateView : UserControl
{
    public ForcedUpdateView()
    {
        // Builds the controls declared in the matching .axaml file.
        InitializeComponent();
    }
}
