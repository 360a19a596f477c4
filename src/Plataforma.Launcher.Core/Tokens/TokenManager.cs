using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Plataforma.Launcher.Core.Auth;

namespace Plataforma.Launcher.Core.Tokens;

/// <summary>
/// Mantiene la sesión: los tokens en memoria, el refresh token en el <see cref="ITokenStore" />
/// y un solo refresh a la vez contra el token endpoint de Identity.
/// </summary>
public sealed class TokenManager
{
    /// <summary>Margen para refrescar un access token antes de que caduque de verdad.</summary>
    private static readonly TimeSpan Skew = TimeSpan.FromSeconds(30);

    /// <summary>Esperas entre los intentos del refresh al restaurar la sesión cuando falla la red.</summary>
    private static readonly TimeSpan[] RestoreBackoff = [TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];

    private readonly HttpClient _http;
    private readonly OidcDiscovery _discovery;
    private readonly ITokenStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TokenSet? _tokens;

    public TokenManager(HttpClient http, OidcDiscovery discovery, ITokenStore store)
    {
        _http = http;
        _discovery = discovery;
        _store = store;
    }

    /// <summary>Usuario leído del id_token de la sesión, o null sin sesión.</summary>
    public UserInfo? CurrentUser { get; private set; }

    /// <summary>Se levanta cuando Identity rechaza el refresh de una sesión abierta.</summary>
    public event Action? SessionEnded;

    public async Task StartSessionAsync(TokenSet tokens, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SetAsync(tokens, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Canjea el refresh token guardado. False si no hay ninguno o Identity lo rechaza (entonces se
    /// borra); un fallo de red se reintenta con <see cref="RestoreBackoff" /> y, si sigue, se propaga
    /// y el token sigue guardado para el próximo arranque.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken cancellationToken)
    {
        var refreshToken = await _store.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(refreshToken))
        {
            return false;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await SetAsync(await RefreshAsync(refreshToken, null, cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false);
                    return true;
                }
                catch (Exception ex) when (attempt < RestoreBackoff.Length && (ex is HttpRequestException
                    || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)))
                {
                    await Task.Delay(RestoreBackoff[attempt], cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (SessionExpiredException)
        {
            await _store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>El access token vigente (refrescado si caducó), o null sin sesión.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var tokens = _tokens;
        if (tokens is null)
        {
            return null;
        }

        return tokens.ExpiresAt - Skew > DateTimeOffset.UtcNow
            ? tokens.AccessToken
            : await RefreshAfterRejectionAsync(tokens.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresca la sesión porque <paramref name="rejected" /> ya no sirve. Si otro llamador ya lo
    /// sustituyó, devuelve el actual sin refrescar. Un refresh rechazado cierra la sesión.
    /// </summary>
    public async Task<string> RefreshAfterRejectionAsync(string rejected, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var tokens = _tokens ?? throw new SessionExpiredException();
            if (tokens.AccessToken != rejected)
            {
                return tokens.AccessToken;
            }

            try
            {
                var fresh = await RefreshAsync(tokens.RefreshToken, tokens.IdToken, cancellationToken)
                    .ConfigureAwait(false);
                await SetAsync(fresh, cancellationToken).ConfigureAwait(false);
                return fresh.AccessToken;
            }
            catch (SessionExpiredException)
            {
                _tokens = null;
                CurrentUser = null;
                await _store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                SessionEnded?.Invoke();
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>El id_token de una sesión vigente (refrescada si hacía falta), o null.</summary>
    public async Task<string?> GetFreshIdTokenAsync(CancellationToken cancellationToken)
    {
        await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        return _tokens?.IdToken;
    }

    /// <summary>Borra la sesión local, en memoria y guardada.</summary>
    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _tokens = null;
            CurrentUser = null;
            await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>El cuerpo OAuth de una respuesta del token endpoint, o null si no se puede leer.</summary>
    internal static async Task<TokenResponse?> TryReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private async Task SetAsync(TokenSet tokens, CancellationToken cancellationToken)
    {
        await _store.SaveRefreshTokenAsync(tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
        _tokens = tokens;
        CurrentUser = JwtClaims.ReadUser(tokens.IdToken);
    }

    /// <summary>
    /// refresh_token grant. 400/401 (invalid_grant) es un rechazo: <see cref="SessionExpiredException" />.
    /// </summary>
    private async Task<TokenSet> RefreshAsync(string refreshToken, string? idToken, CancellationToken cancellationToken)
    {
        var endpoints = await _discovery.GetAsync(cancellationToken).ConfigureAwait(false);
        using var response = await _http.PostAsync(endpoints.Token, new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = "launcher",
                ["refresh_token"] = refreshToken,
            }), cancellationToken).ConfigureAwait(false);

        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            throw new SessionExpiredException();
        }

        response.EnsureSuccessStatusCode();
        var body = await TryReadAsync(response, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(body?.AccessToken))
        {
            throw new AuthException("Identity no devolvió los tokens esperados.");
        }

        // Identity puede rotar el refresh token; si no manda uno nuevo, el anterior sigue valiendo.
        return new TokenSet(
            body.AccessToken,
            string.IsNullOrEmpty(body.RefreshToken) ? refreshToken : body.RefreshToken,
            body.IdToken ?? idToken,
            DateTimeOffset.UtcNow.AddSeconds(body.ExpiresIn ?? 300));
    }
}
