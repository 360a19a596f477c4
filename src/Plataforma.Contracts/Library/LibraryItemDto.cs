/*
 * Immutable record pairing a game summary with its entitlement source and grant time.
 */
namespace Plataforma.Contracts.Library;

using Plataforma.Contracts.Catalog;

public sealed record LibraryItemDto(GameSummaryDto Game, EntitlementSource Source, DateTimeOffset GrantedAt);
