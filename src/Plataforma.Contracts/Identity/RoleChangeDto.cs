using Plataforma.Contracts.Identity;


namespace Plataforma.Contracts.Identity;




/// <summary>
/// Resultado de operação administrativa de mutação de papel.
/// </summary>
public sealed record RoleChangeDto(Guid UserId, IReadOnlyList<string> Roles, bool Changed);
