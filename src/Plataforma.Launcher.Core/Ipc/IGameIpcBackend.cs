namespace Plataforma.Launcher.Core.Ipc;

/// <summary>
/// Lo que un proceso de juego puede pedirle al launcher de Plataforma.
/// </summary>
public interface IGameIpcBackend
{
    /// <summary>
    /// Versión del launcher anfitrión.
    /// </summary>
    string? LauncherVersion { get; }

    /// <summary>
    /// La sesión de Plataforma del usuario anfitrión, o <see langword="null"/> si no
    /// hay (modo invitado).
    /// </summary>
    Plataforma.Launcher.Core.Auth.UserInfo? CurrentUser { get; }

    /// <summary>
    /// Pide el ticket de uno de los equipos del juego. La Api es la autoridad sobre el
    /// acceso: ni el catálogo ni la caché del launcher deciden quién puede entrar.
    /// </summary>
    Task<Contracts.Tickets.IssuedTicketDto> RequestTicketAsync(string slug, string serverAddress, string channel, CancellationToken cancellationToken);
}
