/*
 * Builds the blob-store keys for published builds, shared chunks and in-progress uploads. Each key
 * builder validates its inputs and throws ArgumentException before concatenating anything.
 * Manifest and Signature both go through BuildPrefix, so a build's manifest and its signature
 * always sit in the same folder. Upload keys use the same file names under
 * uploads/{slug}/{uploadId}/, with their chunks nested below that prefix instead of the global
 * chunks/ one.
 */
using System.Linq;
using Plataforma.Updates.Chunking;
using Plataforma.Updates.Manifest;

namespace Plataforma.Updates;

/// <summary>Claves canónicas del blob store de builds.</summary>
public static class BuildStorageKeys
{
    public const string ChunksPrefix = "chunks/";
    public const string ManifestFileName = "manifest.json";
    public const string SignatureFileName = "manifest.json.sig";

    /// <summary>Prefijo de las subidas incrementales en curso.</summary>
    public const string UploadsPrefix = "uploads/";

    public static string Chunk(string chunkId)
    {
        if (!ChunkId.IsValid(chunkId))
        {
            throw new ArgumentException("El id del chunk no es un SHA-256 hexadecimal en minúscula.", nameof(chunkId));
        }

        // The key depends only on the chunk id, not on game or version, so every build that
        // references the same id resolves to the same "chunks/{id}.bin".
        return ChunksPrefix + chunkId + ".bin";
    }

    public static string BuildPrefix(string gameSlug, string version)
    {
        // Both checks run before interpolation, so an invalid slug or version never produces a
        // key.
        if (!ManifestRules.GameSlug().IsMatch(gameSlug) || !ManifestRules.IsValidVersion(version))
        {
            throw new ArgumentException("El slug o la versión no son válidos.");
        }

        return $"games/{gameSlug}/builds/{version}/";
    }

    public static string Manifest(string gameSlug, string version)
        => BuildPrefix(gameSlug, version) + ManifestFileName;

    public static string Signature(string gameSlug, string version)
        => BuildPrefix(gameSlug, version) + SignatureFileName;

    /// <summary>La firma asociada a una clave de manifiesto concreta.</summary>
    public static string SignatureOf(string manifestKey)
    {
        if (!manifestKey.EndsWith("/" + ManifestFileName, StringComparison.Ordinal))
        {
            throw new ArgumentException("La clave no es la de un manifiesto.", nameof(manifestKey));
        }

        // Replaces the trailing file name, e.g. "games/x/builds/1.0/manifest.json" becomes
        // "games/x/builds/1.0/manifest.json.sig"; requiring the leading "/" rejects a bare
        // "manifest.json".
        return manifestKey[..^ManifestFileName.Length] + SignatureFileName;
    }

    /// <summary>Un id de subida es 32 hexadecimales minúscula.</summary>
    public static bool IsValidUploadId(string uploadId)
        => uploadId is { Length: 32 } && uploadId.All(c => char.IsBetween(c, '0', '9') || char.IsBetween(c, 'a', 'f'));

    public static string UploadPrefix(string gameSlug, string uploadId)
    {
        if (!ManifestRules.GameSlug().IsMatch(gameSlug) || !IsValidUploadId(uploadId))
        {
            throw new ArgumentException("El slug o el id de la subida no son válidos.");
        }

        return $"{UploadsPrefix}{gameSlug}/{uploadId}/";
    }

    public static string UploadManifest(string gameSlug, string uploadId)
        => UploadPrefix(gameSlug, uploadId) + ManifestFileName;

    public static string UploadSignature(string gameSlug, string uploadId)
        => UploadPrefix(gameSlug, uploadId) + SignatureFileName;

    public static string UploadChunk(string gameSlug, string uploadId, string chunkId)
    {
        if (!ChunkId.IsValid(chunkId))
        {
            throw new ArgumentException("El id del chunk no es un SHA-256 hexadecimal en minúscula.", nameof(chunkId));
        }

        // The chunk id is checked here, and UploadPrefix then checks the slug and upload id,
        // giving "uploads/{slug}/{uploadId}/chunks/{chunkId}.bin".
        return UploadPrefix(gameSlug, uploadId) + ChunksPrefix + chunkId + ".bin";
    }
}
