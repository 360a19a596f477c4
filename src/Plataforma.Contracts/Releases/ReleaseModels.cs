using System;

namespace Plataforma.Contracts.Releases;

/// <summary>Estado de un job asíncrono de build.</summary>
public sealed record BuildJobDto(
    Guid Id,
    string Version,
    BuildJobStatus Status,
    BuildJobPhase Phase,
    int Done,
    int Total,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    BuildDto? Build = null,
    BuildJobErrorDto? Error = null);

/// <summary>Resumen de un build publicado (sin los datos del manifiesto).</summary>
public sealed record BuildDto(
    Guid Id,
    string Version,
    int ProtocolVersion,
    string ManifestSha256,
    long TotalSize,
    DateTimeOffset CreatedAt,
    string Notes,
    string? SigningKeyId = null);

/// <summary>
/// Body for promoting a build to a distribution channel; Version is the published build's version
/// string, as in BuildDto.Version, not its Guid Id. The channel's resulting state comes back as
/// ChannelDto, where CurrentVersion and PreviousVersion are the two values kept for rollback.
/// Nothing in this record rejects a null, empty or duplicate version.
/// </summary>
public sealed record PromoteRequest(string Version);

/// <summary>Estado de un canal: la versión que sirve y la anterior (para rollback).</summary>
public sealed record ChannelDto(
    string Name,
    string CurrentVersion,
    string? PreviousVersion,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Lista blanca de quién puede sondear un canal "pilot". Un canal sin ninguna
/// entrada es público (cualquiera lo sondea); con al menos una, ese canal pasa
/// a solo-miembros y <see cref="UserId"/> (null = anónimos, las instalaciones sin
/// cuenta) figura entre los admitidos.
/// </summary>
public sealed record ChannelAccessRequest(Guid? UserId);

/// <summary>Una entrada de la lista blanca de un canal.</summary>
public sealed record ChannelAccessDto(string Channel, Guid UserId, DateTimeOffset GrantedAt);

/// <summary>Datos al crear una clave de publicación.</summary>
public sealed record CreatePublishKeyRequest(string Name);
