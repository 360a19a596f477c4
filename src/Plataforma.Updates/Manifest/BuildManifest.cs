/*
 * Defines the manifest records and produces them two ways: Parse reads JSON bytes, and Create
 * chunks and hashes every file under a folder. Both end in Validate, so a manifest either one
 * returns has a valid slug, version and chunking parameters, unique checked paths and an
 * entrypoint among its files. ToJson writes the same camelCase JSON that Parse reads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Plataforma.Updates.Chunking;

namespace Plataforma.Updates.Manifest;

/// <summary>Parámetros de corte con los que se partieron los ficheros.</summary>
public sealed record ManifestChunking(int Min, int Avg, int Max);

/// <summary>Un fichero del build: ruta relativa, tamaño, SHA-256 y sus chunks en orden.</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256, IReadOnlyList<string> Chunks);

/// <summary>El manifiesto firmado de un build: qué ficheros tiene y de qué chunks se componen.</summary>
public sealed record BuildManifest(
    string Game,
    string Version,
    string Entrypoint,
    ManifestChunking Chunking,
    IReadOnlyList<ManifestFile> Files)
{
    /// <summary>
    /// Web defaults use camelCase property names, matched without regard to case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Lee un manifiesto y lo rechaza (FormatException) si incumple las reglas.</summary>
    public static BuildManifest Parse(ReadOnlySpan<byte> json)
    {
        BuildManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<BuildManifest>(json, Json);
        }
        catch (JsonException exception)
        {
            throw new FormatException("El manifiesto no es JSON válido.", exception);
        }

        return Validate(manifest ?? throw new FormatException("El manifiesto está vacío."));
    }

    /// <summary>
    /// ManifestVerifier checks signatures over exact bytes, so these bytes are the ones to sign and
    /// store. A parsed and re-serialized copy can differ from the signed input in spacing or
    /// property order.
    /// </summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Parte cada fichero de <paramref name="folder"/> y arma su manifiesto.</summary>
    public static BuildManifest Create(string game, string version, string entrypoint, ManifestChunking chunking, string folder)
    {
        FastCdcChunker chunker = new(chunking.Min, chunking.Avg, chunking.Max);
        List<ManifestFile> files = [];
        // EnumerateFiles gives no set order, so sorting ordinally makes the file list come out the
        // same on every machine.
        foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            using FileStream stream = File.OpenRead(path);
            List<string> chunks = chunker.Split(stream).Select(chunk => chunk.Id).ToList();
            // Split reads the stream to its end, and ToList forces that to happen first, so the
            // stream is rewound before hashing.
            stream.Position = 0;
            string sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
            // On Windows GetRelativePath yields backslashes, which IsValidPath rejects; for
            // example bin\game.dll becomes bin/game.dll.
            files.Add(new(Path.GetRelativePath(folder, path).Replace('\\', '/'), stream.Length, sha256, chunks));
        }

        return Validate(new(game, version, entrypoint, chunking, files));
    }

    private static BuildManifest Validate(BuildManifest manifest)
    {
        if (manifest.Game is null || !ManifestRules.GameSlug().IsMatch(manifest.Game))
        {
            throw new FormatException("El slug del manifiesto no es válido.");
        }

        if (!ManifestRules.IsValidVersion(manifest.Version))
        {
            throw new FormatException("La versión del manifiesto no es válida.");
        }

        // Only Min > 0 and Min < Avg < Max are required here. That is looser than FastCdcChunker,
        // whose constructor throws ArgumentException for Min 10 or Max above 64 MiB.
        if (manifest.Chunking is not { Min: > 0 } chunking || chunking.Avg <= chunking.Min || chunking.Max <= chunking.Avg)
        {
            throw new FormatException("Los parámetros de chunking del manifiesto no son válidos.");
        }

        // The set ignores case, so a/B and a/b count as a repeat, and the entrypoint check below
        // accepts Run.sh when the file is run.sh.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (ManifestFile file in manifest.Files ?? throw new FormatException("El manifiesto no lista ficheros."))
        {
            if (file is null || !ManifestRules.IsValidPath(file.Path) || !paths.Add(file.Path))
            {
                throw new FormatException("Una ruta del manifiesto no es válida o está repetida.");
            }

            if (file.Size < 0 || file.Sha256 is null || !ChunkId.IsValid(file.Sha256)
                || file.Chunks is null || file.Chunks.Any(id => id is null || !ChunkId.IsValid(id))
                || (file.Size == 0) != (file.Chunks.Count == 0))
            {
                throw new FormatException($"El fichero {file.Path} del manifiesto no es válido.");
            }
        }

        if (manifest.Entrypoint is null || !paths.Contains(manifest.Entrypoint))
        {
            throw new FormatException("El ejecutable del manifiesto no está entre sus ficheros.");
        }

        return manifest;
    }
}
