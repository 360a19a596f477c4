namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// One snapshot of a transfer, in the shape the screens render.
/// </summary>
/// <remarks>
/// Two counters deliberately move at different rates. <see cref="BytesDone"/> only advances when bytes are
/// <i>installed</i>, so a chunk that is downloaded but has not been verified yet never shows the transfer
/// as finished. <see cref="BytesPerSecond"/> measures the <i>network</i> so the number describes what the
/// connection is doing, not how fast the disk happens to install it.
/// </remarks>
public sealed record TransferProgress(
    TransferPhase Phase,
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond,
    TimeSpan? Eta,
    int ChunksDone,
    int ChunksTotal)
{
    /// <summary>Completed fraction for a progress bar; without a total it is 1 once done and 0 before.</summary>
    public double Fraction => BytesTotal > 0 ? Math.Clamp((double)BytesDone / BytesTotal, 0, 1) : Phase == TransferPhase.Done ? 1 : 0;

    public static TransferProgress Start(TransferPhase phase) => new(phase, 0, 0, 0, null, 0, 0);
}

/// <summary>
/// Pause switch shared by every worker of one transfer. Workers ask before picking up their next unit of
/// work; one already running finishes, so pausing never leaves a half written file behind.
/// </summary>
public sealed class TransferControl
{
    private readonly Lock _lock = new();
    private TaskCompletionSource? _gate;

    public bool IsPaused
    {
        // A non-null gate is the paused state; Resume clears it and releases every waiter at once.
        get { lock (_lock) { return _gate != null; } }
    }

    /// <summary>Raised when the transfer is paused or resumed.</summary>
    public event Action? PausedChanged;

    public void Pause()
    {
        lock (_lock)
        {
            if (_gate != null)
            {
                return; // already
            }
            // Continuations run asynchronously so that SetResult in Resume does not run worker
            // code on the resuming thread.
            _gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        PausedChanged?.Invoke();
    }

    public void Resume()
    {
        TaskCompletionSource? gate;
        lock (_lock)
        {
            gate = _gate;
            _gate = null;
        }
        // PausedChanged fires only on a real change, and outside the lock so handlers cannot
        // deadlock against it.
        if (gate != null)
        {
            gate.SetResult();
            PausedChanged?.Invoke();
        }
    }

    /// <summary>Returns at once when nothing is paused; otherwise waits until resumed (or cancelled).</summary>
    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource? gate;
        lock (_lock)
        {
            gate = _gate;
        }
        // The cancellation token stops only this wait; the gate stays closed for the other
        // workers.
        return gate?.Task.WaitAsync(cancellationToken) ?? Task.CompletedTask;
    }
}

/// <summary>
/// Turns the engine's raw counters into a <see cref="TransferProgress"/> snapshot. The speed is measured
/// over a sliding window rather than since the start, so it answers "what is it doing now" instead of
/// averaging a fast handshake with a slow tail.
/// </summary>
internal sealed class ProgressTracker
{
    /// <summary>Span over which the speed is measured.</summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;
    private readonly IProgress<TransferProgress>? _sink;
    private readonly Lock _lock = new();
    private readonly Queue<(long Time, long Bytes)> _samples = new();
    private readonly long _start;
    private long _totalBytes;
    private long _bytesDone;
    private long _networkBytes;
    private int _chunksDone;
    private readonly int _totalChunks;

    public ProgressTracker(TimeProvider time, IProgress<TransferProgress>? sink, long totalBytes, int totalChunks)
    {
        _time = time;
        _sink = sink;
        _totalChunks = totalChunks;
        _start = time.GetTimestamp();
        _totalBytes = totalBytes;
    }

    /// <summary>Accounts work and reports the new counters.</summary>
    public void Report(TransferPhase phase, long doneBytes = 0, long networkBytes = 0, int doneChunks = 0)
    {
        // With no sink the counters are not advanced at all, so Complete and the speed window
        // carry no meaning then.
        if (_sink == null)
        {
            return;
        }

        TransferProgress progress;
        lock (_lock)
        {
            _bytesDone += doneBytes;
            _networkBytes += networkBytes;
            _chunksDone += doneChunks;
            // The total grows to match the bytes done when the estimate was low, so Fraction never
            // exceeds 1.
            _totalBytes = Math.Max(_totalBytes, _bytesDone);

            var now = _time.GetTimestamp();
            _samples.Enqueue((now, _networkBytes));
            // At least one sample is always kept, so Peek below always has a window start.
            while (_samples.Count > 1 && _time.GetElapsedTime(_samples.Peek().Time, now) > Window)
            {
                _samples.Dequeue();
            }
            var (windowStart, windowBytes) = _samples.Peek();
            var windowSeconds = _time.GetElapsedTime(windowStart, now).TotalSeconds;
            // Windows shorter than 50 ms report 0 so the first tiny interval cannot produce a huge
            // speed.
            var speed = windowSeconds > 0.05 ? (_networkBytes - windowBytes) / windowSeconds : 0;
            var elapsed = _time.GetElapsedTime(_start, now).TotalSeconds;
            // ETA only while downloading, once some bytes are done and some remain
            TimeSpan? eta = null;
            if (phase == TransferPhase.Downloading && _bytesDone > 0 && elapsed > 0.05 && _totalBytes > _bytesDone)
            {
                // The ETA uses the average installed rate since start: for example 100 MB done in
                // 20 s with 400 MB left gives 80 s.
                eta = TimeSpan.FromSeconds((_totalBytes - _bytesDone) / (_bytesDone / elapsed));
            }

            progress = new TransferProgress(phase, _bytesDone, _totalBytes, speed, eta, _chunksDone, _totalChunks);
        }
        _sink.Report(progress);
    }

    /// <summary>The phase is over: show 100% regardless of rounding.</summary>
    public void Complete(TransferPhase phase)
    {
        long remaining;
        lock (_lock)
        {
            remaining = Math.Max(0, _totalBytes - _bytesDone);
        }
        // The remaining difference is added as done bytes, so BytesDone equals BytesTotal after
        // this call.
        Report(phase, doneBytes: remaining);
    }
}

/// <summary>Human readable numbers for a progress display.</summary>
public static class TransferFormat
{
    public static string Size(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
        }
        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.0} MB";
        }
        // Kilobytes are shown whole, while MB and GB keep one decimal; for example 1536 gives "2
        // KB" and 1572864 gives "1.5 MB".
        return bytes >= 1024 ? $"{bytes / 1024.0:0} KB" : $"{bytes} B";
    }

    public static string Eta(TimeSpan time)
    {
        if (time.TotalMinutes < 1)
        {
            // Under a minute the value is rounded up with a floor of 1, so a nearly finished
            // transfer shows "1 s" rather than "0 s".
            return $"{Math.Max(1, (int)Math.Ceiling(time.TotalSeconds))} s";
        }
        return time.TotalHours < 1 ? $"{(int)time.TotalMinutes} min {time.Seconds} s" : $"{(int)time.TotalHours} h {time.Minutes} min";
    }
}
