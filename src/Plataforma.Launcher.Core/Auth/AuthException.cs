namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Error al completar autenticación (callback inválido, token rechazado, sesión expirada).
/// </summary>
public sealed class AuthException : Exception
{
    /// <summary>
    /// The inner exception is optional so a wrapped network or parse failure keeps its cause.
    /// </summary>
    public AuthException(string message, Exception? inner = null) : base(message, inner) { }
}
