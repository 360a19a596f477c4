/*
 * Immutable request record carrying the game slug, server address and channel needed to issue a
 * ticket.
 */
namespace Plataforma.Contracts.Tickets;

public sealed record IssueTicketRequest(string GameSlug, string ServerAddress, string Channel);
