namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Motivo por el que falló una operación sobre un juego.
/// </summary>
public enum GameInstallError
{
    /// <summary>
    /// Members carry no explicit values; their numbers follow declaration order.
    /// </summary>
    ManifestRejected,
    NoTrustedKeys,
    ChunkCorrupt,
    Network,
    NotFound,
    NoAccess,
    InsufficientDiskSpace,
    InvalidPath,
    FileInUse,
    GameRunning,
    NotInstalled,
    Failed,
}
