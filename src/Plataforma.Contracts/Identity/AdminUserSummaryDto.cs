using Plataforma.Contracts.Identity;


namespace Plataforma.Contracts.Identity;




/// <summary>
/// Projeção mínima de usuário para listagens administrativas. Não inclui
/// claims.
/// </summary>
public sealed record AdminUserSummaryDto(
    Guid Id,
    string Email,
    string DisplayName,
    IReadOnlyList<string> Roles,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DeletionRequestedAt);
