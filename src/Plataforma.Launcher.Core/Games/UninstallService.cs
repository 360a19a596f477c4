namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Borra la carpeta de un juego y lo quita del registro. Los enlaces que haya dentro se borran sin seguirlos, así que
/// nada fuera de la carpeta se toca.
/// </summary>
public sealed class UninstallService(InstallRegistry registry, Func<string, bool> isRunning)
{
    public async Task UninstallAsync(string slug, CancellationToken cancellationToken)
    {
        if (isRunning(slug))
        {
            throw new GameInstallException(GameInstallError.GameRunning, "Cierra el juego antes de desinstalarlo.");
        }

        var folder = registry.FolderFor(slug);
        // Only a folder that holds this game is deleted, never one the registry merely points at.
        if (InstalledGame.Load(folder)?.Game != slug)
        {
            throw new GameInstallException(GameInstallError.NotInstalled, "El juego no está instalado.");
        }

        InstallPaths.EnsureNotReparsePoint(folder, "La carpeta del juego");
        try
        {
            await Task.Run(() => DeleteTree(folder), cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new GameInstallException(GameInstallError.FileInUse,
                "No se pudieron borrar todos los archivos del juego. Cierra lo que los use e inténtalo de nuevo.", ex);
        }

        registry.Unregister(slug);
    }

    private static void DeleteTree(string directory)
    {
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            if (InstallPaths.IsReparsePoint(entry.FullName))
            {
                // The link itself goes, never what it points to.
                if (entry is DirectoryInfo) Directory.Delete(entry.FullName); else File.Delete(entry.FullName);
            }
            else if (entry is DirectoryInfo)
            {
                DeleteTree(entry.FullName);
            }
            else
            {
                entry.Attributes = FileAttributes.Normal;
                entry.Delete();
            }
        }

        Directory.Delete(directory);
    }
}
