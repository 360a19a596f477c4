/*
 * Sorts the target manifest's files against the installed manifest (none means a fresh install) by
 * path, size and SHA-256 into files to write and files left alone. It also lists installed paths
 * the target drops and gathers the distinct chunk ids the written files need.
 */
namespace Plataforma.Updates.Manifest;

/// <summary>Qué cambia entre la versión instalada (o ninguna) y la nueva.</summary>
public static class BuildDiff
{
    public static BuildDiffResult Compute(BuildManifest? installed, BuildManifest target)
    {
        Dictionary<string, ManifestFile> current = installed?.Files.ToDictionary(file => file.Path, StringComparer.Ordinal)
            ?? new(StringComparer.Ordinal);
        List<ManifestFile> write = [];
        List<ManifestFile> unchanged = [];
        foreach (ManifestFile file in target.Files)
        {
            bool same = current.TryGetValue(file.Path, out ManifestFile? old)
                && old.Size == file.Size
                && string.Equals(old.Sha256, file.Sha256, StringComparison.Ordinal);
            (same ? unchanged : write).Add(file);
        }

        HashSet<string> kept = target.Files.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        List<string> delete = current.Keys.Where(path => !kept.Contains(path)).ToList();
        // Only chunks of files being written are listed. A chunk used by several of them appears
        // once, in first-seen order.
        List<string> chunks = write.SelectMany(file => file.Chunks).Distinct(StringComparer.Ordinal).ToList();
        return new(chunks, write, delete, unchanged);
    }
}
