namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Inicio de sesión interactivo, restauración desde el refresh token y cierre de sesión.
/// </summary>
public interface IAuthService
{
    /// <summary>Usuario actual, o <see langword="null"/> si no hay sesión.</summary>
    UserInfo? CurrentUser { get; }

    /// <summary>Se levanta cuando el cierre de sesión ya terminó, también el de una sesión caducada.</summary>
    event Action? SessionEnded;

    /// <summary>
    /// Corre el flujo completo: loopback + PKCE + intercambio + /userinfo.
    /// Devuelve el usuario ya enlazado.
    /// </summary>
    Task<UserInfo> SignInAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Restaura la sesión guardada sin abrir el navegador.
    /// Devuelve <see langword="null"/> si no hay sesión utilizable (no lanza por eso).
    /// </summary>
    Task<UserInfo?> TryRestoreSessionAsync(CancellationToken cancellationToken);

    /// <summary>Revoca el refresh token y borra la sesión local. Nunca lanza por red caída.</summary>
    Task SignOutAsync(CancellationToken cancellationToken);
}
