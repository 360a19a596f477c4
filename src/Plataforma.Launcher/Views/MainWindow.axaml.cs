/*
 * Code-behind for the main Avalonia window; its constructor only builds the markup-defined UI.
 */
using Avalonia.Controls;

namespace Plataforma.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the controls declared in the paired AXAML markup.
        InitializeComponent();
    }
}
