namespace Plataforma.Contracts.Identity;

/// <summary>
/// A published legal HTML text (<c>GET /api/legal/{type}</c>) — one of <c>privacy</c>,
/// <c>terms</c>, or <c>dmca</c> — in the launcher's wire shape: markdown is pre-rendered server-
/// side, and the launcher renders <see cref="Html"/> directly.
/// </summary>
/// <param name="Type">The document type (<c>privacy</c>, <c>terms</c>, or <c>dmca</c>).</param>
/// <param name="Version">The published version.</param>
/// <param name="PublishedAt">When this version was published.</param>
/// <param name="Html">The document body as HTML.</param>
public sealed record LegalDocumentDto(
    string Type,
    int Version,
    DateTimeOffset PublishedAt,
    string Html);
