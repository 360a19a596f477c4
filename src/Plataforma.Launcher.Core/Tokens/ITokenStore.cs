namespace Plataforma.Launcher.Core.Tokens;

/// <summary>
/// Solo persiste el refresh token (larga vida). Access + id token viven en memoria.
/// </summary>
public interface ITokenStore
{
    /// <returns>El token, o <see langword="null"/> si no hay nada guardado o no se puede leer.</returns>
    Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Only the refresh token is written; access and id tokens never reach storage.
    /// </summary>
    Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the saved refresh token, so the next restore finds no session.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken);
}
