/*
 * Request body listing chunk identifiers as strings, in a read-only list.
 */
namespace Plataforma.Contracts.Releases;

public sealed record MissingChunksRequest(IReadOnlyList<string> Chunks);
