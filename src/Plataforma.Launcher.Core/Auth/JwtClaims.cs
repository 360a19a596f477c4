using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Lee el <c>id_token</c> para mostrar un usuario provisional mientras llega /userinfo.
/// </summary>
/// <remarks>
/// Solo decodifica: la identidad con la que trabaja el servidor sale del
/// <c>access_token</c> ya validado, no de aquí.
/// </remarks>
public static class JwtClaims
{
    /// <summary>Reúne sub, name y email del payload.</summary>
    /// <returns>El usuario, o <see langword="null"/> si el token no trae lo mínimo.</returns>
    public static UserInfo? ReadUser(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken))
        {
            return null;
        }

        // A compact JWT is header.payload.signature, so anything other than three segments cannot
        // be read and yields no user.
        string[] segments = idToken.Split('.');
        if (segments.Length != 3)
        {
            return null;
        }

        // The payload is base64url without padding; bad characters or bad JSON land in the catch
        // below instead of failing the caller.
        try
        {
            using JsonDocument document = JsonDocument.Parse(Base64Url.DecodeFromChars(segments[1].AsSpan()));
            JsonElement root = document.RootElement;

            // Without a sub there is no identity to show, so an empty or missing sub returns null
            // even when name and email are present.
            string? sub = root.TryGetProperty("sub", out JsonElement s) ? s.GetString() : null;
            if (string.IsNullOrEmpty(sub))
            {
                return null;
            }

            string? name = root.TryGetProperty("name", out JsonElement n) ? n.GetString() : null;
            string? email = root.TryGetProperty("email", out JsonElement e) ? e.GetString() : null;

            // Display name falls back name, then email, then sub: blank name with no email shows
            // the sub itself.
            return new UserInfo(sub, string.IsNullOrWhiteSpace(name) ? email ?? sub : name, email);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // Un token mal formado no es un error del flujo: quien llama continúa sin usuario.
            return null;
        }
    }
}
