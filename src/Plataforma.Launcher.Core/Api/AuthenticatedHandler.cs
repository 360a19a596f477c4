using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Tokens;

namespace Plataforma.Launcher.Core.Api;

/// <summary>
/// Pone el Bearer en cada petición a la Api y, ante una respuesta 401, refresca la sesión
/// y repite la petición una sola vez.
/// </summary>
public sealed class AuthenticatedHandler : DelegatingHandler
{
    private readonly TokenManager _tokens;

    public AuthenticatedHandler(TokenManager tokens)
    {
        _tokens = tokens;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // El contenido se bufferiza antes que nada: un contenido de un solo uso no se reenvía.
        byte[]? body = request.Content is null
            ? null
            : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        // Content headers are captured alongside the body because the clone gets a fresh
        // ByteArrayContent that lacks them.
        KeyValuePair<string, IEnumerable<string>>[]? contentHeaders = request.Content?.Headers.ToArray();

        // El token con el que sale la petición: si la Api lo rechaza, es el que se declara al refrescar.
        string? rejected = await _tokens.GetAccessTokenAsync(cancellationToken);

        // El clon se reconstruye en cada intento: un HttpRequestMessage no puede enviarse dos veces.
        HttpResponseMessage response = await base.SendAsync(Prepare(request, body, contentHeaders, rejected), cancellationToken);

        // With no token the request went out as a guest; refreshing cannot help, so the 401 is
        // returned as is.
        if (response.StatusCode != HttpStatusCode.Unauthorized || rejected is null)
        {
            return response;
        }

        // The rejected response is disposed before retrying so its connection is released.
        response.Dispose();

        string accessToken;
        try
        {
            // Cada 401 declara qué acceso fue rechazado: uno que sigue vigente no se sustituye.
            accessToken = await _tokens.RefreshAfterRejectionAsync(rejected, cancellationToken);
        }
        catch (SessionExpiredException)
        {
            // Sesión perdida: se devuelve un 401 y el llamador continúa en modo invitado
            // en vez de romperse por una excepción.
            return new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = request };
        }

        // The retried response is returned whatever its status; a second 401 is never retried.
        return await base.SendAsync(Prepare(request, body, contentHeaders, accessToken), cancellationToken);
    }

    private static HttpRequestMessage Prepare(
        HttpRequestMessage original,
        byte[]? body,
        KeyValuePair<string, IEnumerable<string>>[]? contentHeaders,
        string? accessToken)
    {
        var clone = new HttpRequestMessage(original.Method, original.RequestUri) { Version = original.Version };

        foreach (KeyValuePair<string, IEnumerable<string>> header in original.Headers)
        {
            // Headers are copied without validation as they stand; any Authorization copied here
            // is overwritten below.
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (body is not null)
        {
            clone.Content = new ByteArrayContent(body);

            if (contentHeaders is not null)
            {
                foreach (KeyValuePair<string, IEnumerable<string>> header in contentHeaders)
                {
                    clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }

        // accessToken null es el modo invitado: se envía la petición sin Authorization y la Api
        // publica lo que no exige sesión.
        clone.Headers.Authorization = accessToken is null
            ? null
            : new AuthenticationHeaderValue("Bearer", accessToken);

        return clone;
    }
}
