/*
 * Newly created game server key; unlike the listing DTO, it includes the key value.
 */
namespace Plataforma.Contracts.Tickets;

public sealed record CreatedGameServerKeyDto(
    Guid Id,
    string Name,
    string Key,
    DateTimeOffset CreatedAt);
