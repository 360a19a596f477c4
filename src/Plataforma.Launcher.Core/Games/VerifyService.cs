using System.Security.Cryptography;
using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Games;

/// <summary>Lo que encontró una verificación y, si se reparó, lo que hizo la reparación.</summary>
/// <param name="Damaged">Archivos que faltaban o no coincidían con el manifiesto instalado.</param>
public sealed record VerifyResult(int Damaged, InstallOutcome? Repair);

/// <summary>
/// Vuelve a calcular el SHA-256 de cada archivo instalado contra el manifiesto instalado y, si se pide, repara lo dañado.
/// </summary>
public sealed class VerifyService(GameInstaller installer, InstallRegistry registry)
{
    public async Task<VerifyResult> VerifyAsync(
        string slug,
        bool repair,
        TransferControl control,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var folder = registry.FolderFor(slug);
        GameInstaller.RecoverPending(folder);
        if (InstalledGame.Load(folder) is not { } installed || installed.Game != slug)
        {
            throw new GameInstallException(GameInstallError.NotInstalled, "El juego no está instalado.");
        }

        var tracker = new ProgressTracker(TimeProvider.System, progress, installed.Manifest.Files.Sum(file => file.Size), 0);
        List<ManifestFile> damaged = [];
        foreach (var file in installed.Manifest.Files)
        {
            await control.WaitIfPausedAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!await MatchesAsync(InstallPaths.Resolve(folder, file.Path), file, cancellationToken))
            {
                damaged.Add(file);
            }

            tracker.Report(TransferPhase.Verifying, doneBytes: file.Size);
        }

        var outcome = repair && damaged.Count > 0
            ? await installer.RepairAsync(folder, installed, damaged, registry.ParallelDownloads, control, progress, cancellationToken)
            : null;
        return new VerifyResult(damaged.Count, outcome);
    }

    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            {
                return false;
            }

            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken)) == file.Sha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // ilegible: se cuenta como dañado
        }
    }
}
