namespace Plataforma.Contracts.Identity;

/// <summary>
/// <c>POST /api/developer-terms/accept</c>'s response: the account's updated terms state, and
/// whether the caller's bearer token must be refreshed to reflect the acceptance.
/// </summary>
/// <param name="Terms">This account's updated terms state after the accept.</param>
/// <param name="TokenRefreshRequired">True when the caller's bearer token must be rotated.</param>
public sealed record AcceptDeveloperTermsResponse(
    DeveloperTermsDto Terms,
    bool TokenRefreshRequired);
