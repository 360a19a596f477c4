/*
 * Installs or updates a game through the installer, using the configured channel and the
 * registry's parallel download setting, then records the folder in the registry.
 */
namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Instala o actualiza un juego y registra su carpeta.
/// </summary>
public sealed class InstallService(
    GameInstaller installer,
    InstallRegistry registry,
    GamesOptions options)
{
    public async Task<InstallOutcome> InstallAsync(
        string slug,
        TransferControl control,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken,
        string? folder = null)
    {
        // Without an explicit folder, the slug's folder from the registry is used.
        folder ??= registry.FolderFor(slug);
        var outcome = await installer.InstallOrUpdateAsync(slug, folder, options.Channel,
            registry.ParallelDownloads, control, progress, cancellationToken);
        // Registration runs only after the install finishes without throwing.
        registry.Register(slug, folder);
        return outcome;
    }
}
