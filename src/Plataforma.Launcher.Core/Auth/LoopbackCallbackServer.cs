using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Servidor HTTP de un solo uso en el loopback que recibe el redirect de Identity con el
/// authorization code (puerto efímero elegido por el SO). Acepta peticiones hasta recibir
/// la válida (ruta de callback + state correcto), que responde con una página y se cierra.
/// </summary>
internal sealed class LoopbackCallbackServer : IDisposable
{
    private const string CallbackPath = "/callback";

    private readonly HttpListener _listener = new();

    private LoopbackCallbackServer(int port)
    {
        Port = port;
        RedirectUri = new Uri($"http://127.0.0.1:{port}{CallbackPath}");
    }

    /// <summary>Puerto efímero asignado.</summary>
    public int Port { get; }

    /// <summary>Redirect URI registrado en Identity para este servidor.</summary>
    public Uri RedirectUri { get; }

    /// <summary>
    /// Crea el listener y reintenta con otro puerto si ese concreto falla (HttpListenerException).
    /// </summary>
    public static LoopbackCallbackServer Start()
    {
        // Up to 11 attempts: the exception filter lets the eleventh failure propagate.
        for (var attempt = 0;; attempt++)
        {
            // FindFreePort releases its port before HttpListener binds, so another process can
            // take it in between; that race is what the retry covers.
            var server = new LoopbackCallbackServer(FindFreePort());
            try
            {
                server._listener.Prefixes.Add($"http://127.0.0.1:{server.Port}{CallbackPath}/");
                server._listener.Start();
                return server;
            }
            catch (HttpListenerException) when (attempt < 10)
            {
                server.Dispose();
            }
        }
    }

    /// <summary>
    /// Espera la petición de callback con un state válido y devuelve el code de
    /// autorización. Lanza <see cref="AuthException" /> si Identity devuelve ?error=.
    /// Se cancela al cerrar el servidor o al vencer <paramref name="cancellationToken" />.
    /// </summary>
    public async Task<string> WaitForCodeAsync(string expectedState, CancellationToken cancellationToken)
    {
        // GetContextAsync takes no token, so closing the listener is the only way to interrupt the
        // wait.
        using var registration = cancellationToken.Register(() => _listener.Close());

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is HttpListenerException or ObjectDisposedException or
                                            InvalidOperationException) && cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var request = context.Request;
            var query = request.QueryString;
            // Trimming the trailing slash accepts both "/callback" and "/callback/".
            var path = request.Url?.AbsolutePath.TrimEnd('/');

            // Todo lo que no sea el redirect esperado (favicon, ruta ajena, state) recibe 400.
            if (request.HttpMethod != "GET" ||
                !string.Equals(path, CallbackPath, StringComparison.Ordinal) ||
                !Pkce.StateMatches(expectedState, query["state"]))
            {
                await RespondAsync(context, HttpStatusCode.BadRequest, LoopbackPages.Rejected, cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }

            var error = query["error"];
            if (!string.IsNullOrEmpty(error))
            {
                // An error with a valid state ends sign-in at once; retrying the wait would hang
                // until timeout.
                await RespondAsync(context, HttpStatusCode.OK, LoopbackPages.Denied, cancellationToken)
                    .ConfigureAwait(false);
                throw new AuthException($"Identity no autorizó el acceso ({Sanitize(error)}).");
            }

            var code = query["code"];
            if (string.IsNullOrEmpty(code))
            {
                // State válido pero sin code: se responde 400 y se sigue escuchando.
                await RespondAsync(context, HttpStatusCode.BadRequest, LoopbackPages.Rejected, cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }

            // The page is answered before returning so the browser shows a result rather than a
            // dropped connection.
            await RespondAsync(context, HttpStatusCode.OK, LoopbackPages.Done, cancellationToken)
                .ConfigureAwait(false);
            return code;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _listener.Close();

    // Acota códigos opacos antes de mostrarlos al usuario (nunca se imprime la URL cruda).
    private static string Sanitize(string value) =>
        new string(value.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(40).ToArray());

    private static async Task RespondAsync(
        HttpListenerContext context, HttpStatusCode status, string html, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(html);
            var response = context.Response;
            response.StatusCode = (int)status;
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.Headers["Cache-Control"] = "no-store";
            response.Headers["Referrer-Policy"] = "no-referrer";
            response.Headers["X-Content-Type-Options"] = "nosniff";
            // The pages need only inline styles; everything else, scripts included, is blocked.
            response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'";
            await response.OutputStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or
                                       ObjectDisposedException)
        {
            // La página ya bastó o el navegador cerró la conexión: no aporta nada.
        }
    }

    private static int FindFreePort()
    {
        // Port 0 lets the OS pick an unused ephemeral port on loopback.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }
}

/// <summary>Páginas que el navegador recibe tras el callback.</summary>
internal static class LoopbackPages
{
    public static readonly string Done = Page(
        "Listo",
        "Listo, ya puedes volver al launcher.",
        "Puedes cerrar esta pestaña.");

    public static readonly string Denied = Page(
        "Acceso no autorizado",
        "No se pudo iniciar sesión.",
        "Vuelve al launcher e inténtalo otra vez.");

    public static readonly string Rejected = Page(
        "Solicitud no válida",
        "Esta solicitud no es válida.",
        "Vuelve al launcher e inténtalo otra vez.");

    private static string Page(string title, string heading, string text) =>
        $$"""
<!doctype html>
<html lang="es"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>{{title}}</title>
<style>body{margin:0;min-height:100vh;display:grid;place-items:center;background:#0f1115;color:#e8eaf0;font:16px system-ui,sans-serif}
main{text-align:center;padding:2rem}h1{font-size:1.5rem;margin:0 0 .5rem}p{color:#9aa3b5;margin:0}</style></head>
<body><main><h1>{{heading}}</h1><p>{{text}}</p></main></body></html>
""";
}
