/*
 * Immutable records for game media uploads, reordering by id, and grouping images and trailer.
 */
namespace Plataforma.Contracts.Media;

using Plataforma.Contracts.Releases;

public sealed record MediaUploadResponse(GameMediaDto Media, UploadTargetDto Upload);
public sealed record ReorderMediaRequest(IReadOnlyList<Guid> Ids);

public sealed record MediaImageDto(Guid Id, IReadOnlyList<MediaVariantDto> Variants);
/// <summary>
/// Each trailer embeds its own poster image with variants.
/// </summary>
public sealed record MediaTrailerDto(Guid Id, string Url, long Bytes, MediaImageDto Poster);

/// <summary>
/// Cover, hero, logo and trailer are nullable; screenshots are a list.
/// </summary>
public sealed record GameMediaSetDto(
    MediaImageDto? Cover,
    MediaImageDto? Hero,
    MediaImageDto? Logo,
    IReadOnlyList<MediaImageDto> Screenshots,
    MediaTrailerDto? Trailer);
