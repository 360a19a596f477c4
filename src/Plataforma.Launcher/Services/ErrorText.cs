using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.Services;

/// <summary>Las palabras del jugador para cada motivo de fallo de un juego.</summary>
public static class ErrorText
{
    /// <summary>El texto de <paramref name="error"/>; sin motivo conocido, el fallo genérico.</summary>
    public static string For(GameInstallError? error) => error switch
    {
        GameInstallError.ManifestRejected => Strings.ErrorManifestRejected,
        GameInstallError.NoTrustedKeys => Strings.ErrorNoTrustedKeys,
        GameInstallError.ChunkCorrupt => Strings.ErrorChunkCorrupt,
        GameInstallError.Network => Strings.ErrorNetwork,
        GameInstallError.NotFound => Strings.ErrorNotFound,
        GameInstallError.NoAccess => Strings.ErrorNoAccess,
        GameInstallError.InsufficientDiskSpace => Strings.ErrorDisk,
        GameInstallError.InvalidPath => Strings.ErrorInvalidPath,
        GameInstallError.FileInUse => Strings.ErrorFileInUse,
        GameInstallError.GameRunning => Strings.ErrorGameRunning,
        GameInstallError.NotInstalled => Strings.ErrorNotInstalled,
        _ => Strings.ErrorFailed,
    };
}
