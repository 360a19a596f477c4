/*
 * Holds public keys by id and checks signatures written as id:base64 over a manifest's exact
 * bytes; Sign writes the same form, and Dispose releases the keys. Verify reports a bad format
 * before an unknown key, and both before any cryptographic check.
 */
using System.Security.Cryptography;

namespace Plataforma.Updates.Manifest;

public enum ManifestVerificationResult
{
    Valid,
    UnknownKey,
    BadSignature,
    Malformed,
}

/// <summary>
/// Comprueba la firma ECDSA P-256 (SHA-256) de los bytes exactos de un manifiesto. La firma se
/// escribe como <c>&lt;id de llave&gt;:&lt;base64&gt;</c>.
/// </summary>
public sealed class ManifestVerifier : IDisposable
{
    private readonly Dictionary<string, ECDsa> _keys = new(StringComparer.Ordinal);

    /// <param name="keys">Id de llave -> SubjectPublicKeyInfo en base64.</param>
    public ManifestVerifier(IEnumerable<KeyValuePair<string, string>> keys)
    {
        foreach ((string id, string value) in keys)
        {
            ECDsa key = ECDsa.Create();
            try
            {
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(value), out _);
                // Verify splits at the first colon, so an id containing ':' could never be found.
                // The KeySize check keeps only 256-bit curves.
                if (string.IsNullOrEmpty(id) || id.Contains(':') || key.KeySize != 256)
                {
                    throw new FormatException($"La llave {id} no es ECDSA P-256.");
                }
            }
            catch (Exception exception) when (exception is CryptographicException or FormatException)
            {
                // The constructor throws, so no caller gets this object to dispose. The failing
                // key and every key already imported are released here.
                key.Dispose();
                Dispose();
                throw exception as FormatException ?? new FormatException($"La llave {id} no se puede leer.", exception);
            }

            // A repeated id keeps the last key.
            _keys[id] = key;
        }
    }

    public int KeyCount => _keys.Count;

    public ManifestVerificationResult Verify(ReadOnlySpan<byte> manifestJson, string signature)
    {
        int colon = signature.IndexOf(':');
        // A result of -1 means there is no colon; 0 means the id is empty.
        if (colon <= 0)
        {
            return ManifestVerificationResult.Malformed;
        }

        // Base64 decodes to fewer bytes than it has characters, so this buffer is always large
        // enough.
        byte[] bytes = new byte[signature.Length];
        if (!Convert.TryFromBase64String(signature[(colon + 1)..].Trim(), bytes, out int length))
        {
            return ManifestVerificationResult.Malformed;
        }

        if (!_keys.TryGetValue(signature[..colon], out ECDsa? key))
        {
            return ManifestVerificationResult.UnknownKey;
        }

        // SignData and VerifyData default to the fixed-length r||s form, 64 bytes for P-256, so a
        // DER-encoded signature gives BadSignature.
        return key.VerifyData(manifestJson, bytes.AsSpan(0, length), HashAlgorithmName.SHA256)
            ? ManifestVerificationResult.Valid
            : ManifestVerificationResult.BadSignature;
    }

    /// <summary>Firma los bytes de un manifiesto con la llave privada de <paramref name="keyId"/>.</summary>
    public static string Sign(ReadOnlySpan<byte> manifestJson, string keyId, ECDsa privateKey) =>
        keyId + ":" + Convert.ToBase64String(privateKey.SignData(manifestJson, HashAlgorithmName.SHA256));

    public void Dispose()
    {
        foreach (ECDsa key in _keys.Values)
        {
            key.Dispose();
        }

        // Clearing makes a second Dispose release nothing and sets KeyCount to 0.
        _keys.Clear();
    }
}
