using System.IO;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Static helpers for where game files land on disk and what becomes of a bad path.
/// Separated from registries and manifests so this is the only file to read
/// when the question is "can this string wander outside the game folder".
/// </summary>
public static class InstallPaths
{
    /// <summary>
    /// Windows paths compare case-insensitively, so "C:\Games" and "c:\games" must count as the
    /// same folder; elsewhere case is significant.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Where games land when the user has not chosen: <c>%LocalAppData%\Plataforma\Games</c>.</summary>
    public static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Plataforma", "Games");

    /// <summary>
    /// Resolves <paramref name="relativePath"/> inside <paramref name="root"/>, refusing anything that
    /// would land outside it: absolute paths, drive-relative (<c>C:x</c>), ADS (<c>a:b</c>) and <c>..</c>
    /// escapes.
    /// </summary>
    public static string Resolve(string root, string relativePath, bool allowReserved = false)
    {
        // The colon test also catches "C:x" and "file:stream", which IsPathRooted does not treat
        // as rooted.
        if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath) ||
            relativePath.Contains(':', StringComparison.Ordinal))
        {
            throw Invalid(relativePath);
        }

        // The trailing separator makes the prefix test match whole components only, so root
        // "C:\Games" does not accept "C:\GamesEvil\x".
        var fullRoot = EndWithSeparator(Path.GetFullPath(root));
        // GetFullPath collapses ".." and "." segments, so "a/../../x" is judged by where it really
        // lands rather than by its spelling.
        var full = Path.GetFullPath(Path.Combine(fullRoot, relativePath));

        // Equal length means the path resolved to the root itself (for example "." or "a/.."),
        // which names no file inside it.
        if (!full.StartsWith(fullRoot, PathComparison) || full.Length == fullRoot.Length)
        {
            throw Invalid(relativePath);
        }

        if (!allowReserved)
        {
            // A manifest may not write into .plataforma (the managed area) nor into .staging.
            var rel = full[fullRoot.Length..];
            // Only the first component decides, so "sub/.plataforma" is allowed while
            // ".plataforma/x" and ".staging" are refused.
            var first = rel.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])[0];
            if (string.Equals(first, ".plataforma", PathComparison) ||
                string.Equals(first, ".staging", PathComparison))
            {
                throw Invalid(relativePath);
            }
        }

        return full;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or sits inside it.</summary>
    public static bool IsInside(string root, string path)
    {
        // Both sides end in a separator, so a path equal to the root counts as inside, and a
        // sibling that merely shares a prefix does not.
        var fullRoot = EndWithSeparator(Path.GetFullPath(root));
        var full = EndWithSeparator(Path.GetFullPath(path));
        return full.StartsWith(fullRoot, PathComparison);
    }

    /// <summary>
    /// Why <paramref name="folder"/> is not an acceptable install location, or <c>null</c> when it is.
    /// Pure validation (no writes): it must stay cheap and never throw.
    /// The rules stop games from landing somewhere they can sabotage Windows, a browser or other programs.
    /// </summary>
    public static string? ValidateFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return "La carpeta no puede estar vacía.";
        }

        string full;
        try
        {
            // A relative or drive-relative folder would resolve against the current directory,
            // which changes between runs.
            if (!Path.IsPathFullyQualified(folder))
            {
                return "La carpeta debe ser una ruta completa.";
            }
            // A malformed string makes GetFullPath throw; the catch turns that into a message so
            // this method never throws for those cases.
            full = Path.GetFullPath(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "La ruta de la carpeta no es válida.";
        }

        // UNC (including '\\?\UNC\') and device paths: we work from a local drive and the OS path tricks
        // are too easy to get wrong for one policy line.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return "No se admiten rutas de red ni de dispositivo.";
        }

        // Only an existing file is refused; a folder that does not exist yet is acceptable and is
        // created later.
        if (File.Exists(full))
        {
            return "Esa ruta es un archivo, no una carpeta.";
        }

        // Bare drive root, any drive.
        var pathRoot = Path.GetPathRoot(full);
        // Trimming both sides lets "C:\" and "C:" compare equal to the root returned by
        // GetPathRoot.
        if (string.Equals(
            full.TrimEnd(Path.DirectorySeparatorChar),
            pathRoot?.TrimEnd(Path.DirectorySeparatorChar), PathComparison))
        {
            return "No se puede instalar en la raíz de una unidad.";
        }

        // Windows and Program Files: either direction, so neither the folder itself nor anything standing
        // on top of it can be written to.
        foreach (var blocked in SystemFolders())
        {
            // The first test refuses a choice inside a system folder; the second refuses a parent
            // such as "C:\" that holds one.
            if (IsInside(blocked, full) || IsInside(full, blocked))
            {
                return "No se puede instalar en una carpeta del sistema ni en una que la contenga.";
            }
        }

        // The launcher's own data and the user's personal folders, only through GetFolderPath (KnownFolder,
        // so a redirected Documents is covered), never through the literal %USERPROFILE%\... spelling.
        foreach (var blocked in PersonalFolders())
        {
            // Only where the blocked folder is *inside* the choice: a choice inside the folder is
            // not a problem (the user profile is an acceptable place to hold a new folder).
            if (IsInside(full, blocked))
            {
                return "Elige una subcarpeta propia: esa carpeta " +
                    "contiene datos personales o del launcher.";
            }
        }

        return null;
    }

    private static IEnumerable<string> SystemFolders() =>
        Folders(Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData);

    private static IEnumerable<string> PersonalFolders()
    {
        // UserProfile, AppData\Local and Roaming, Desktop and Documents.
        foreach (var path in Folders(Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments))
        {
            yield return path;
        }
        // The launcher's own data folder.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plataforma");
    }

    /// <summary>Every `GetFolderPath` answer that is not empty.</summary>
    private static IEnumerable<string> Folders(params Environment.SpecialFolder[] folders)
    {
        foreach (var folder in folders)
        {
            var path = Environment.GetFolderPath(folder);
            // GetFolderPath answers empty for folders that do not exist on this system; an empty
            // root would resolve to the current directory and block or allow the wrong things.
            if (!string.IsNullOrEmpty(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// True when the entry anchored at <paramref name="path"/> is a reparse point: a directory junction,
    /// a symbolic link (file or directory) or any other mount-point-style entry.
    /// A missing entry is not one (there is nothing to redirect).
    /// </summary>
    public static bool IsReparsePoint(string path)
    {
        try
        {
            // ReparsePoint marks junctions and symlinks alike; FileSystemInfo.LinkTarget cannot be used
            // here because it throws for a *dangling* link, which is exactly the attack worth catching.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing entry counts as "not a link"; access errors still propagate to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Fails with <see cref="GameInstallError.InvalidPath"/> when <paramref name="path"/> is a reparse
    /// point. <paramref name="label"/> names it for the message shown to the player.
    /// </summary>
    public static void EnsureNotReparsePoint(string path, string label)
    {
        if (IsReparsePoint(path))
        {
            throw new GameInstallException(GameInstallError.InvalidPath,
                $"{label} es un enlace (junction o enlace simbólico) y por seguridad no se instala ni " +
                "se actualiza a través de enlaces. Quítalo e inténtalo de nuevo.");
        }
    }

    /// <summary>
    /// Fails when <paramref name="root"/> itself or any existing component of <paramref name="path"/>
    /// below it is a reparse point. The final component is only checked when
    /// <paramref name="includeLeaf"/> is true.
    /// </summary>
    public static void EnsureNoReparsePoints(string root, string path, bool includeLeaf = false)
    {
        // Trimming lets the root be checked as the entry itself, and makes the +1 below skip
        // exactly one separator.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        EnsureNotReparsePoint(fullRoot, "La carpeta del juego");
        var full = Path.GetFullPath(path);
        // Equal length means the path is the root, which was already checked just above.
        if (!IsInside(fullRoot, full) || full.Length <= fullRoot.Length)
        {
            return; // not under root: the relative-path containment check rejects it separately
        }

        var rel = full[(fullRoot.Length + 1)..];
        var parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var current = fullRoot;
        for (var i = 0; i < parts.Length; i++)
        {
            var isLeaf = i == parts.Length - 1;
            if (isLeaf && !includeLeaf)
            {
                break;
            }
            current = Path.Combine(current, parts[i]);
            // A component that does not exist yet cannot be a reparse point, nor can anything below it.
            if (!Directory.Exists(current) && !File.Exists(current))
            {
                // Stopping here is safe because a missing component can hold nothing, so nothing
                // further down can exist.
                break;
            }
            // Each existing component is checked in turn from the root down, so a junction at any
            // level is refused.
            EnsureNotReparsePoint(current, $"La carpeta '{string.Join('/', parts[..(i + 1)])}'");
        }
    }

    /// <summary>
    /// Resolves and validates a game's entry point as a full executable path: inside the folder and with
    /// no reparse point on the way to it.
    /// </summary>
    public static string ResolveExecutable(string folder, string entrypoint)
    {
        var executable = Resolve(folder, entrypoint);
        // Intermediates only: the executable itself is not checked here.
        EnsureNoReparsePoints(folder, executable);
        return executable;
    }

    internal static string EndWithSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>
    /// The echoed path is cut to 80 characters so a very long manifest entry cannot swell the
    /// message.
    /// </summary>
    private static GameInstallException Invalid(string relativePath) => new(GameInstallError.InvalidPath,
        $"La ruta '{(relativePath.Length > 80 ? relativePath[..80] + "..." : relativePath)}' no está dentro de la carpeta del juego.");
}
