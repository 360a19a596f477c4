/*
 * Builds revocation keys by putting a fixed prefix before an authorization id or subject, and
 * parses stored revocation times. ParseRevokedAt accepts only bare invariant digits, so "-5", " 5"
 * or empty text return long.MaxValue.
 */
using System.Globalization;

namespace Plataforma.Contracts.Revocation;

public static class RevocationKeys
{
    public static string Authorization(string authorizationId)
        => "revoked:auth:" + authorizationId;

    public static string User(string subject)
        => "revoked:user:" + subject;

    // Valor armazenado é o UnixTimeSeconds do momento da revogação.
    public static long ParseRevokedAt(string value)
        => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            ? v
            : long.MaxValue;
}
