/*
 * Listed game server key, with no key value, and optional last-use and revocation times.
 */
namespace Plataforma.Contracts.Tickets;

public sealed record GameServerKeyDto(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt,
    DateTimeOffset? RevokedAt);
