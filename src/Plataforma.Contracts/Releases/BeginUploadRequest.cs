/*
 * Request body that carries the version string for starting an upload.
 */
namespace Plataforma.Contracts.Releases;

public sealed record BeginUploadRequest(string Version);
