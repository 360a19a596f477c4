namespace Plataforma.Contracts.Library;

/// <summary>
/// Why an account is allowed to play a game — the owned-games endpoint's
/// <c>source</c> field. <see cref="Purchase"/> is reserved.
/// </summary>
public enum EntitlementSource
{
    /// <summary>The game's access policy already reaches every account.</summary>
    Free = 0,

    /// <summary>An active invite-only grant on the account.</summary>
    Grant = 1,

    /// <summary>Reserved for a future purchase system.</summary>
    Purchase = 2,
}
