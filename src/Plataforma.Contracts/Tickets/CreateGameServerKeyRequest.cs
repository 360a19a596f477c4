/*
 * Immutable request record whose only data is the Name string for a new game server key.
 */
namespace Plataforma.Contracts.Tickets;

public sealed record CreateGameServerKeyRequest(string Name);
