using System.Globalization;

namespace Plataforma.Contracts.Deletion;

/// <summary>
/// The account-deletion bus wire format — a stream entry appended when an account is
/// deleted, which consuming services read on their own timeline. Producers and consumers
/// share these constants and <see cref="Format"/>/<see cref="TryParse"/>.
/// </summary>
public static class UserDeletionStream
{
    /// <summary>The stream name.</summary>
    public const string DefaultName = "platform:user-deleted";

    /// <summary>The consumer group name.</summary>
    public const string ConsumerGroup = "api";

    /// <summary>The <see cref="Format"/>/<see cref="TryParse"/> field names.</summary>
    public const string UserIdField = "userId", AtField = "at";

    /// <summary>
    /// Encode one deletion event's entry fields: the deleted account's id and the deletion
    /// instant, as whole seconds since the Unix epoch.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Format(Guid userId, DateTimeOffset at) =>
    [
        new(UserIdField, userId.ToString("D")),
        new(AtField, at.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)),
    ];

    /// <summary>
    /// Decode one stream entry's fields — <see cref="Format"/>'s wire shape — best-effort
    /// apart from the id (which must be present and non-empty): an unrecognized field is
    /// skipped and an instant that doesn't parse as a number is left at the Unix epoch.
    /// </summary>
    /// <returns>
    /// True when a valid, non-empty <see cref="UserIdField"/> was present, false otherwise.
    /// </returns>
    public static bool TryParse(IEnumerable<KeyValuePair<string, string>> fields, out Guid userId, out DateTimeOffset at)
    {
        // Both outs are set first so every return path leaves defined values: Guid.Empty on
        // failure, and the Unix epoch when no usable instant is present.
        userId = Guid.Empty;
        at = DateTimeOffset.UnixEpoch;
        string? rawUserId = null, rawAt = null;

        // A repeated field keeps its last value, and fields in any order are accepted.
        foreach (var (field, value) in fields)
        {
            if (field == UserIdField)
            {
                rawUserId = value;
            }
            else if (field == AtField)
            {
                rawAt = value;
            }
        }

        // A missing id reaches TryParseExact as null and fails. Only the hyphenated "D" form that
        // Format writes is accepted, and an all-zero id counts as absent.
        if (!Guid.TryParseExact(rawUserId, "D", out userId) || userId == Guid.Empty)
        {
            return false;
        }

        // NumberStyles.None refuses signs and whitespace, so "-5" or " 5" leaves the epoch in
        // place. A number past the range FromUnixTimeSeconds allows would throw here rather than
        // fail the parse.
        if (long.TryParse(rawAt, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
        {
            at = DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        return true;
    }
}
