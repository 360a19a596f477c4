using System.Collections.ObjectModel;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
///     The download manager's popup — every job the manager is running, queued, or has finished, with
///     its live progress and pause/resume/cancel controls. It is a view over <see cref="IGameManager" />:
///     whenever the manager reports a change to its jobs it brings the rows back in step, marshalled to
///     the UI thread, and refreshes each row in place. Pause, resume and cancel go straight back to the
///     manager, which already knows where each download is — so a download started elsewhere shows up
///     here as well.
/// </summary>
public sealed class DownloadsViewModel : ViewModelBase, IDisposable
{
    private readonly IGameManager _games;
    /// <summary>
    /// This hands work to the UI thread. The manager may raise JobsChanged from a background
    /// thread, and Items is bound to the view.
    /// </summary>
    private readonly Action<Action> _post;

    /// <summary>Creates the view over the manager, subscribed for the lifetime of the view.</summary>
    public DownloadsViewModel(IGameManager games, Action<Action> post)
    {
        _games = games;
        _post = post;
        // Subscribing before the first Sync means a change raised during construction is still
        // posted and applied, not lost.
        _games.JobsChanged += OnJobsChanged;
        Sync();
    }

    /// <summary>Every job the manager knows, one row each.</summary>
    public ObservableCollection<DownloadItemViewModel> Items { get; } = new();

    /// <summary>The title of the popup.</summary>
    public string Title => Strings.DownloadsTitle;

    /// <summary>The empty state — there is nothing happening and nothing recorded.</summary>
    public string EmptyText => Strings.DownloadsEmpty;

    /// <summary>Whether the empty state is showing.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>How many jobs are still active.</summary>
    public int ActiveCount => Items.Count(item => item.Job.IsActive);

    /// <summary>Raised after the rows have been brought back in step with the manager.</summary>
    public event Action? Changed;

    /// <summary>Drops the subscription to the manager.</summary>
    public void Dispose() => _games.JobsChanged -= OnJobsChanged;

    /// <summary>
    /// Every beat posts a full Sync. Several beats in a row each run one, and each Sync reads the
    /// manager's latest list, so the last one wins.
    /// </summary>
    private void OnJobsChanged() => _post(Sync);

    /// <summary>Brings the rows back in step with the manager's jobs, then refreshes every row.</summary>
    public void Sync()
    {
        // This is read once, so both passes compare against the same list even if the manager
        // changes it meanwhile.
        IReadOnlyList<DownloadJob> jobs = _games.Jobs;

        // Walking backwards lets RemoveAt shrink the list without skipping the row that slides
        // into the freed index.
        for (int index = Items.Count - 1; index >= 0; index--)
        {
            // Rows are matched by Id, not by reference. A job replaced under the same Id keeps its
            // old row and the old job object.
            if (jobs.All(job => job.Id != Items[index].Job.Id))
                Items.RemoveAt(index);
        }

        foreach (DownloadJob job in jobs)
        {
            // New rows append in the manager's order. Existing rows keep their place, so a reorder
            // in the manager does not move them.
            if (Items.All(item => item.Job.Id != job.Id))
                Items.Add(new DownloadItemViewModel(job, _games));
        }

        // Every row re-raises all its properties, including those whose job did not change. This
        // costs a few bindings per row per beat.
        foreach (DownloadItemViewModel item in Items)
            item.Refresh();

        // Both values are computed from Items, so they are raised by hand after the collection
        // settles.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ActiveCount));
        Changed?.Invoke();
    }
}
