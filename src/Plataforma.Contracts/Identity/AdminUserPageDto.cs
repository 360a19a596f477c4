using Plataforma.Contracts.Identity;


namespace Plataforma.Contracts.Identity;




/// <summary>
/// Página de usuários administrativos. <see cref="Total"/> reflete o número
/// real de usuários encontrados pelo filtro (sem considerar paginação).
/// </summary>
public sealed record AdminUserPageDto(
    IReadOnlyList<AdminUserSummaryDto> Items,
    int Page,
    int PageSize,
    int Total);
