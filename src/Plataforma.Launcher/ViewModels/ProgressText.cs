using System;
using System.Collections.Generic;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
///     Player‑facing words for a job's state — one line a row draws under its title while it works, so
///     every place that shows progress says the same thing in the same voice, defined once.
///
///     It asks for the running phase rather than only that something is happening, so the verb changes
///     with what the manager is doing — and so does the fill, because only some phases have bytes to
///     count.
/// </summary>
internal static class ProgressText
{
    /// <summary>
    ///     The live progress line for an active job.
    ///
    ///     <para>A queued job reads as <c>Queued</c>. A paused job reads as <c>Paused</c>; otherwise the
    ///     line names the current phase, and a job with no progress yet reads as preparing.</para>
    ///
    ///     <para>While downloading or verifying with a known total, the percentage follows. A running
    ///     download adds its speed, and a running job adds the remaining time when it is known.</para>
    /// </summary>
    public static string For(DownloadJob job)
    {
        // Queued wins over everything, even when stale progress is still attached to the job.
        if (job.State == JobState.Queued)
            return Strings.GameQueued;

        TransferProgress? progress = job.Progress;
        var segments = new List<string>();
        // No progress at all reads as Preparing, so a job that has just started says it is
        // preparing.
        TransferPhase phase = progress?.Phase ?? TransferPhase.Preparing;

        // Paused replaces the phase verb but keeps the percentage below. For example, a job paused
        // at half reads "Paused · 50%".
        segments.Add(job.State == JobState.Paused
            ? Strings.GamePaused
            : phase switch
            {
                TransferPhase.Preparing => Strings.PhasePreparing,
                TransferPhase.Downloading => Strings.PhaseDownloading,
                TransferPhase.Building => Strings.PhaseBuilding,
                TransferPhase.Applying => Strings.PhaseApplying,
                TransferPhase.Verifying => Strings.PhaseVerifying,
                _ => Strings.PhaseApplying
            });

        // Only downloading and verifying count bytes against a total. Building and applying show
        // the verb alone, as does any phase whose total is zero or unknown.
        bool haveMeasurableProgress = progress is { BytesTotal: > 0 } && phase is TransferPhase.Downloading or TransferPhase.Verifying;
        if (haveMeasurableProgress)
        {
            // This rounds to the nearest whole percent, so a fraction of 0.996 shows 100% before
            // the job completes.
            segments.Add(Strings.Format(Strings.DownloadPercent, (int)Math.Round(progress!.Fraction * 100.0)));

            // Speed appears only while running and downloading with a positive rate. A paused or
            // verifying job shows no speed.
            if (job.State == JobState.Running && phase == TransferPhase.Downloading && progress.BytesPerSecond > 0)
                segments.Add(Strings.Format(Strings.DownloadSpeed, TransferFormat.Size((long)progress.BytesPerSecond)));

            // A missing Eta just leaves out the segment, so the line shortens rather than showing
            // a placeholder.
            if (job.State == JobState.Running && progress.Eta is { } remaining)
                segments.Add(Strings.Format(Strings.DownloadEta, TransferFormat.Eta(remaining)));
        }

        // With a single segment no separator appears, for example "Downloading" alone.
        return string.Join(" · ", segments);
    }

    /// <summary>
    ///     Whether a row should draw no fill yet — queued, no known total, or a phase with no measurable
    ///     bytes (preparing or applying) — so the bar pulses instead of counting what it cannot see.
    /// </summary>
    public static bool IsIndeterminate(DownloadJob job)
    {
        // A queued job, a missing progress report, or a zero total all pulse, because none gives a
        // denominator for the fill.
        bool noMeasurableTotal = job.State == JobState.Queued || job.Progress is not { BytesTotal: > 0 };
        if (noMeasurableTotal)
            return true;

        // Progress is non-null here because the check above returned for a null value. Building
        // counts as determinate here even though the text shows no percentage for it.
        return job.Progress.Phase is TransferPhase.Preparing or TransferPhase.Applying;
    }
}
