/*
 * Immutable record returning a ticket string and its expiry time, along with the server address
 * and one key string for each direction between client and server.
 */
namespace Plataforma.Contracts.Tickets;

public sealed record IssuedTicketDto(
    string Ticket,
    DateTimeOffset ExpiresAt,
    string ServerAddress,
    string ClientToServerKey,
    string ServerToClientKey);
