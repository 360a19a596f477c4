namespace Plataforma.Contracts.Identity;

/// <summary>
/// The publisher terms a signed-in developer must accept before uploading a build —
/// <c>GET /api/developer-terms</c> (published version, summary, markdown, this user's acceptance
/// state) and the terms part of <c>POST /api/developer-terms/accept</c>'s reply.
/// <see cref="Version"/> is <c>0</c> and <see cref="Url"/> is <c>null</c> before anything is
/// published.
/// </summary>
/// <param name="Version">The <c>DeveloperTerms</c> version being presented; <c>0</c> while Legal hasn't published one yet.</param>
/// <param name="PublishedAt">When <paramref name="Version"/> was published.</param>
/// <param name="Summary">The document's summary line; <c>""</c> when there is no version yet.</param>
/// <param name="ContentMd">The document's full markdown body; <c>""</c> when there is no version yet.</param>
/// <param name="Accepted">Whether the signed-in account has accepted the presented version.</param>
/// <param name="AcceptedVersion">The version this account last accepted; <c>null</c> when never.</param>
/// <param name="AcceptedAt">When this account last accepted a terms version; <c>null</c> when never.</param>
/// <param name="Url">The document's URL for <paramref name="Version"/>; <c>null</c> when there is no version yet.</param>
public sealed record DeveloperTermsDto(
    int Version,
    DateTimeOffset PublishedAt,
    string Summary,
    string ContentMd,
    bool Accepted,
    int? AcceptedVersion,
    DateTimeOffset? AcceptedAt,
    string? Url);
