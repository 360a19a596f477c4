using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the XAML tree; bindings expect a MainWindowViewModel DataContext.
        InitializeComponent();
    }
}
