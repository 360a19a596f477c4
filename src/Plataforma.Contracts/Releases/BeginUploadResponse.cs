/*
 * Reply to an upload start, giving an upload id and its expiry time.
 */
namespace Plataforma.Contracts.Releases;

public sealed record BeginUploadResponse(string UploadId, DateTimeOffset ExpiresAt);
