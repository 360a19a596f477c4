using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Resuelve los endpoints OIDC desde el discovery de Identity, en vez de construirlos.
/// </summary>
/// <remarks>
/// El discovery es la fuente de verdad y lo publica el propio servidor. Se cachea: los
/// endpoints no cambian durante la ejecución.
/// </remarks>
public sealed class OidcDiscovery
{
    /// <summary>
    /// Los tres campos de la respuesta de Identity que se usan.
    /// </summary>
    private sealed class Document
    {
        [JsonPropertyName("authorization_endpoint")]
        public string? Authorization { get; set; }

        [JsonPropertyName("token_endpoint")]
        public string? Token { get; set; }

        [JsonPropertyName("end_session_endpoint")]
        public string? EndSession { get; set; }
    }

    private readonly HttpClient _http;
    private readonly LauncherOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private OidcEndpoints? _endpoints;

    public OidcDiscovery(HttpClient http, LauncherOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>Devuelve los endpoints, descargándolos una sola vez.</summary>
    public async Task<OidcEndpoints> GetAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock once cached; the cached record is never replaced.
        if (_endpoints is not null)
        {
            return _endpoints;
        }

        // If cancelled while waiting this throws before the try, so Release never runs without a
        // matching Wait.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Doble comprobación: otro llamador pudo terminar el descubrimiento mientras esperábamos.
            if (_endpoints is not null)
            {
                return _endpoints;
            }

            // Relative resolution follows Uri rules: the base needs a trailing slash, or its last
            // path segment is replaced by this path.
            var url = new Uri(_options.IdentityUri, ".well-known/openid-configuration");

            Document? document = await _http.GetFromJsonAsync<Document>(url, cancellationToken)
                ?? throw new AuthException("Identity devolvió un documento de descubrimiento vacío.");

            // All three endpoints must be absolute URIs; a partial document is rejected as a
            // whole.
            if (!Uri.TryCreate(document.Authorization, UriKind.Absolute, out Uri? authorization)
                || !Uri.TryCreate(document.Token, UriKind.Absolute, out Uri? token)
                || !Uri.TryCreate(document.EndSession, UriKind.Absolute, out Uri? endSession))
            {
                throw new AuthException("El descubrimiento de Identity no trae los endpoints esperados.");
            }

            // Only a successful result is cached, so after a failure the next call downloads
            // again.
            return _endpoints = new OidcEndpoints(authorization, token, endSession);
        }
        finally
        {
            _gate.Release();
        }
    }
}
