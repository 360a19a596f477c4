using System.Collections.Generic;

namespace Plataforma.Contracts.Releases
{
    // --- Bundles upload (diff) -------------------------------------------------

    /// Chunks que o publish local quer enviar; a API devolve quais faltam no servidor.
    public sealed record MissingChunksResponse(
        IReadOnlyList<string> Missing,
        int Existing);

    /// <summary>
    /// Size is nullable, so a chunk may be requested without stating its length.
    /// </summary>
    public sealed record ChunkUploadRequest(string Id, long? Size);

    /// Pede URLs assinadas para os chunks que faltam antes de enviar os bytes.
    public sealed record ChunkUploadUrlsRequest(
        string UploadId,
        IReadOnlyList<ChunkUploadRequest> Chunks);

    /// URL de destino para um chunk.
    public sealed record ChunkUploadTargetDto(string Id, UploadTargetDto Upload);

    /// <summary>
    /// Each entry carries the chunk Id, so targets are matched to chunks by Id, not by position.
    /// </summary>
    public sealed record ChunkUploadUrlsResponse(
        IReadOnlyList<ChunkUploadTargetDto> Uploads);

    // --- Manifesto + registro da build ----------------------------------------

    public sealed record ManifestUploadRequest(
        string UploadId,
        long? ManifestSize,
        long? SignatureSize);

    /// <summary>
    /// The manifest and its signature get separate upload targets, sized by ManifestUploadRequest.
    /// </summary>
    public sealed record ManifestUploadResponse(
        UploadTargetDto Manifest,
        UploadTargetDto Signature);

    /// <summary>
    /// UploadId is optional here, unlike in the upload requests.
    /// </summary>
    public sealed record RegisterBuildRequest(
        string Version,
        int? ProtocolVersion,
        string? Notes,
        string? UploadId);

    /// <summary>
    /// Field and Message may be null; Status is always present.
    /// </summary>
    public sealed record BuildJobErrorDto(int Status, string? Field, string? Message);
}
