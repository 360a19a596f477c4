namespace Plataforma.Contracts.Releases;

/// <summary>
/// The phase of a running publish job, surfaced by the status endpoint. Only meaningful
/// while <see cref="BuildJobStatus.Running"/>.
/// </summary>
public enum BuildJobPhase
{
    /// <summary>Waiting in the queue.</summary>
    Queued,

    /// <summary>Verifying the build.</summary>
    Verifying,

    /// <summary>Copying the build's files.</summary>
    Copying,

    /// <summary>Publishing files to a destination.</summary>
    Publishing,
}
