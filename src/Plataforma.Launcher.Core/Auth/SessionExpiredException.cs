namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// El refresh falló y hay que pedir credenciales de nuevo. Es el único caso que cierra la sesión.
/// </summary>
/// <remarks>
/// Existe como tipo propio y no como <see cref="AuthException"/> genérico porque un handler
/// de HTTP no debe cerrar la sesión ante cualquier 401: un recurso del plan que a una cuenta
/// no le toca devuelve 401 y expulsársela sería erróneo.
/// </remarks>
public sealed class SessionExpiredException : Exception
{
    /// <summary>
    /// The default message is the one the user sees, so callers can throw without supplying text.
    /// </summary>
    public SessionExpiredException(string message = "La sesión terminó. Inicia sesión otra vez.")
        : base(message) { }
}
