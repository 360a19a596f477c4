using System.Net;
using System.Net.Sockets;
namespace Plataforma.Contracts.Net;

/// <summary>
/// Esquema permitido para uma URI que o sistema vai buscar na internet em nome de um cliente.
/// Regra: HTTP puro só em loopback, <c>localhost</c>/<c>.localhost</c> ou host interno que o
/// operador autorizou; nos demais, HTTPS obrigatório. Isto decide só o esquema/host.
/// </summary>
public sealed class HttpPolicy
{
    private readonly HashSet<string> _hosts;

    /// <param name="insecureHosts">Hosts internos (IP privado ou nome de rede local) com HTTP permitido fora de loopback.</param>
    public HttpPolicy(IEnumerable<string> insecureHosts)
    {
        _hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Invalid or public entries are dropped silently; a null list yields an empty set.
        foreach (var raw in insecureHosts ?? Array.Empty<string>())
            if (TryNormalizeHost(raw, out var host))
                _hosts.Add(host);
    }

    /// <summary>Hosts com HTTP em claro autorizado, normalizados em minúsculas.</summary>
    public IReadOnlyCollection<string> InsecureHosts => _hosts;

    /// <summary>True se a URI é aceitável para egress: HTTPS livre; HTTP só em host local/autorizado.</summary>
    public bool IsAllowed(Uri uri)
    {
        // Checked before the scheme so even HTTPS URIs with user:password are refused.
        if (uri.UserInfo.Length > 0)
            return false; // nunca repassa credenciais embutidas

        if (uri.Scheme == Uri.UriSchemeHttps)
            return true;

        if (uri.Scheme != Uri.UriSchemeHttp)
            return false;

        // Uri.Host keeps brackets on IPv6 literals, so they are stripped to match the normalized
        // set entries.
        return uri.IsLoopback
            || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || _hosts.Contains(StripBrackets(uri.Host));
    }

    /// <summary>Faz o parse de <paramref name="text"/> e confere com <see cref="IsAllowed"/>; a URI normalizada sai em <paramref name="uri"/>.</summary>
    public bool TryAllow(string text, out Uri? uri)
    {
        uri = null;
        // Any fragment is refused, even with an allowed scheme.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) || parsed.Fragment.Length > 0)
            return false;

        if (!IsAllowed(parsed))
            return false;

        uri = parsed;
        return true;
    }

    /// <summary>Normaliza o literal do host para comparação: IP (forma canônica de <c>ToString</c>) ou nome em minúsculas.</summary>
    internal static bool TryNormalizeHost(string? raw, out string host)
    {
        host = string.Empty;
        var trimmed = StripBrackets(raw?.Trim() ?? string.Empty);
        if (trimmed.Length == 0 || trimmed.Contains('*') || trimmed.Contains('/'))
            return false;

        if (IPAddress.TryParse(trimmed, out var ip))
        {
            if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || !IsPrivate(ip))
                return false; // só endereço interno — 0.0.0.0/:: são atalhos perigosos
            // ToString gives the canonical form, so "[FD00::1]" and "fd00::1" become one entry.
            host = ip.ToString().ToLowerInvariant();
            return true;
        }

        var name = trimmed.ToLowerInvariant();
        // Names need no dot or must end in .local or .lan, and must be valid DNS, so "build01"
        // passes and "api.example.com" fails.
        if (!(name.EndsWith(".local") || name.EndsWith(".lan") || !name.Contains('.'))
            || Uri.CheckHostName(name) != UriHostNameType.Dns)
            return false; // só nome de rede local: sem domínio, .local ou .lan

        host = name;
        return true;
    }

    private static string StripBrackets(string host) =>
        host.Length > 2 && host[0] == '[' && host[^1] == ']' ? host[1..^1] : host;

    private static bool IsPrivate(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4(); // ::ffff:127.0.0.1 é loopback de verdade, não caso-canto

        if (IPAddress.IsLoopback(ip)) // loopback IPv6 é ::1 — não cai em nenhum intervalo IPv4
            return true;

        var v = ip.GetAddressBytes();
        // IPv4 private ranges: 10/8, 172.16/12 (second byte 16 to 31), 192.168/16 and link-local
        // 169.254/16.
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return v[0] == 10 || (v[0] == 172 && v[1] is >= 16 and <= 31) || (v[0] == 192 && v[1] == 168)
                || (v[0] == 169 && v[1] == 254);

        // IPv6: link-local (fe80::/10) e local único (fc00::/7) — fc00::/7 são os 7 bits altos
        // 1111 110, i.e. o primeiro byte é 0xFC ou 0xFD.
        return ip.AddressFamily == AddressFamily.InterNetworkV6
            && (ip.IsIPv6LinkLocal || (v[0] & 0xFE) == 0xFC);
    }

    /// <summary>
    /// With no approved hosts, plain HTTP passes only for loopback and .localhost names.
    /// </summary>
    public static HttpPolicy Strict { get; } = new([]);
}
