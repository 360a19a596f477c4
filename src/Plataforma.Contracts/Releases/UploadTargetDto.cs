/*
 * Upload destination: a URL, the headers to send with it, and an expiry.
 */
namespace Plataforma.Contracts.Releases;

public sealed record UploadTargetDto(
    string Url,
    IReadOnlyDictionary<string, string> Headers,
    DateTimeOffset ExpiresAt);
