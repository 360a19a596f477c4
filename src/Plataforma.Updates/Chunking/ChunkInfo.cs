namespace Plataforma.Updates.Chunking;

/// <summary>Un chunk dentro de su fichero: id, desde dónde y cuántos bytes.</summary>
public readonly record struct ChunkInfo(string Id, long Offset, int Length);
