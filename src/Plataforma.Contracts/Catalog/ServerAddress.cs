using System.Globalization;
using System.Text.RegularExpressions;

namespace Plataforma.Contracts.Catalog;

/// <summary>
/// The shared syntax check for a game's self-hosted server address. This is syntax only —
/// no resolution or reachability probe.
/// </summary>
public static partial class ServerAddress
{
    /// <summary>The longest address <see cref="IsValid"/> accepts, in characters.</summary>
    public const int MaxLength = 260;

    /// <summary>Whether <paramref name="address"/> is a valid <c>host:port</c> pair.</summary>
    public static bool IsValid(string? address)
    {
        if (string.IsNullOrWhiteSpace(address) || address.Length > MaxLength)
        {
            return false;
        }

        // The LAST colon separates host from port, so a bracketed IPv6 literal keeps its own
        // colons in the host part.
        var colon = address.LastIndexOf(':');
        // Port parsing rejects a colon in first position (empty host), a missing port and signed
        // values, and the range check drops 0 and anything above 65535.
        if (colon <= 0
            || !int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
        {
            return false;
        }

        var host = address[..colon];
        // A host is either a hostname or IP-shaped string starting and ending alphanumeric, or a
        // bracketed literal of 2 to 45 hex, colon or dot characters. An unbracketed IPv6 address
        // fails both patterns.
        return HostRegex().IsMatch(host) || Ipv6Regex().IsMatch(host);
    }

    [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9.\-]{0,253}[A-Za-z0-9])?\z")]
    private static partial Regex HostRegex();

    [GeneratedRegex(@"^\[[0-9A-Fa-f:.]{2,45}\]\z")]
    private static partial Regex Ipv6Regex();
}
