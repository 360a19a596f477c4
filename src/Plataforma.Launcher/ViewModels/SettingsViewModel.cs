using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Settings;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
/// Ajustes: canal beta, carpeta de instalación, descargas en paralelo y la versión que corre.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsStore _settings;
    private readonly Action _close;

    /// <summary>Se guarda al cambiar: el host lo lee en cada comprobación de actualizaciones.</summary>
    [ObservableProperty]
    private bool _betaChannel;

    [ObservableProperty]
    private string _installFolder;

    [ObservableProperty]
    private int _parallelDownloads;

    /// <summary>El aviso de guardado o el motivo por el que la carpeta no sirve.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;

    [ObservableProperty]
    private bool _isError;

    public SettingsViewModel(ISettingsStore settings, ISelfUpdateService updates, LauncherOptions options, Action close)
    {
        _settings = settings;
        _close = close;
        LauncherSettings saved = settings.Load();
        // Fields are set directly so that loading does not save the beta flag back.
        _betaChannel = saved.BetaChannel;
        // Same order InstallRegistry reads them: saved setting, then options, then the default.
        _installFolder = !string.IsNullOrWhiteSpace(saved.InstallRoot) ? saved.InstallRoot
            : !string.IsNullOrWhiteSpace(options.Games.InstallRoot) ? options.Games.InstallRoot
            : InstallPaths.DefaultRoot();
        _parallelDownloads = GamesOptions.ClampParallel(saved.ParallelDownloads ?? options.Games.ParallelDownloads);
        VersionText = Strings.Format(Strings.SettingsVersion, updates.CurrentVersion);
    }

    public string VersionText { get; }

    public int MaxParallelDownloads => GamesOptions.MaxParallelDownloads;

    public bool HasMessage => Message is not null;

    partial void OnBetaChannelChanged(bool value)
    {
        LauncherSettings current = _settings.Load();
        current.BetaChannel = value;
        Save(current);
    }

    /// <summary>Guarda carpeta y descargas en paralelo, o dice por qué la carpeta no sirve.</summary>
    [RelayCommand]
    private void SaveSettings()
    {
        if (InstallPaths.ValidateFolder(InstallFolder) is { } problem)
        {
            IsError = true;
            Message = problem;
            return;
        }

        ParallelDownloads = GamesOptions.ClampParallel(ParallelDownloads);
        LauncherSettings current = _settings.Load();
        current.InstallRoot = Path.GetFullPath(InstallFolder);
        current.ParallelDownloads = ParallelDownloads;
        if (Save(current))
        {
            IsError = false;
            Message = Strings.SettingsFolderSaved;
        }
    }

    [RelayCommand]
    private void Back() => _close();

    private bool Save(LauncherSettings settings)
    {
        try
        {
            _settings.Save(settings);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("No se pudieron guardar los ajustes ({0}).", ex.GetType().Name);
            IsError = true;
            Message = Strings.ErrorDisk;
            return false;
        }
    }
}
