using Plataforma.Contracts.Identity;


namespace Plataforma.Contracts.Identity;




/// <summary>
/// Detalhe administrativo de um usuário. Não inclui claims nem secrets.
/// </summary>
public sealed record AdminUserDetailDto(
    Guid Id,
    string Email,
    bool EmailConfirmed,
    string DisplayName,
    IReadOnlyList<string> Roles,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DeletionRequestedAt,
    int? DeveloperTermsVersion,
    DateTimeOffset? DeveloperTermsAcceptedAt);
