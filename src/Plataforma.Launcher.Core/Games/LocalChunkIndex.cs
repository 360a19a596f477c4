using Plataforma.Updates.Chunking;
using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Games;

/// <summary>Un fragmento ya presente en el equipo: dónde empieza y cuánto mide dentro de su archivo.</summary>
internal readonly record struct LocalChunk(string Path, long Offset, int Length);

/// <summary>
/// Localiza, en la instalación que ya existe, fragmentos que el manifiesto pide. Sólo firma: la
/// comprobación de que realmente corresponden se hace al final de la descarga, fichero a fichero.
/// </summary>
internal static class LocalChunkIndex
{
  /// <summary>
  /// Recorre los ficheros locales que contienen alguno de los fragmentos pedidos y los parte en
  /// fragmentos para reconocer los que ya están en el equipo.
  /// </summary>
  public static Dictionary<string, LocalChunk> Build(
    string folder,
    BuildManifest installed,
    HashSet<string> wanted,
    ManifestChunking chunking,
    CancellationToken cancellationToken)
  {
    // Ordinal keys: chunk ids are compared byte for byte, never by culture.
    Dictionary<string, LocalChunk> found = new(StringComparer.Ordinal);
    FastCdcChunker chunker;
    try
    {
      chunker = new(chunking.Min, chunking.Avg, chunking.Max);
    }
    catch (ArgumentException exception)
    {
      // Unos parámetros de "chunking" inválidos se tratan como la actualización inválida que es.
      throw new GameInstallException(
        GameInstallError.ManifestRejected,
        "La actualización no es válida y fue bloqueada. Los parámetros de chunking del manifiesto no son válidos.",
        exception);
    }

    // Only files of the recorded installation are scanned, and a chunk found in several files
    // keeps the first place seen.
    foreach (ManifestFile file in installed.Files)
    {
      // Once every wanted chunk has a local source there is nothing left to gain from reading more
      // files.
      if (found.Count == wanted.Count)
      {
        break;
      }

      // Files that share no chunk with the request are skipped without opening them, so an update
      // touching few files reads little.
      if (!file.Chunks.Any(wanted.Contains))
      {
        continue;
      }

      cancellationToken.ThrowIfCancellationRequested();
      // Links are not checked here because the file is only read; whatever it yields is hashed
      // again after download.
      string path = InstallPaths.Resolve(folder, file.Path);
      try
      {
        // A size that differs from the manifest means the file changed since install, so its
        // chunks would mostly not match and it is not split.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
        {
          continue;// ya no es esta instalación: se descarga entero
        }

        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 81920);

        // The chunker must use the manifest's own min, average and max sizes, or its boundaries
        // and ids would never line up with the wanted ones.
        foreach (ChunkInfo part in chunker.Split(stream))
        {
          if (wanted.Contains(part.Id))
          {
            // TryAdd keeps the first location; later duplicates of the same id are ignored.
            found.TryAdd(part.Id, new(path, part.Offset, part.Length));
          }
        }
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        // Un fichero ilegible no aporta fragmentos: no por ello se da la actualización por inviable.
      }
    }

    return found;
  }
}
