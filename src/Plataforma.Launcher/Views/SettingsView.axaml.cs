using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Plataforma.Launcher.Resources;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Launcher.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>Avalonia's folder picker; the chosen folder lands in the text box, unsaved until Save.</summary>
    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel || TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }

        IReadOnlyList<IStorageFolder> folders = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = Strings.SettingsInstallFolder, AllowMultiple = false });
        // A folder without a local path (a portal or remote location) can't hold installs.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
        {
            viewModel.InstallFolder = path;
        }
    }
}
