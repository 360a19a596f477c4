using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Protocol;

/// <summary>
/// Lee los enlaces <c>&lt;scheme&gt;://install|play|open/&lt;slug&gt;</c> que llegan como argumento.
/// </summary>
public sealed class ProtocolHandler
{
    private readonly string _scheme;

    public ProtocolHandler(string scheme)
    {
        _scheme = scheme;
    }

    /// <summary>El primer argumento con el esquema del launcher, o null.</summary>
    public string? FindUrl(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.StartsWith(_scheme + ":", StringComparison.OrdinalIgnoreCase));

    public bool TryParse(string url, out ProtocolRequest? request)
    {
        request = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, _scheme, StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0 || !uri.IsDefaultPort)
        {
            return false;
        }

        ProtocolAction? action = uri.Host switch
        {
            "install" => ProtocolAction.Install,
            "play" => ProtocolAction.Launch,
            "open" => ProtocolAction.Open,
            _ => null,
        };
        // Windows suele añadir una barra final al pasar el enlace; cualquier otro segmento sobra.
        var slug = uri.AbsolutePath.TrimStart('/').TrimEnd('/');
        if (action is null || !ManifestRules.GameSlug().IsMatch(slug))
        {
            return false;
        }

        request = new ProtocolRequest(action.Value, slug);
        return true;
    }
}
