using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Plataforma.Contracts.Catalog;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Resources;
using Plataforma.Launcher.Services;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
/// Un juego en la biblioteca: portada, estado y la única acción que
/// ofrece. Una sola acción por juego — el usuario nunca escoge qué parche
/// bajar, la plataforma resuelve si hace falta instalar o actualizar.
/// </summary>
public sealed partial class GameCardViewModel : ViewModelBase
{
    private readonly GameSummaryDto _game;
    private readonly IGameManager _games;
    private readonly Action<string, Func<Task>> _confirm;
    private readonly IFolderOpener _opener;

    /// <summary>Ancho objetivo de la portada, en píxeles.</summary>
    public const int CoverWidth = 220;

    [ObservableProperty]
    private bool _isHighlighted;

    /// <summary>Error del último intento de jugar o desinstalar, o <c>null</c>.</summary>
    [ObservableProperty]
    private string? _actionError;

    public GameCardViewModel(
        GameSummaryDto game,
        IGameManager games,
        Action<string, Func<Task>> confirm,
        IFolderOpener opener)
    {
        _game = game;
        _games = games;
        _confirm = confirm;
        _opener = opener;
    }

    /// <summary>Identificador del juego, estable, para enfocarlo desde otra vista.</summary>
    public string Slug => _game.Slug;
    public string Title => _game.Title;
    public string Description => _game.ShortDescription;

    /// <summary>La portada, ya decodificada, o <c>null</c> mientras no cargue.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCover))]
    [NotifyPropertyChangedFor(nameof(ShowInitial))]
    private Bitmap? _cover;

    /// <summary>Si ya hay portada que mostrar.</summary>
    public bool HasCover => Cover is not null;

    /// <summary>Si se muestra la inicial en lugar de la portada.</summary>
    public bool ShowInitial => Cover is null;

    /// <summary>Carga la portada; el resto de la ficha no espera a esto.</summary>
    public async Task LoadCoverAsync(ICoverProvider? covers, CancellationToken cancellationToken = default)
    {
        // Without a provider or cover reference, Cover stays null and the card keeps showing the
        // initial.
        if (covers is null || _game.Cover is null)
        {
            return;
        }

        // The token is cancelled when the library reloads or is disposed; a load that finishes
        // after that is dropped so a card no longer shown keeps no bitmap.
        Bitmap? bitmap = await covers.LoadAsync(_game.Cover, CoverWidth, cancellationToken);
        if (!cancellationToken.IsCancellationRequested)
        {
            Cover = bitmap;
        }
    }

    /// <summary>Sin portada se muestra la inicial, sobre la misma tarjeta.</summary>
    public string Initial => _game.Title.Length > 0 ? _game.Title.Substring(0, 1).ToUpperInvariant() : "?";

    /// <summary>Estado del gestor de juegos para este juego, sin ambigüedad.</summary>
    public GameStatus Status => _games.GetStatus(Slug);

    private DownloadJob? Job => _games.ActiveJob(Slug);

    /// <summary>Texto de la única acción disponible, según el estado real.</summary>
    public string ActionText
    {
        get
        {
            // Updating and every unlisted status both tell a queued job apart from a running one;
            // unlisted statuses fall back to the installing text.
            switch (Status)
            {
                case GameStatus.NotInstalled:
                    return Strings.GameInstall;
                case GameStatus.UpdateAvailable:
                    return Strings.GameUpdate;
                case GameStatus.Ready:
                    return Strings.GamePlay;
                case GameStatus.Playing:
                    return Strings.GamePlaying;
                case GameStatus.Updating:
                    return Job is { State: JobState.Queued }
                        ? Strings.GameQueued
                        : Strings.GameUpdating;
                case GameStatus.Verifying:
                    return Strings.GameVerifying;
                default:
                    return Job is { State: JobState.Queued }
                        ? Strings.GameQueued
                        : Strings.GameInstalling;
            }
        }
    }

    /// <summary>Si hay algo listo para hacer; falso mientras una descarga sigue.</summary>
    public bool CanRunAction => Status is GameStatus.NotInstalled or GameStatus.Ready or GameStatus.UpdateAvailable;

    /// <summary>Si hay una descarga o instalación en curso para este juego.</summary>
    public bool ShowProgress => Job is not null;

    /// <summary>Porcentaje de avance, 0–100; 0 mientras la barra es indeterminada.</summary>
    public double Progress => Job?.Progress?.Fraction * 100 ?? 0;

    /// <summary>Si todavía no se sabe cuánto falta (fase, o el servidor no informa el tamaño).</summary>
    public bool IsIndeterminate => Job is { } job && ProgressText.IsIndeterminate(job);

    /// <summary>Texto del avance —"Descargando 60%", "Instalando…"— en vez de una barra muda.</summary>
    public string ProgressLabel => Job is { } job ? ProgressText.For(job) : string.Empty;

    /// <summary>Si el juego está en disco — aparte de lo que diga la plataforma.</summary>
    public bool IsInstalled => _games.InstalledGameFor(Slug) is not null;

    /// <summary>Si tiene sentido ofrecerle los botones de instalado: verificar y desinstalar.</summary>
    public bool CanUseMenu => IsInstalled && Status is GameStatus.Ready or GameStatus.UpdateAvailable;

    /// <summary>El último error de este juego, o <c>null</c> si el último intento fue bien.</summary>
    public string? ErrorText => ActionError ?? (_games.LastJob(Slug) is { State: JobState.Failed } job ? FailureText(job) : null);

    /// <summary>Si hay un error que mostrar en la tarjeta.</summary>
    public bool HasError => ErrorText is not null;

    /// <summary>Vuelve a leer el estado del juego en disco y avisa a la vista.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    [RelayCommand]
    private async Task PrimaryActionAsync()
    {
        // The previous error is cleared before each attempt so the card shows only the outcome of
        // this one.
        ActionError = null;
        switch (Status)
        {
            case GameStatus.NotInstalled:
                _games.Install(Slug, Title);
                break;
            case GameStatus.UpdateAvailable:
                _games.Update(Slug, Title);
                break;
            case GameStatus.Ready:
                try
                {
                    await _games.LaunchAsync(Slug);
                }
                catch (GameInstallException ex)
                {
                    ActionError = Services.ErrorText.For(ex.Error);
                }

                break;
        }

        // Status and the values derived from it are computed, not stored, so the view learns of
        // the new state only through this call.
        Refresh();
    }

    [RelayCommand]
    private void Verify()
    {
        ActionError = null;
        _games.Verify(Slug, Title);
    }

    [RelayCommand]
    private void Uninstall()
    {
        // Uninstalling happens only if the confirmation callback later invokes the delegate.
        _confirm(Strings.Format(Strings.ConfirmUninstall, Title), async () =>
        {
            try
            {
                await _games.UninstallAsync(Slug);
                // The error is cleared only once the uninstall has succeeded.
                ActionError = null;
            }
            catch (GameInstallException ex)
            {
                ActionError = Services.ErrorText.For(ex.Error);
            }

            Refresh();
        });
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // When the manager reports no folder, nothing is opened.
        if (_games.FolderOf(Slug) is { } folder)
        {
            _opener.Open(folder);
        }
    }

    private static string FailureText(DownloadJob job) => Services.ErrorText.For(job.Error);
}
