namespace Plataforma.Launcher.Core.Games;

/// <param name="Version">Game version written to the install sidecar.</param>
/// <param name="PreviousVersion">Installed version before the run.</param>
/// <param name="ChunksDownloaded">Chunks fetched from CDN/origin.</param>
/// <param name="ChunksFromCache">Chunks already on disk in the cache before this run.</param>
/// <param name="ChunksFromLocal">Chunks read from the previously-installed source tree.</param>
/// <param name="BytesDownloaded">Bytes actually transferred over the network.</param>
public sealed record InstallOutcome(
    string Version,
    string PreviousVersion,
    bool Changed,
    int ChunksDownloaded,
    int ChunksFromCache,
    int ChunksFromLocal,
    long BytesDownloaded);
