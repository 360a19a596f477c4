using System.Text.Json.Serialization;

namespace Plataforma.Contracts.Releases;

// ServerAddress é deliberadamente OPCIONAL: releases que não o têm
// simplesmente o omitem na serialização.
public sealed record ChannelReleaseDto(
    string Version,
    int ProtocolVersion,
    string ManifestUrl,
    string SignatureUrl,
    long TotalSize,
    string ManifestSha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ServerAddress = null);
