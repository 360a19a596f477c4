/*
 * Immutable records describing a game's media items with their variants, and an upload request.
 */
namespace Plataforma.Contracts.Media;

public sealed record GameMediaDto(
    Guid Id,
    MediaKind Kind,
    int Order,
    MediaStatus Status,
    string? FailureReason,
    IReadOnlyList<MediaVariantDto> Variants,
    DateTimeOffset CreatedAt);

public sealed record MediaVariantDto(int Width, int Height, string Format, string Url, long Bytes);

/// <summary>
/// All fields are nullable, so consumers must check for missing values.
/// </summary>
public sealed record MediaUploadRequest(MediaKind? Kind, string? FileName, string? ContentType, long? Size);
