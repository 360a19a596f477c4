using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Launcher.Views;

public partial class LibraryView : UserControl
{
    private LibraryViewModel? _viewModel;

    public LibraryView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelChanged;
        _viewModel = DataContext as LibraryViewModel;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelChanged;
    }

    // Scrolls to the highlighted card when the highlight changes or the cards are rebuilt after a load;
    // posted so the card's container exists and has been laid out.
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LibraryViewModel.HighlightedSlug) or nameof(LibraryViewModel.IsLoading))
            Dispatcher.UIThread.Post(() =>
            {
                if (_viewModel?.HighlightedSlug is { } slug && _viewModel.Find(slug) is { } card)
                    GamesList.ContainerFromItem(card)?.BringIntoView();
            }, DispatcherPriority.Loaded);
    }
}
