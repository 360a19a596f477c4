namespace Plataforma.Contracts.Identity;

/// <summary>
/// <c>POST /api/developer-terms/accept</c>'s request body. <paramref name="Version"/> is
/// optional.
/// </summary>
/// <param name="Version">The terms version being accepted; normally the currently published version.</param>
public sealed record AcceptDeveloperTermsRequest(int? Version);
