using CommunityToolkit.Mvvm.Input;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Services;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
///     One download job in the tray popup — its game, its progress as text (bar, detail, or error) and
///     its pause/resume/cancel buttons. It mirrors the manager's job rather than owning its own state:
///     on every jobs-changed beat the launcher calls <see cref="Refresh" />, and everything here reads
///     the live <see cref="DownloadJob" />. An install / update / verify / repair looks identical in
///     this list — only its phase text and detail differ. It is cheap to rebuild; the list keeps one per
///     job so a progress tick touches a few properties rather than redrawing rows.
/// </summary>
public sealed partial class DownloadItemViewModel : ViewModelBase
{
    private readonly IGameManager _games;

    /// <summary>
    /// The row keeps the manager only to forward its four commands, and reads every other value
    /// from the job it was handed.
    /// </summary>
    public DownloadItemViewModel(DownloadJob job, IGameManager games)
    {
        _games = games;
        // The job is held by reference, so each property reads its current state rather than a
        // snapshot taken here.
        Job = job;
    }

    /// <summary>The download this row reflects.</summary>
    public DownloadJob Job { get; }

    /// <summary>The game's title.</summary>
    public string Title => Job.Title;

    /// <summary>What the job does — download, update or repair.</summary>
    public string KindText => Job.Kind switch
    {
        JobKind.Install => Strings.DownloadKindInstall,
        JobKind.Update => Strings.DownloadKindUpdate,
        _ => Strings.DownloadKindVerify
    };

    /// <summary>The one-line status under the title: paused, queued, the phase with its percentage, or
    /// an outcome.</summary>
    public string StateText => Job.State switch
    {
        JobState.Queued => Strings.DownloadStateQueued,
        JobState.Paused => Strings.DownloadStatePaused,
        JobState.Completed => Strings.DownloadStateCompleted,
        JobState.Failed => Strings.DownloadStateFailed,
        JobState.Cancelled => Strings.DownloadStateCancelled,
        _ => ProgressText.For(Job)
    };

    /// <summary>Fill of the progress bar, 0–100 — complete while finishing up, so a final frame never
    /// reads as a half‑empty stall.</summary>
    public double Progress => Job.State == JobState.Completed ? 100.0 : (Job.Progress?.Fraction ?? 0.0) * 100.0;

    /// <summary>True while there is no measurable fill yet (preparing, queued, or applying), so the
    /// bar pulses instead of reading as a stall.</summary>
    public bool IsIndeterminate => Job.IsActive && ProgressText.IsIndeterminate(Job);

    /// <summary>Whether to draw the progress bar — while anything is in flight; failed and cancelled
    /// rows read as the status line and keep their buttons.</summary>
    public bool ShowProgress => Job.IsActive;

    /// <summary>The line under the bar while it's in flight: phase, percentage, speed, remaining time.
    /// Split from the status line so a failure can take that space instead of stacking under a bar that
    /// means nothing anymore.</summary>
    public string DetailText => Job.IsActive ? ProgressText.For(Job) : string.Empty;

    /// <summary>Bytes so far out of the total, for a downloading phase; empty elsewhere.</summary>
    public string BytesText =>
        Job.Progress is { BytesTotal: > 0 } progress && Job.IsActive
            ? Strings.Format(Strings.DownloadBytes, TransferFormat.Size(progress.BytesDone), TransferFormat.Size(progress.BytesTotal))
            : string.Empty;

    /// <summary>Why it failed, in player words; <c>null</c> unless it failed.</summary>
    public string? ErrorText => Job.State == JobState.Failed ? Services.ErrorText.For(Job.Error) : null;

    /// <summary>Whether there is a failure to explain.</summary>
    public bool HasError => ErrorText is not null;

    /// <summary>Whether there is a transfer to pause — one that is still moving.</summary>
    public bool CanPause => Job.State is JobState.Queued or JobState.Running && !Job.Control.IsPaused;

    /// <summary>Whether there is a paused transfer to resume.</summary>
    public bool CanResume => Job.IsActive && Job.Control.IsPaused;

    /// <summary>Whether there is anything left to cancel.</summary>
    public bool CanCancel => Job.IsActive;

    /// <summary>Whether a finished row (completed, failed, cancelled) can be cleared.</summary>
    public bool CanRemove => !Job.IsActive;

    /// <summary>
    /// These captions are fixed per language. The empty-name change that Refresh raises reaches
    /// them too, at no cost.
    /// </summary>
    public string PauseText => Strings.DownloadPause;
    public string ResumeText => Strings.DownloadResume;
    public string CancelText => Strings.DownloadCancel;
    public string RemoveText => Strings.DownloadRemove;

    /// <summary>Re-reads the job and raises every change — called after each jobs‑changed beat.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// The toolkit turns each marked method into a generated command property (PauseCommand and so
    /// on). No can-execute check is attached, so the view gates the buttons through the Can… flags.
    /// A call on a job that has moved on goes to the manager as it stands.
    /// </summary>
    [RelayCommand]
    private void Pause() => _games.Pause(Job.Id);

    [RelayCommand]
    private void Resume() => _games.Resume(Job.Id);

    [RelayCommand]
    private void Cancel() => _games.Cancel(Job.Id);

    /// <summary>
    /// Remove asks the manager to drop the job. The row itself leaves the list on the next Sync,
    /// once the manager's jobs no longer contain it.
    /// </summary>
    [RelayCommand]
    private void Remove() => _games.Remove(Job.Id);
}
