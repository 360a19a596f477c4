/*
 * Tests `TokenManager` against a fake identity server that answers OIDC discovery and the
 * refresh-token grant, with refresh tokens kept in a `DpapiTokenStore` in a temporary folder. The
 * cases cover restoring a session, rotating the refresh token, retrying after a network error but
 * not after a rejection, and ending the session when a refresh is refused. Two HTTP handlers are
 * also checked: `AuthenticatedHandler` resends once with a fresh token after a 401, and
 * `HttpPolicyHandler` stops plain HTTP to hosts that are not approved before it reaches the
 * network.
 */
using System.Buffers.Text;
using System.Net;
using System.Text;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Api;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Tokens;

namespace Plataforma.Tests.Core;

public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own token folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("session-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Restores_from_stored_token_and_refused_refresh_ends_session()
    {
        var store = new DpapiTokenStore(_dir);
        await store.SaveRefreshTokenAsync("r1", default);
        // Refreshing with r1 succeeds and rotates the token to r2; any other refresh token gets
        // invalid_grant.
        var identity = new FakeIdentity(form => form["refresh_token"] == "r1"
            ? Json(HttpStatusCode.OK, $$"""{"access_token":"a1","refresh_token":"r2","id_token":"{{IdToken("u1", "Ana")}}","expires_in":3600}""")
            : Json(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}"""));
        var tokens = Manager(identity, store);
        var ended = 0;
        tokens.SessionEnded += () => ended++;

        Assert.True(await tokens.TryRestoreSessionAsync(default));
        // The user comes from the id_token's sub and name claims; the email is null because the
        // token has none.
        Assert.Equal(new UserInfo("u1", "Ana", null!), tokens.CurrentUser);
        // The rotated refresh token replaces the stored one.
        Assert.Equal("r2", await store.LoadRefreshTokenAsync(default));
        Assert.Equal("a1", await tokens.GetAccessTokenAsync(default));
        // A rejection of a token that is no longer current does not refresh.
        Assert.Equal("a1", await tokens.RefreshAfterRejectionAsync("old", default));
        // Only the restore called the token endpoint; the access-token read and the stale
        // rejection were answered from the cached a1.
        Assert.Equal(1, identity.TokenCalls);

        // Rejecting the current a1 makes the manager try r2, which is refused; this ends the
        // session once, clears the user and token, and deletes the stored refresh token, so a
        // later restore finds nothing.
        await Assert.ThrowsAsync<SessionExpiredException>(() => tokens.RefreshAfterRejectionAsync("a1", default));
        Assert.Equal(1, ended);
        Assert.Null(tokens.CurrentUser);
        Assert.Null(await tokens.GetAccessTokenAsync(default));
        Assert.Null(await store.LoadRefreshTokenAsync(default));
        Assert.False(await tokens.TryRestoreSessionAsync(default));
    }

    [Fact]
    public async Task Restore_retries_a_network_failure_but_not_a_rejection()
    {
        var store = new DpapiTokenStore(_dir);
        await store.SaveRefreshTokenAsync("r1", default);
        // The first refresh with r1 throws a network error, and the next one succeeds.
        var failures = 1;
        var identity = new FakeIdentity(form => form["refresh_token"] != "r1"
            ? Json(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""")
            : failures-- > 0
                ? throw new HttpRequestException("red caída")
                : Json(HttpStatusCode.OK, $$"""{"access_token":"a1","id_token":"{{IdToken("u1", "Ana")}}","expires_in":3600}"""));

        Assert.True(await Manager(identity, store).TryRestoreSessionAsync(default));
        // Two calls: the failed attempt and its retry.
        Assert.Equal(2, identity.TokenCalls);

        await store.SaveRefreshTokenAsync("gone", default);
        // invalid_grant for "gone" is not retried: one more call, then the stored token is
        // removed.
        Assert.False(await Manager(identity, store).TryRestoreSessionAsync(default));
        Assert.Equal(3, identity.TokenCalls);
        Assert.Null(await store.LoadRefreshTokenAsync(default));
    }

    [Fact]
    public async Task Authenticated_handler_retries_once_after_401()
    {
        var identity = new FakeIdentity(form => form["refresh_token"] == "r1"
            ? Json(HttpStatusCode.OK, """{"access_token":"a2","expires_in":3600}""")
            : Json(HttpStatusCode.BadRequest, "{}"));
        var tokens = Manager(identity, new DpapiTokenStore(_dir));
        // a1 is valid for an hour, so only the 401 from the API can cause a refresh.
        await tokens.StartSessionAsync(new TokenSet("a1", "r1", null, DateTimeOffset.UtcNow.AddHours(1)), default);
        var seen = new List<string>();
        // The fake API accepts only a2 and records the token and body of each attempt.
        var api = new Handler(async request =>
        {
            seen.Add($"{request.Headers.Authorization?.Parameter} {await request.Content!.ReadAsStringAsync()}");
            return new HttpResponseMessage(request.Headers.Authorization?.Parameter == "a2"
                ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);
        });
        using var http = new HttpClient(new AuthenticatedHandler(tokens) { InnerHandler = api });

        using var first = await http.PostAsync("https://api.test/x", new StringContent("body"));
        using var second = await http.PostAsync("https://api.test/x", new StringContent("body"));

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        // The first request goes out with a1, gets 401, and is resent with a2 and the same body,
        // so the content must be sent twice; the second request uses a2 directly, leaving one
        // token call in all.
        Assert.Equal(["a1 body", "a2 body", "a2 body"], seen);
        Assert.Equal(1, identity.TokenCalls);
    }

    [Fact]
    public async Task Policy_handler_refuses_plain_http_to_public_host()
    {
        var calls = 0;
        // build01 is listed as an approved internal host, so plain HTTP to it is allowed.
        var policy = LauncherHttpPolicy.FromOptions(new LauncherOptions { ApprovedInternalHosts = ["build01"] });
        using var http = new HttpClient(new HttpPolicyHandler(policy, new Handler(_ =>
        {
            calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        })));

        // Plain HTTP to a public host is refused with HttpRequestException before the inner
        // handler runs.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("http://example.com/a.png"));
        Assert.Equal(0, calls);
        (await http.GetAsync("http://build01/a.png")).Dispose();
        (await http.GetAsync("https://example.com/a.png")).Dispose();
        // Plain HTTP to the approved host and HTTPS to the public host both reach the inner
        // handler.
        Assert.Equal(2, calls);
    }

    private static TokenManager Manager(FakeIdentity identity, ITokenStore store)
    {
        // Discovery and the token manager share one client over the fake identity handler.
        var http = new HttpClient(identity);
        var options = new LauncherOptions { IdentityUri = new Uri("https://id.test/") };
        return new TokenManager(http, new OidcDiscovery(http, options), store);
    }

    /// <summary>
    /// Builds a three-segment token whose middle segment is base64url JSON with sub and name.
    /// </summary>
    private static string IdToken(string sub, string name) =>
        "e30." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"sub":"{{sub}}","name":"{{name}}"}""")) + ".sig";

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            send(request);
    }

    /// <summary>Identity: discovery plus a token endpoint answering each refresh_token form.</summary>
    private sealed class FakeIdentity(Func<Dictionary<string, string>, HttpResponseMessage> token) : HttpMessageHandler
    {
        public int TokenCalls { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Discovery requests are answered with fixed endpoints and are not counted as token
            // calls.
            if (request.RequestUri!.AbsolutePath == "/.well-known/openid-configuration")
            {
                return Json(HttpStatusCode.OK,
                    """{"authorization_endpoint":"https://id.test/authorize","token_endpoint":"https://id.test/token","end_session_endpoint":"https://id.test/logout"}""");
            }

            TokenCalls++;
            // Splits the form-encoded body into name-value pairs and URL-decodes each value.
            var form = (await request.Content!.ReadAsStringAsync(cancellationToken)).Split('&')
                .Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            // Every request to the token endpoint must use the refresh_token grant.
            Assert.Equal("refresh_token", form["grant_type"]);
            return token(form);
        }
    }
}
