namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Autenticación OIDC (authorization code + PKCE) contra Plataforma.Identity: abre el
/// navegador del sistema, guarda los tokens (DPAPI) y mantiene la sesión fresca.
/// </summary>
public interface IAuthService
{
    /// <summary>Usuario de la sesión abierta o <see langword="null" /> si no hay sesión.</summary>
    UserInfo? CurrentUser { get; }

    /// <summary>Se lanza si la sesión termina en mitad del uso (login en otro dispositivo).</summary>
    event Action? SessionEnded;

    /// <summary>Inicio de sesión completo: navegador + callback + intercambio de tokens.</summary>
    Task<UserInfo> SignInAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Restaura la sesión guardada (refresh con backoff). Devuelve <see langword="null" /> (y borra
    /// el token) si no hay ninguna o Identity la rechaza; un fallo de red que no cede se propaga y el
    /// token se conserva.
    /// </summary>
    Task<UserInfo?> TryRestoreSessionAsync(CancellationToken cancellationToken);

    /// <summary>Cierra sesión local y, si es posible, en Identity (best effort).</summary>
    Task SignOutAsync(CancellationToken cancellationToken);
}
