namespace Plataforma.Contracts.Releases;

/// <summary>
/// Lifecycle state of one publish job, reported by the release endpoints. A job transitions
/// <see cref="Queued"/> → <see cref="Running"/> → one of <see cref="Succeeded"/> /
/// <see cref="Failed"/>.
/// </summary>
public enum BuildJobStatus
{
    /// <summary>Accepted and waiting in the queue.</summary>
    Queued,

    /// <summary>A worker is copying/publishing this game's build right now.</summary>
    Running,

    /// <summary>Every declared destination completed.</summary>
    Succeeded,

    /// <summary>The job did not complete.</summary>
    Failed,
}
