namespace Plataforma.Contracts.Media;

/// <summary>
/// The game-media slots.
/// </summary>
public enum MediaKind
{
    /// <summary>Library/store cover.</summary>
    Cover,

    /// <summary>Wide store hero.</summary>
    Hero,

    /// <summary>Transparent logo, shown over the hero.</summary>
    Logo,

    /// <summary>Store screenshot.</summary>
    Screenshot,

    /// <summary>Store trailer video.</summary>
    Trailer,

    /// <summary>The poster image of <see cref="Trailer"/>.</summary>
    TrailerPoster,
}

/// <summary>
/// Lifecycle status of one game-media row.
/// </summary>
public enum MediaStatus
{
    /// <summary>Waiting for, or being worked on by, the media worker.</summary>
    Processing,

    /// <summary>The pipeline finished and the renditions are stored.</summary>
    Ready,

    /// <summary>The stored source was unreadable or malformed.</summary>
    Failed,
}
