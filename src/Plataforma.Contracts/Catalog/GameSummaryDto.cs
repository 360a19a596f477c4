using System.Text.Json.Serialization;
using Plataforma.Contracts.Media;

namespace Plataforma.Contracts.Catalog;

/// <summary>
/// One catalog row as the launcher sees it. <paramref name="AccessPolicy"/> is the game's
/// <see cref="AccessPolicy"/> axis. <paramref name="Cover"/>, when present, is the game's
/// cover image.
/// </summary>
/// <param name="Slug">The game's slug — its stable address in the storefront.</param>
/// <param name="Title">The game's display title.</param>
/// <param name="ShortDescription">The game's short store-page description.</param>
/// <param name="Tags">The game's tags.</param>
/// <param name="ReleaseDate">The instant the game's release date falls on, or <c>null</c>.</param>
/// <param name="AccessPolicy">The game's access axis.</param>
/// <param name="Cover">The game's cover image, when it has one.</param>
public sealed record GameSummaryDto(
    string Slug,
    string Title,
    string ShortDescription,
    IReadOnlyList<string> Tags,
    DateTimeOffset? ReleaseDate,
    AccessPolicy AccessPolicy,
    MediaImageDto? Cover = null)
{
    /// <summary>This game's cover image, or <c>null</c> when it has none. Omitted from the
    /// wire when <c>null</c>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MediaImageDto? Cover { get; init; } = Cover;
}

/// <summary>
/// The game-access axis.
/// </summary>
public enum AccessPolicy
{
    /// <summary>Anyone with an account.</summary>
    Free = 0,

    /// <summary>Only accounts with an invite-only grant.</summary>
    InviteOnly = 1,
}
