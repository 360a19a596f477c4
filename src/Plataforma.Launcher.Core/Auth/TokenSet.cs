namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Tokens devueltos por Identity. <see cref="ToString" /> solo muestra la caducidad.
/// </summary>
public sealed record TokenSet(
    string AccessToken,
    string RefreshToken,
    string? IdToken,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Tokens are left out so logging a TokenSet never writes secrets.
    /// </summary>
    public override string ToString() => $"TokenSet {{ ExpiresAt = {ExpiresAt:O} }}";
}
