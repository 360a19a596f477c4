using System.Collections.Generic;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Api;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Protocol;
using Plataforma.Launcher.Core.Settings;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Launcher.Resources;
using Plataforma.Launcher.Services;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
/// Contenedor raíz: instala la pantalla que corresponde a cada momento y recibe lo que empuja la
/// plataforma web por el protocolo <c>plataforma://</c>. Es también el dueño del
/// <see cref="DownloadsViewModel">panel de gestión</see> y de escuchar los eventos del
/// <see cref="IGameManager">operador</see>: así un tratamiento en curso y su avance siguen a la vista
/// aunque la ventana cambie de sección o se cierre.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly ILauncherApi _api;
    private readonly ISelfUpdateService _updates;
    private readonly ISettingsStore _settings;
    private readonly IBrowserLauncher _browser;
    private readonly LauncherOptions _options;
    private readonly IGameManager _games;
    private readonly IFolderOpener _opener;
    private readonly ICoverProvider? _covers;
    private readonly Action<Action> _post;

    private readonly ForcedUpdateViewModel _forced;
    private readonly DownloadsViewModel _downloads;
    private LibraryViewModel? _library;
    private ViewModelBase? _beforeSettings;
    private readonly HashSet<string> _launchAfterInstall = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTopBar))]
    private ViewModelBase _current;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedIn), nameof(ShowTopBar))]
    private string? _userName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPrompt))]
    private PromptViewModel? _prompt;

    [ObservableProperty]
    private bool _updateBannerVisible;

    [ObservableProperty]
    private string _updateBannerText = string.Empty; // rellenado al actualizar el estado

    [ObservableProperty]
    private string _downloadsText = Strings.NavDownloads; // rellenado al cambiar las descargas

    public MainWindowViewModel(
        IAuthService auth,
        ILauncherApi api,
        ISelfUpdateService updates,
        ISettingsStore settings,
        IBrowserLauncher browser,
        LauncherOptions options,
        IGameManager games,
        IFolderOpener opener,
        Action<Action>? post = null,
        ICoverProvider? covers = null)
    {
        _covers = covers;
        _auth = auth;
        _api = api;
        _updates = updates;
        _settings = settings;
        _browser = browser;
        _options = options;
        _games = games;
        _opener = opener;
        // Service events may arrive off the UI thread, so by default every handler is marshalled
        // onto Avalonia's UI thread; a caller can pass its own post action to run handlers another
        // way.
        _post = post ?? (action => Dispatcher.UIThread.Post(action));

        _forced = new ForcedUpdateViewModel(updates);
        _downloads = new DownloadsViewModel(games, _post);
        // With three active jobs the label reads NavDownloads followed by " (3)"; at zero it falls
        // back to the bare label.
        _downloads.Changed += () => DownloadsText = _downloads.ActiveCount > 0
            ? $"{Strings.NavDownloads} ({_downloads.ActiveCount})"
            : Strings.NavDownloads;
        // The loading screen stays until InitializeAsync picks the real one.
        _current = new LoadingViewModel();

        // These handlers change bound properties, so each one goes through _post rather than
        // running on the thread that raised the event.
        _updates.Changed += () => _post(OnUpdatesChanged);
        _auth.SessionEnded += () => _post(() => ShowLogin(Strings.LoginSessionEnded));
        _games.StatusChanged += slug => _post(() => OnGameStatusChanged(slug));
    }

    public string Title => Strings.AppTitle;

    public bool IsSignedIn => UserName is not null;

    public bool ShowTopBar => IsSignedIn && Current is not ForcedUpdateViewModel;

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    public bool HasPrompt => Prompt is not null;

    /// <summary>Texto del navegador de la biblioteca.</summary>
    public string LibraryText => Strings.NavLibrary;

    /// <summary>
    /// El panel de gestión de descargas e instalaciones.
    /// </summary>
    public DownloadsViewModel Downloads => _downloads;

    /// <summary>
    /// Comprueba si hay versión nueva y, según el resultado, va al juego, a la pantalla de actualización
    /// forzada o al inicio de sesión. Intenta restaurar la sesión guardada antes que pedir unas nuevas
    /// credenciales.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The update check runs before any session is restored, so a required update blocks
            // sign-in entirely.
            await _updates.RefreshStatusAsync(cancellationToken).ConfigureAwait(true);

            if (_updates.UpdateRequired)
            {
                ShowForcedUpdate();
                return;
            }

            var user = await _auth.TryRestoreSessionAsync(cancellationToken).ConfigureAwait(true);
            if (user is not null)
                await ShowLibraryAsync(user).ConfigureAwait(true);
            else
                ShowLogin();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            Trace.TraceWarning("No se pudo recuperar la sesión al arrancar ({0}).", ex.GetType().Name);
            ShowLogin(Strings.LoginStartupFailed);
        }
    }

    /// <summary>
    /// Recibe lo que empuja la plataforma web por el protocolo <c>plataforma://</c>. Solo propone: nunca
    /// instala ni cambia de versión hasta que el jugador lo revisa y confirma. <c>open</c> es la
    /// excepción que no pide nada: solo resalta el juego si la biblioteca está a la vista.
    /// </summary>
    public void HandleProtocol(ProtocolRequest request)
    {
        // While an update is mandatory, links are ignored entirely, including open.
        if (_updates.UpdateRequired)
            return;

        if (request.Action == ProtocolAction.Open)
        {
            if (Current is LibraryViewModel library)
            {
                library.Highlight(request.Slug);
                // TitleOf can return null, in which case the raw slug is shown.
                Notice = Strings.Format(Strings.OpenGame, library.TitleOf(request.Slug) ?? request.Slug);
            }
            else
            {
                Notice = Strings.Format(Strings.OpenGame, request.Slug);
            }

            return;
        }

        var card = _library?.Find(request.Slug);
        // Without a signed-in session and a matching card, no link leads to a prompt or an action.
        if (card is null || !IsSignedIn)
        {
            // El juego no está en esta biblioteca: un enlace no autoriza nada.
            Notice = Strings.Format(Strings.NotInLibrary, request.Slug);
            return;
        }

        // The library is brought forward before the highlight so the highlighted card is on
        // screen.
        if (Current is not LibraryViewModel)
            ShowLibrary();
        _library?.Highlight(request.Slug);

        switch (card.Status)
        {
            case GameStatus.NotInstalled:
                if (request.Action == ProtocolAction.Install)
                {
                    ShowPrompt(Strings.Format(Strings.ConfirmInstall, card.Title),
                        () => { _games.Install(card.Slug, card.Title); return Task.CompletedTask; });
                }
                else
                {
                    // Play sobre un juego que no está instalado ni tiene tratamiento: lo instala y lo
                    // lanza cuando acaba.
                    ShowPrompt(Strings.Format(Strings.ConfirmLaunchInstall, card.Title),
                        () =>
                        {
                            // The slug is recorded before the install starts, so a status event
                            // raised by Install already finds it pending.
                            _launchAfterInstall.Add(card.Slug);
                            _games.Install(card.Slug, card.Title);
                            return Task.CompletedTask;
                        });
                }

                break;

            case GameStatus.UpdateAvailable:
                ShowPrompt(Strings.Format(Strings.ConfirmUpdate, card.Title),
                    () => { _games.Update(card.Slug, card.Title); return Task.CompletedTask; });
                break;

            // This guarded case must stay above the plain Ready case; otherwise play links
            // would only show the already-installed notice.
            case GameStatus.Ready when request.Action == ProtocolAction.Launch:
                // Lanzarlo no cambia nada en el equipo: se lanza directamente, sin preguntar.
                card.PrimaryActionCommand.Execute(null);
                break;

            case GameStatus.Ready:
            case GameStatus.Playing:
                // Pedían «actualizar» o «instalar» algo que ya está al día: no hay nada que hacer.
                Notice = Strings.Format(Strings.GameAlreadyInstalled, card.Title);
                break;

            // Any other status counts as busy, and the link changes nothing.
            default:
                Notice = Strings.Format(Strings.GameBusy, card.Title);
                break;
        }
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    [RelayCommand]
    private async Task OpenProfileAsync()
        => await _browser.OpenAsync(new Uri(_options.IdentityUri, "Account/Privacy"), CancellationToken.None);

    /// <summary>
    /// Abre Ajustes recordando la pantalla de la que se viene. No se abre mientras falte una
    /// actualización obligatoria.
    /// </summary>
    [RelayCommand]
    private void OpenSettings()
    {
        // Reopening from Settings would store Settings as the screen to return to, so closing
        // would never leave it.
        if (Current is SettingsViewModel || _updates.UpdateRequired)
            return;

        _beforeSettings = Current;
        Current = new SettingsViewModel(_settings, _updates, _options, CloseSettings);
    }

    /// <summary>Lleva al explorador de juegos de la sesión, desde el panel de gestión.</summary>
    [RelayCommand]
    private void ShowLibrary()
    {
        if (_library is not null && IsSignedIn && !_updates.UpdateRequired)
            Current = _library;
    }

    /// <summary>
    /// Abre el panel de gestión de descargas e instalaciones.
    /// </summary>
    [RelayCommand]
    private void ShowDownloads()
    {
        if (!IsSignedIn || _updates.UpdateRequired)
            return;

        _downloads.Sync();
        Current = _downloads;
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await _auth.SignOutAsync(CancellationToken.None);
        ShowLogin();
    }

    /// <summary>Aplica la versión ya descargada y reinicia.</summary>
    [RelayCommand]
    private void ApplyUpdate() => _updates.ApplyAndRestart();

    /// <summary>
    /// Cierra Ajustes devolviendo la pantalla de la que se vino, o la de carga si no hay ninguna.
    /// </summary>
    private void CloseSettings() => Current = _beforeSettings ?? new LoadingViewModel();

    private void ShowPrompt(string text, Func<Task> accept)
        => Prompt = new PromptViewModel(text, accept, () => Prompt = null);

    private void ShowLogin(string? message = null)
    {
        UserName = null;
        // UserName is cleared before this check, so the top bar hides even when the login screen
        // is not shown.
        if (_updates.UpdateRequired)
            return; // no se muestra el inicio de sesión si falta una actualización obligatoria
        // The old library is disposed before its reference is dropped, so at most one library
        // instance stays live.
        _library?.Dispose();
        _library = null;
        var login = new LoginViewModel(_auth, message);
        login.SignedIn += async user => await ShowLibraryAsync(user).ConfigureAwait(true);
        Current = login;
    }

    private async Task ShowLibraryAsync(UserInfo user)
    {
        // The name is kept even when an update blocks the library, which leaves IsSignedIn true
        // behind the forced screen.
        UserName = user.DisplayName;
        if (_updates.UpdateRequired)
            return;
        _library?.Dispose();
        var library = new LibraryViewModel(_api, _games, _post, ShowPrompt, _opener, _covers);
        library.SessionLost += () => ShowLogin(Strings.LoginSessionEnded);
        _library = library;
        // The library becomes the current screen before loading, so it is visible while its games
        // load.
        Current = library;
        await library.LoadAsync().ConfigureAwait(true);
    }

    private void ShowForcedUpdate()
    {
        Current = _forced;
    }

    /// <summary>
    /// Cierra el flujo que abrió un <c>plataforma://play/&lt;slug&gt;</c> sobre un juego sin instalar:
    /// cuando ese juego acaba de instalarse, lo lanza; en cuanto deja de estarlo por otra causa (fallo o
    /// cancelación), suelta el pendiente para que uno posterior no dispare de golpe.
    /// </summary>
    private void OnGameStatusChanged(string? slug)
    {
        // Events with no slug, and slugs not started from a play link, are ignored.
        if (slug is { Length: > 0 } && _launchAfterInstall.Contains(slug))
        {
            if (_games.GetStatus(slug) == GameStatus.Ready)
            {
                _launchAfterInstall.Remove(slug);
                if (_library?.Find(slug) is { } card)
                    card.PrimaryActionCommand.Execute(null);
            }
            else if (_games.ActiveJob(slug) is null
                     && _games.GetStatus(slug) is GameStatus.NotInstalled or GameStatus.UpdateAvailable)
            {
                _launchAfterInstall.Remove(slug);
            }
        }
    }

    private void OnUpdatesChanged()
    {
        // This avoids replacing the screen when the forced update is already showing.
        if (_updates.UpdateRequired && Current != _forced)
            ShowForcedUpdate();

        // The banner is only offered when the update is optional and already downloaded; a
        // required update uses the forced screen instead.
        UpdateBannerVisible = !_updates.UpdateRequired && _updates.IsReadyToApply;
        // The text is refreshed even when the banner is hidden, so it is current whenever the
        // banner appears.
        UpdateBannerText = Strings.Format(Strings.UpdateBanner, _updates.AvailableVersion);
        _forced.Refresh();
    }
}

public sealed class LoadingViewModel : ViewModelBase { public string Text => Strings.Loading; }
