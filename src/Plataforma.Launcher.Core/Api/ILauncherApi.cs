using Plataforma.Contracts.Catalog;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Library;
using Plataforma.Contracts.Releases;
using Plataforma.Contracts.Tickets;

namespace Plataforma.Launcher.Core.Api;

/// <summary>
/// Acciones a la Api de servidor que consume el launcher.
/// </summary>
public interface ILauncherApi
{
    /// <summary>
    /// An empty library comes back as an empty list, never null.
    /// </summary>
    Task<IReadOnlyList<LibraryItemDto>> GetLibraryAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GameSummaryDto>> GetGamesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The slug is placed in the path; a 401 surfaces as SessionExpiredException.
    /// </summary>
    Task AddToLibraryAsync(string slug, CancellationToken cancellationToken = default);

    /// <summary>El estado del launcher en su canal. No es un instalador: no hay descarga.</summary>
    Task<LauncherStatusDto> GetLauncherStatusAsync(string channel, string version, CancellationToken cancellationToken);

    /// <summary>El estado de un canal: versión, a qué <c>buildId</c> apunta y qué cubre su build.</summary>
    Task<ChannelReleaseDto> GetChannelReleaseAsync(string slug, string channel, CancellationToken cancellationToken);

    /// <summary>El ticket para entrar a un equipo. El launcher no reinterpreta la respuesta.</summary>
    Task<IssuedTicketDto> RequestTicketAsync(string slug, string serverAddress, string channel, CancellationToken cancellationToken);
}
