/*
 * Wraps one catalog game summary as a card that shows its slug, title, description and initial,
 * plus an optional cover image and an add command. The add work is done by a callback from the
 * caller, which receives the card itself. The IsAdding flag controls whether the command can run
 * and which label the card shows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Plataforma.Contracts.Catalog;
using Plataforma.Launcher.Services;

namespace Plataforma.Launcher.ViewModels;

/// <summary>One game card in the catalog, with its own "add to library" state.</summary>
public sealed partial class CatalogItemViewModel : ViewModelBase
{
    private readonly GameSummaryDto game;
    /// <summary>
    /// Callback run by AddCommand with this card, so the owner decides what adding means.
    /// </summary>
    private readonly Func<CatalogItemViewModel, Task> add;

    public CatalogItemViewModel(GameSummaryDto game, Func<CatalogItemViewModel, Task> add)
    {
        this.game = game;
        this.add = add;
    }

    /// <summary>
    /// Changing this refreshes CanAdd, ActionText and AddCommand's availability, so a card already
    /// being added cannot be added twice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAdd))]
    [NotifyPropertyChangedFor(nameof(ActionText))]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private bool isAdding;

    /// <summary>Loaded asynchronously from the catalog's <c>cover</c>; null until then.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCover))]
    [NotifyPropertyChangedFor(nameof(ShowInitial))]
    private Avalonia.Media.Imaging.Bitmap? cover;

    public bool HasCover => Cover is not null;

    public bool ShowInitial => Cover is null;

    /// <summary>Fetches the thumbnail for this card; the result is dropped when
    /// the load was cancelled.</summary>
    public async Task LoadCoverAsync(ICoverProvider? covers, CancellationToken cancellationToken = default)
    {
        if (covers is null || game.Cover is null)
        {
            return;
        }

        var image = await covers.LoadAsync(game.Cover, GameCardViewModel.CoverWidth, cancellationToken);
        // Checked after the await so a late image from a cancelled load never replaces the cover.
        if (!cancellationToken.IsCancellationRequested)
        {
            Cover = image;
        }
    }

    public string Slug => game.Slug;

    public string Title => game.Title;

    public string? Description => game.ShortDescription;

    /// <summary>
    /// For example, "portal" gives "P", and an empty title gives "?".
    /// </summary>
    public string Initial => Title.Length > 0 ? Title[..1].ToUpperInvariant() : "?";

    public bool CanAdd => !IsAdding;

    public string ActionText => IsAdding ? Resources.Strings.CatalogAdding : Resources.Strings.CatalogAdd;

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private Task AddAsync() => add(this);
}
