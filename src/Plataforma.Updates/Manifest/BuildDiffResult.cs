namespace Plataforma.Updates.Manifest;

/// <summary>Resultado del cálculo entre una versión vigente y una nueva.</summary>
public sealed record BuildDiffResult(
    IReadOnlyList<string> ChunksToDownload,
    IReadOnlyList<ManifestFile> FilesToWrite,
    IReadOnlyList<string> FilesToDelete,
    IReadOnlyList<ManifestFile> UnchangedFiles);
