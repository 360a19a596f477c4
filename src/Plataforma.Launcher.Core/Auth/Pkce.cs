using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Utilidades PKCE (RFC 7636). Métodos puros, sin estado.
/// </summary>
public static class Pkce
{
    /// <summary>Crea un code verifier aleatorio.</summary>
    /// <example>
    /// <code>
    /// string verifier = Pkce.CreateVerifier();
    /// string challenge = Pkce.CreateChallenge(verifier);
    /// </code>
    /// </example>
    public static string CreateVerifier()
    {
        // 32 bytes aleatorios -> 43 chars base64url, dentro del rango 43..128 que exige PKCE.
        return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>Deriva el challenge S256 a partir del verifier.</summary>
    public static string CreateChallenge(string verifier)
    {
        // Verifier characters are base64url, all ASCII, so ASCII encoding matches the bytes the
        // server hashes.
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>Valor de un solo uso que une la petición con su callback (evita forzar logins).</summary>
    public static string CreateState()
    {
        // 24 random bytes encode to 32 base64url characters with no padding.
        return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
    }

    /// <summary>Compara los state en tiempo constante.</summary>
    public static bool StateMatches(string? expected, string? actual)
    {
        // A missing state on either side never matches, so a callback without state is rejected.
        if (expected is null || actual is null)
        {
            return false;
        }

        // Comparación en tiempo constante: no filtrar el state por tiempo de respuesta.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(actual));
    }
}
