// Stand-in for the platform's servers, for running the launcher on this machine: the OIDC identity server (one test
// user, approved without a password page), the launcher's API, the build store (manifests signed with the test key
// in test-key.pem and their chunks, built at start from games/<slug>/<version>/ with the Plataforma.Updates library)
// and the media host (covers/). Data: data.json, read on each request. Start: see ../README.md.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using Plataforma.Contracts.Catalog;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Library;
using Plataforma.Contracts.Media;
using Plataforma.Contracts.Releases;
using Plataforma.Contracts.Tickets;
using Plataforma.Updates;
using Plataforma.Updates.Chunking;
using Plataforma.Updates.Manifest;

const string KeyId = "stub-test-1";
const string Client = "launcher";
var chunking = new ManifestChunking(64, 256, 1024);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

string here = SourceDir();
var dataJson = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    ReadCommentHandling = JsonCommentHandling.Skip,
    Converters = { new JsonStringEnumConverter() },
};
Data Load() => JsonSerializer.Deserialize<Data>(File.ReadAllBytes(Path.Combine(here, "data.json")), dataJson)!;

using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(here, "test-key.pem")));

// Build store: every games/<slug>/<version>/ folder becomes a signed build in the BuildStorageKeys layout.
string store = Path.Combine(Path.GetTempPath(), "plataforma-stub-store");
if (Directory.Exists(store)) Directory.Delete(store, recursive: true);
var builds = new Dictionary<(string Slug, string Version), (long Size, string Sha256)>();
var chunker = new FastCdcChunker(chunking.Min, chunking.Avg, chunking.Max);
foreach (string versionDir in Directory.GetDirectories(Path.Combine(here, "games")).SelectMany(Directory.GetDirectories))
{
    string slug = Path.GetFileName(Path.GetDirectoryName(versionDir))!, version = Path.GetFileName(versionDir);
    var manifest = BuildManifest.Create(slug, version, "run.sh", chunking, versionDir);
    byte[] json = manifest.ToJson();
    Write(BuildStorageKeys.Manifest(slug, version), json);
    Write(BuildStorageKeys.Signature(slug, version), Encoding.ASCII.GetBytes(ManifestVerifier.Sign(json, KeyId, key)));
    foreach (var file in manifest.Files)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(versionDir, file.Path));
        foreach (var chunk in chunker.Split(new MemoryStream(bytes)))
            Write(BuildStorageKeys.Chunk(chunk.Id), bytes.AsSpan((int)chunk.Offset, chunk.Length).ToArray());
    }

    builds[(slug, version)] = (manifest.Files.Sum(f => f.Size), Convert.ToHexStringLower(SHA256.HashData(json)));
    app.Logger.LogInformation("Build {Slug} {Version}: {Files} ficheros.", slug, version, manifest.Files.Count);
}

void Write(string storeKey, byte[] bytes)
{
    string path = Path.Combine(store, storeKey);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, bytes);
}

// Sign-in state, in memory (a restart of the stand-in ends every session).
var codes = new ConcurrentDictionary<string, (string Challenge, string RedirectUri, DateTimeOffset Expires)>();
var accessTokens = new ConcurrentDictionary<string, DateTimeOffset>();
var refreshTokens = new ConcurrentDictionary<string, byte>();
var added = new ConcurrentDictionary<string, DateTimeOffset>();
var started = DateTimeOffset.UtcNow;

// The chunk delay (data.json chunkDelayMs) slows the store so pause/resume/cancel can be tried by hand.
app.Use(async (c, next) =>
{
    if (c.Request.Path.StartsWithSegments("/store/chunks") && Load().ChunkDelayMs is > 0 and var delay)
    {
        try { await Task.Delay(delay, c.RequestAborted); }
        catch (OperationCanceledException) { return; }
    }

    await next(c);
});
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(store),
    RequestPath = "/store",
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(here, "covers")), RequestPath = "/media" });

// --- Identity (OIDC) ---
app.MapGet("/.well-known/openid-configuration", (HttpContext c) => Results.Json(new
{
    issuer = Base(c),
    authorization_endpoint = Base(c) + "connect/authorize",
    token_endpoint = Base(c) + "connect/token",
    end_session_endpoint = Base(c) + "connect/endsession",
    response_types_supported = new[] { "code" },
    grant_types_supported = new[] { "authorization_code", "refresh_token" },
    code_challenge_methods_supported = new[] { "S256" },
}));

app.MapGet("/connect/authorize", (HttpContext c) =>
{
    var q = c.Request.Query;
    if (!Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect) || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback)
        return Page("Solicitud no válida", "redirect_uri debe ser http en loopback.", 400);

    string? error = q["client_id"] != Client ? "unauthorized_client"
        : q["response_type"] != "code" ? "unsupported_response_type"
        : q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]) ? "invalid_request"
        : null;
    string code = NewToken();
    if (error is null) codes[code] = (q["code_challenge"]!, redirect.AbsoluteUri, DateTimeOffset.UtcNow.AddMinutes(2));
    return Results.Redirect(QueryHelpers.AddQueryString(redirect.AbsoluteUri, new Dictionary<string, string?>
    {
        [error is null ? "code" : "error"] = error ?? code,
        ["state"] = q["state"],
    }));
});

app.MapPost("/connect/token", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    if (f["client_id"] != Client) return OAuthError("invalid_client", 401);
    switch (f["grant_type"].ToString())
    {
        case "authorization_code":
            if (!codes.TryRemove(f["code"].ToString(), out var entry) || entry.Expires < DateTimeOffset.UtcNow
                || entry.RedirectUri != f["redirect_uri"]
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != entry.Challenge)
                return OAuthError("invalid_grant");
            return Issue(c);
        case "refresh_token":
            // Rotation: a refresh token works once; the answer carries its successor.
            return refreshTokens.TryRemove(f["refresh_token"].ToString(), out _) ? Issue(c) : OAuthError("invalid_grant");
        default:
            return OAuthError("unsupported_grant_type");
    }
});

app.MapMethods("/connect/endsession", ["GET", "POST"], () =>
{
    // One test user: ending the session drops every token the stand-in handed out.
    accessTokens.Clear();
    refreshTokens.Clear();
    return Page("Sesión cerrada", "Has cerrado la sesión.");
});

app.MapGet("/Account/Privacy", () =>
{
    var user = Load().User;
    return Page("Privacidad", $"Cuenta de {user.Name} ({user.Email}). Este servidor de prueba no guarda datos personales.");
});

// --- API ---
app.MapGet("/api/launcher/status", (string? channel, string? version) =>
{
    if (!Load().Launcher.TryGetValue(channel ?? "stable", out var launcher)) return Results.NotFound();
    return Results.Ok(new LauncherStatusDto(launcher.Latest, launcher.MinSupported, Older(version, launcher.MinSupported)));
});

var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
{
    string header = ctx.HttpContext.Request.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer ", StringComparison.Ordinal) && accessTokens.TryGetValue(header[7..], out var expires)
        && expires > DateTimeOffset.UtcNow)
        return await next(ctx);
    ctx.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
    return Results.Unauthorized();
});

api.MapGet("/library", (HttpContext c) =>
{
    var d = Load();
    return d.Games.Where(g => Owns(d, g.Slug)).Select(g => new LibraryItemDto(
        Summary(g, c), g.Access == AccessPolicy.Free ? EntitlementSource.Free : EntitlementSource.Grant,
        added.TryGetValue(g.Slug, out var at) ? at : started));
});

api.MapPost("/library/{slug}", (string slug) =>
{
    var game = Load().Games.FirstOrDefault(g => g.Slug == slug);
    if (game is null) return Results.NotFound();
    if (game.Access != AccessPolicy.Free) return Results.StatusCode(403);
    added.TryAdd(slug, DateTimeOffset.UtcNow);
    return Results.NoContent();
});

api.MapGet("/games", (HttpContext c) => Load().Games.Select(g => Summary(g, c)));

api.MapGet("/games/{slug}/channels/{channel}", (string slug, string channel, HttpContext c) =>
{
    var d = Load();
    var game = d.Games.FirstOrDefault(g => g.Slug == slug);
    if (game is null || !game.Channels.TryGetValue(channel, out var version) || !builds.TryGetValue((slug, version), out var build))
        return Results.NotFound();
    if (!Owns(d, slug)) return Results.StatusCode(403);
    return Results.Json(new ChannelReleaseDto(version, 1,
        Base(c) + "store/" + BuildStorageKeys.Manifest(slug, version), Base(c) + "store/" + BuildStorageKeys.Signature(slug, version),
        build.Size, build.Sha256, game.ServerAddress));
});

api.MapPost("/tickets", (IssueTicketRequest request) =>
{
    var d = Load();
    var game = d.Games.FirstOrDefault(g => g.Slug == request.GameSlug);
    if (game is null) return Results.NotFound();
    if (!Owns(d, game.Slug)) return Results.StatusCode(403);
    if (!game.Channels.TryGetValue(request.Channel, out var version) || !builds.ContainsKey((game.Slug, version)))
        return Results.NotFound();
    string? address = string.IsNullOrWhiteSpace(request.ServerAddress) ? game.ServerAddress : request.ServerAddress;
    if (!ServerAddress.IsValid(address)) return Results.BadRequest();
    return Results.Json(new IssuedTicketDto(NewToken(), DateTimeOffset.UtcNow.AddMinutes(5), address!,
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
});

app.Run();

// --- helpers ---
static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/";

static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

static IResult OAuthError(string error, int status = 400) => Results.Json(new { error }, statusCode: status);

static IResult Page(string title, string text, int status = 200) => Results.Content(
    $"<!doctype html><html lang=\"es\"><meta charset=\"utf-8\"><title>{title}</title><h1>{title}</h1><p>{WebUtility.HtmlEncode(text)}</p></html>",
    "text/html; charset=utf-8", statusCode: status);

static bool Older(string? version, string minimum)
{
    static Version? Parse(string? v) => Version.TryParse(v?.Split('-', '+')[0], out var p)
        ? new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0)) : null;
    return Parse(version) is { } current && Parse(minimum) is { } min && current < min;
}

bool Owns(Data d, string slug) => d.User.Owned.Contains(slug) || added.ContainsKey(slug);

IResult Issue(HttpContext c)
{
    var d = Load();
    string access = NewToken(), refresh = NewToken();
    accessTokens[access] = DateTimeOffset.UtcNow.AddSeconds(d.TokenLifetimeSeconds);
    refreshTokens[refresh] = 0;
    return Results.Json(new
    {
        access_token = access,
        token_type = "Bearer",
        expires_in = d.TokenLifetimeSeconds,
        refresh_token = refresh,
        id_token = IdToken(c, d.User, d.TokenLifetimeSeconds),
        scope = "openid profile email offline_access api",
    });
}

// The id_token is a JWT signed (ES256) with the test key; the launcher only reads sub, name and email from it.
string IdToken(HttpContext c, TestUser user, int lifetime)
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "JWT", kid = KeyId }));
    string body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
    {
        iss = Base(c), aud = Client, sub = user.Sub, name = user.Name, email = user.Email, iat = now, exp = now + lifetime,
    }));
    return $"{head}.{body}.{Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes($"{head}.{body}"), HashAlgorithmName.SHA256))}";
}

GameSummaryDto Summary(Game g, HttpContext c) => new(g.Slug, g.Title, g.Description, g.Tags, g.ReleaseDate, g.Access,
    g.Cover is { Count: > 0 } ? new MediaImageDto(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(g.Slug))), g.Cover.Select(file =>
    {
        // Width and height come from the PNG's IHDR chunk (bytes 16..23).
        string path = Path.Combine(here, "covers", file);
        byte[] head = new byte[24];
        using (var s = File.OpenRead(path)) s.ReadExactly(head);
        return new MediaVariantDto(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)),
            "png", Base(c) + "media/" + file, new FileInfo(path).Length);
    }).ToList()) : null);

sealed record Data(int ChunkDelayMs, int TokenLifetimeSeconds, Dictionary<string, LauncherInfo> Launcher, TestUser User, List<Game> Games);
sealed record LauncherInfo(string Latest, string MinSupported);
sealed record TestUser(string Sub, string Name, string Email, List<string> Owned);
sealed record Game(string Slug, string Title, string Description, List<string> Tags, AccessPolicy Access,
    DateTimeOffset? ReleaseDate, List<string>? Cover, Dictionary<string, string> Channels, string? ServerAddress);
