/*
 * Records for publish keys; only the creation record carries the Key string.
 */
namespace Plataforma.Contracts.Releases;

public sealed record PublishKeyDto(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt,
    DateTimeOffset? RevokedAt);

public sealed record CreatedPublishKeyDto(Guid Id, string Name, string Key, DateTimeOffset CreatedAt);
