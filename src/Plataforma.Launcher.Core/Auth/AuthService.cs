/*
 * Signs the launcher in through the system browser using an authorization code with PKCE, then
 * hands the tokens to TokenManager, which holds the session, the current user and the SessionEnded
 * event. SignInAsync fetches the endpoints from OidcDiscovery and starts a loopback callback
 * server. It opens the authorize URL, waits for the code, and exchanges that code together with
 * the verifier at the token endpoint. Restoring a session is left to TokenManager. Sign-out posts
 * to the end-session endpoint and then clears the local session, even if that post fails.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Plataforma.Launcher.Core.Tokens;

namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Inicio de sesión con el backend de Identity (OIDC authorization code + PKCE por el
/// navegador): así funciona con el backend local y con el de producción, sin cambios.
/// Los refresh tokens viven en el DPAPI local vía <see cref="TokenManager" />.
/// </summary>
public sealed class AuthService : IAuthService
{
    private readonly HttpClient _http;
    private readonly OidcDiscovery _discovery;
    private readonly IBrowserLauncher _browser;
    private readonly TokenManager _tokens;
    private readonly LauncherOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<AuthService>? _logger;

    public AuthService(
        HttpClient http,
        OidcDiscovery discovery,
        IBrowserLauncher browser,
        TokenManager tokens,
        LauncherOptions options,
        TimeProvider time,
        ILogger<AuthService>? logger = null)
    {
        _http = http;
        _discovery = discovery;
        _browser = browser;
        _tokens = tokens;
        _options = options;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc />
    public UserInfo? CurrentUser => _tokens.CurrentUser;

    /// <inheritdoc />
    public event Action? SessionEnded
    {
        add => _tokens.SessionEnded += value;
        remove => _tokens.SessionEnded -= value;
    }

    /// <inheritdoc />
    public async Task<UserInfo> SignInAsync(CancellationToken cancellationToken)
    {
        var endpoints = await _discovery.GetAsync(cancellationToken).ConfigureAwait(false);

        // PKCE: el code_verifier nace aquí; Identity recibe solo su SHA-256 en el authorize.
        var verifier = Pkce.CreateVerifier();
        var state = Pkce.CreateState();

        // The timeout runs on the injected TimeProvider, so a fake clock can drive it. Linking it
        // with the caller's token lets either one stop both the browser launch and the callback
        // wait.
        using var timeout = new CancellationTokenSource(_options.SignInTimeout, _time);
        using var linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using var server = LoopbackCallbackServer.Start();

        var authorizeUrl = BuildAuthorizeUrl(
            endpoints.Authorization, server.RedirectUri, state, Pkce.CreateChallenge(verifier));

        // Antes de abrir el navegador: esperar después de abrir dejaría carreras con el callback.
        var waitTask = server.WaitForCodeAsync(state, linked.Token);
        string code;
        try
        {
            await _browser.OpenAsync(authorizeUrl, linked.Token).ConfigureAwait(false);
            code = await waitTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested &&
                                                 !cancellationToken.IsCancellationRequested)
        {
            // Only a timeout becomes AuthException. If the caller cancelled, even together with
            // the timeout, the OperationCanceledException passes through unchanged, and so does an
            // AuthException raised for an ?error= callback.
            throw new AuthException(
                "Se agotó el tiempo de espera del navegador. Inténtalo otra vez.");
        }
        finally
        {
            // Cancelling the linked source closes the listener through WaitForCodeAsync's
            // registration, which stops the wait if the browser launch threw. After a successful
            // wait the task is already complete, so awaiting it again only observes it.
            await linked.CancelAsync().ConfigureAwait(false);
            try
            {
                await waitTask.ConfigureAwait(false); // deja observada esa tarea al cancelar.
            }
            catch (Exception)
            {
                // Excepción ya conocida de la cancelación; no la repite.
            }
        }

        // This call uses only the caller's token, so the sign-in timeout covers just the browser
        // wait. The redirect URI must match the one sent in the authorize request, and the server
        // stays undisposed until the method ends.
        var tokens = await ExchangeCodeAsync(
                endpoints.Token, code, verifier, server.RedirectUri, cancellationToken)
            .ConfigureAwait(false);

        await _tokens.StartSessionAsync(tokens, cancellationToken).ConfigureAwait(false);
        _logger?.LogInformation("Sesión iniciada.");

        return _tokens.CurrentUser ?? throw new AuthException(
            "Identity no devolvió los datos del usuario (id_token).");
    }

    /// <inheritdoc />
    public async Task<UserInfo?> TryRestoreSessionAsync(CancellationToken cancellationToken) =>
        await _tokens.TryRestoreSessionAsync(cancellationToken).ConfigureAwait(false)
            ? _tokens.CurrentUser
            : null;

    /// <inheritdoc />
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The id_token is only a hint for end-session. When it comes back null, Identity is
            // never called and only the local session is cleared.
            var idToken = await _tokens.GetFreshIdTokenAsync(cancellationToken).ConfigureAwait(false);
            if (idToken is not null)
            {
                var endpoints = await _discovery.GetAsync(cancellationToken).ConfigureAwait(false);
                using var response = await _http.PostAsync(endpoints.EndSession, new FormUrlEncodedContent(
                    new Dictionary<string, string>
                    {
                        ["client_id"] = "launcher",
                        ["id_token_hint"] = idToken,
                    }), cancellationToken).ConfigureAwait(false);
                _logger?.LogInformation(
                    "end-session respondió {Status}.", (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // Cerrar sesión es best effort: se borra igual la sesión local.
            _logger?.LogWarning(
                "No se pudo cerrar la sesión en Identity ({Reason}); se borra la sesión local.",
                ex.GetType().Name);
        }

        // CancellationToken.None ensures the local tokens are cleared even when the caller has
        // already cancelled.
        await _tokens.ClearAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private static Uri BuildAuthorizeUrl(Uri authorization, Uri redirectUri, string state, string challenge)
    {
        var query = new Dictionary<string, string>
        {
            ["client_id"] = "launcher",
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["response_type"] = "code",
            ["scope"] = "openid profile email offline_access api",
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        };

        // Each key and value is escaped with EscapeDataString, so spaces in the scope become %20,
        // as in scope=openid%20profile%20email%20offline_access%20api. Setting Query replaces any
        // query the authorization endpoint already had.
        var encoded = string.Join('&', query.Select(
            p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        return new UriBuilder(authorization) { Query = encoded }.Uri;
    }

    private async Task<TokenSet> ExchangeCodeAsync(
        Uri tokenEndpoint, string code, string verifier, Uri redirectUri, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync(tokenEndpoint, new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = "launcher",
                ["code"] = code,
                ["redirect_uri"] = redirectUri.AbsoluteUri,
                ["code_verifier"] = verifier,
            }), cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // On failure the OAuth error field is read via TokenManager.TryReadAsync. If there is
            // no readable error, the message shows the status code in invariant culture, for
            // example "(400)".
            var error = (await TokenManager.TryReadAsync(response, cancellationToken)
                .ConfigureAwait(false))?.Error;
            throw new AuthException(
                "Identity rechazó el código de autorización (" +
                $"{error ?? ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)}).");
        }

        var body = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken)
            .ConfigureAwait(false);
        // Both the access and refresh tokens are required here. IdToken may be null and is passed
        // through unchanged.
        if (body is null || string.IsNullOrEmpty(body.AccessToken) ||
            string.IsNullOrEmpty(body.RefreshToken))
        {
            throw new AuthException(
                "Identity no devolvió los tokens esperados (¿falta el scope offline_access?).");
        }

        // Expiry is counted from the local clock at the moment of receipt. With expires_in 3600
        // received at 12:00:00 UTC, ExpiresAt is 13:00:00. A missing expires_in counts as 300
        // seconds.
        return new TokenSet(
            body.AccessToken,
            body.RefreshToken,
            body.IdToken,
            _time.GetUtcNow().AddSeconds(body.ExpiresIn ?? 300));
    }
}

/// <summary>
/// Maps the token endpoint's JSON, including the OAuth error fields. Every property is nullable, so
/// absent fields deserialize as null.
/// </summary>
internal sealed class TokenResponse
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("id_token")] public string? IdToken { get; set; }
    [JsonPropertyName("expires_in")] public int? ExpiresIn { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("error_description")] public string? ErrorDescription { get; set; }
}
