using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Plataforma.Contracts.Library;
using Plataforma.Launcher.Core.Api;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Resources;
using Plataforma.Launcher.Services;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
/// Los juegos renderizan portada y controles activos o bloqueados según estado.
/// </summary>
public sealed partial class LibraryViewModel : ViewModelBase, IDisposable
{
    private readonly ILauncherApi _api;
    private readonly IGameManager _games;
    /// <summary>
    /// Manager events do not touch the cards directly; each refresh is handed to this callback to
    /// run.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly Action<string, Func<Task>> _confirm;
    private readonly IFolderOpener _opener;
    private readonly ICoverProvider? _covers;
    private CancellationTokenSource _coversCts = new();
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(HasGames))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>Juego a destacar en la biblioteca, o <c>null</c> si ninguno.</summary>
    [ObservableProperty]
    private string? _highlightedSlug;

    public LibraryViewModel(
        ILauncherApi api,
        IGameManager games,
        Action<Action> post,
        Action<string, Func<Task>> confirm,
        IFolderOpener opener,
        ICoverProvider? covers = null)
    {
        _covers = covers;
        _api = api;
        _games = games;
        _post = post;
        _confirm = confirm;
        _opener = opener;

        // These subscriptions are removed only in Dispose; until then the manager holds a
        // reference to this view model.
        _games.StatusChanged += OnStatusChanged;
        _games.JobsChanged += OnJobsChanged;
    }

    public ObservableCollection<GameCardViewModel> Games { get; } = new();

    /// <summary>Catálogo público completo para agregar juegos antes de instalarlos.</summary>
    public ObservableCollection<CatalogItemViewModel> Catalog { get; } = new();

    /// <summary>Si hay algo que mostrar en la columna derecha.</summary>
    public bool HasCatalog => Catalog.Count > 0;

    public string CatalogTitle => Strings.CatalogTitle;
    public string CatalogHint => Strings.CatalogHint;

    /// <summary>El token dejó de servir: la sesión expiró, no es un fallo de red.</summary>
    public event Action? SessionLost;

    public string Title => Strings.LibraryTitle;
    public string LoadingText => Strings.LibraryLoading;
    public string EmptyText => Strings.LibraryEmpty;
    public string RetryText => Strings.LibraryRetry;

    public bool HasGames => Games.Count > 0;
    public bool IsEmpty => !IsLoading && Error is null && Games.Count == 0;
    public bool HasError => Error is not null;

    /// <summary>Título del juego dado su slug, o <c>null</c> si no está en la biblioteca.</summary>
    public string? TitleOf(string slug) => Games.FirstOrDefault(g => g.Slug == slug)?.Title;

    /// <summary>Tarjeta del juego dado su slug — o <c>null</c> si no está en la biblioteca.</summary>
    public GameCardViewModel? Find(string slug) => Games.FirstOrDefault(g => g.Slug == slug);

    /// <summary>
    /// Destaca la tarjeta de este juego y desactiva el destaque del resto.
    /// La vista se desplaza hasta ella al recibir el aviso.
    /// </summary>
    public void Highlight(string? slug)
    {
        HighlightedSlug = slug;
        foreach (GameCardViewModel card in Games)
        {
            card.IsHighlighted = slug is not null && card.Slug == slug;
        }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        Error = null;

        try
        {
            IReadOnlyList<LibraryItemDto> items = await _api.GetLibraryAsync();
            // A library disposed while the request was out (sign-out) has nothing left to fill.
            if (_disposed)
            {
                return;
            }

            _games.Refresh();

            // Cover loads of the old cards are cancelled before the cards are replaced, and the
            // fresh token serves both the new cards and the catalog.
            await _coversCts.CancelAsync();
            _coversCts.Dispose();
            _coversCts = new CancellationTokenSource();

            Games.Clear();
            foreach (LibraryItemDto item in items)
            {
                GameCardViewModel card = new(item.Game, _games, _confirm, _opener);
                Games.Add(card);
                _ = LoadCoverSafeAsync(card.LoadCoverAsync(_covers, _coversCts.Token));
            }

            // Recordar el destaque sobrevive a la recarga de tarjetas.
            if (HighlightedSlug is { } slug)
            {
                // New cards start unhighlighted, so the remembered slug has to be applied again
                // after every reload.
                Highlight(slug);
            }

            // The library items are passed in so that games already owned are left out of the
            // catalog.
            await LoadCatalogAsync(items);

            // Fire-and-forget: CheckUpdatesAsync logs its own failures, so this never fails the
            // load.
            _ = CheckUpdatesAsync();
        }
        catch (SessionExpiredException)
        {
            // An expired session raises SessionLost instead of setting Error, so the view does not
            // offer a retry.
            SessionLost?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Error = Strings.LibraryError;
        }
        finally
        {
            IsLoading = false;
            // Changes to the Games collection do not notify these computed properties, so they are
            // raised by hand here.
            OnPropertyChanged(nameof(HasGames));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Catálogo = juegos publicados menos los que ya están en la biblioteca.
    /// Un fallo aquí no tumba a los juegos del socio: la columna derecha
    /// se queda simplemente sin contenido.
    /// </summary>
    private async Task LoadCatalogAsync(IReadOnlyList<LibraryItemDto> library)
    {
        try
        {
            // Slugs are matched by ordinal comparison, so different casing counts as a different
            // game.
            HashSet<string> owned = library.Select(i => i.Game.Slug).ToHashSet(StringComparer.Ordinal);
            IReadOnlyList<Plataforma.Contracts.Catalog.GameSummaryDto> games =
                await _api.GetGamesAsync();
            if (_disposed)
            {
                return;
            }

            Catalog.Clear();
            foreach (Plataforma.Contracts.Catalog.GameSummaryDto game in games.Where(g =>
                         g.AccessPolicy == Plataforma.Contracts.Catalog.AccessPolicy.Free && !owned.Contains(g.Slug)))
            {
                CatalogItemViewModel item = new(game, AddToLibraryAsync);
                Catalog.Add(item);
                _ = LoadCoverSafeAsync(item.LoadCoverAsync(_covers, _coversCts.Token));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Catalog.Clear();
        }
        finally
        {
            OnPropertyChanged(nameof(HasCatalog));
        }
    }

    /// <summary>Mete el juego en la biblioteca y lo deja marcado, para que se vea dónde cayó.</summary>
    private async Task AddToLibraryAsync(CatalogItemViewModel item)
    {
        item.IsAdding = true;
        Error = null;
        try
        {
            await _api.AddToLibraryAsync(item.Slug);
            HighlightedSlug = item.Slug;
            // The reload rebuilds the catalog without this item; when the reload fails the item
            // stays, so IsAdding is reset either way.
            await LoadAsync();
            item.IsAdding = false;
        }
        catch (SessionExpiredException)
        {
            SessionLost?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Error = Strings.CatalogAddError;
            item.IsAdding = false;
        }
    }

    /// <summary>Una portada que falla deja su tarjeta sin imagen, no la biblioteca sin cargar.</summary>
    private static async Task LoadCoverSafeAsync(Task load)
    {
        try
        {
            await load;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "No se pudo cargar una portada ({0}).", e.GetType().Name);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _coversCts.Cancel();
        _coversCts.Dispose();
        _games.StatusChanged -= OnStatusChanged;
        _games.JobsChanged -= OnJobsChanged;
    }

    private async Task CheckUpdatesAsync()
    {
        try
        {
            await _games.CheckUpdatesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("No se pudo revisar las actualizaciones de juegos ({0}).", e.GetType().Name);
        }
    }

    private void OnStatusChanged(string slug) => _post(() => RefreshCards(slug));

    /// <summary>
    /// An empty slug means every card is refreshed.
    /// </summary>
    private void OnJobsChanged() => _post(() => RefreshCards(string.Empty));

    private void RefreshCards(string slug)
    {
        foreach (GameCardViewModel card in Games)
        {
            if (slug.Length == 0 || card.Slug == slug)
            {
                card.Refresh();
            }
        }
    }
}
