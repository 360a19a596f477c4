/*
 * Serves a signed build store from memory and builds a real GameManager over it, so the pipeline
 * tests run install, update, verify and uninstall end to end. Publish chunks and signs a version
 * into Blobs and points FakeApi at it; the Store handler answers the installer's HTTP requests
 * from Blobs and logs each key in Requests. CutAt, CutInUse and ChunkGate are read while a job
 * runs, so tests set them before or during a job to break a step or hold chunk downloads. Each
 * harness owns a temporary root that DisposeAsync deletes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Net;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Settings;
using Plataforma.Tests.App;
using Plataforma.Updates;
using Plataforma.Updates.Chunking;
using Plataforma.Updates.Manifest;

namespace Plataforma.Tests.Core;

/// <summary>
/// A signed build store served from memory, and the GameManager joined as LauncherHost joins it.
/// </summary>
internal sealed class GameHarness : IAsyncDisposable
{
    public const string Slug = "demo";
    private const string Base = "https://store.test/";
    /// <summary>
    /// Minimum, average and maximum chunk sizes; Publish splits files with the same values it
    /// writes into the manifest.
    /// </summary>
    private static readonly ManifestChunking Chunking = new(64, 256, 1024);
    /// <summary>
    /// Per-harness signing key; its public half is trusted only when trustKey is true.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public GameHarness(bool trustKey = true, int parallel = 4, IProcessLauncher? launcher = null)
    {
        // A 50 ms update-check interval lets the update loop test see several checks within a
        // short delay.
        var options = new LauncherOptions
        {
            Games = { InstallRoot = Path.Combine(Root, "games"), UpdateCheckInterval = TimeSpan.FromMilliseconds(50) }
        };
        if (trustKey)
        {
            options.TrustedManifestKeys["test"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
        }

        // Root is already set here because property initializers run before the constructor body.
        var settings = new JsonSettingsStore(Root);
        // Parallel downloads are saved before the registry and installer are built from these
        // settings.
        settings.Save(new LauncherSettings { ParallelDownloads = parallel });
        var registry = new InstallRegistry(Root, options, settings);
        var api = Api;
        // The step hook throws when the installer reaches the step named in CutAt: an IOException
        // when CutInUse is set, otherwise an InvalidOperationException.
        var installer = new GameInstaller(api, new HttpClient(new Store(this)), new TrustedManifestKeys(options.TrustedManifestKeys),
            options.Games, TimeProvider.System, null, step => { if (step == CutAt) throw CutInUse ? new IOException(step) : new InvalidOperationException(step); },
            HttpPolicy.Strict);
        var processes = new GameProcessService(registry, launcher ?? new SystemProcessLauncher(), api, () => null!, "1.0.0");
        Updates = new GameUpdateService(installer, registry, api, options.Games);
        Games = new GameManager(new InstallService(installer, registry, options.Games),
            Updates, new VerifyService(installer, registry),
            new UninstallService(registry, processes.IsRunning), processes, registry, options.Games);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("games-").FullName;
    /// <summary>
    /// Matches the games install root joined with the slug.
    /// </summary>
    public string Folder => Path.Combine(Root, "games", Slug);
    public GameManager Games { get; }
    public GameUpdateService Updates { get; }
    public ConcurrentDictionary<string, byte[]> Blobs { get; } = new();
    public ConcurrentQueue<string> Requests { get; } = new();
    public FakeApi Api { get; } = new();
    public string? CutAt { get; set; }
    public bool CutInUse { get; set; }
    public Func<CancellationToken, Task>? ChunkGate { get; set; }
    /// <summary>
    /// Chunk fetches only, taken from the logged keys in request order.
    /// </summary>
    public string[] ChunkRequests => Requests.Where(key => key.StartsWith("chunks/")).ToArray();

    public static byte[] Bytes(int seed, int length)
    {
        var bytes = new byte[length];
        // Seeded, so the same seed and length always give the same bytes, which lets V1() be
        // rebuilt and compared.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>Builds, chunks and signs a version from <paramref name="files"/> and points the channel at it.</summary>
    public BuildManifest Publish(string version, Dictionary<string, byte[]> files,
        Func<string, string>? beforeSigning = null, Func<string, string>? afterSigning = null)
    {
        var source = Path.Combine(Root, "src", version);
        var chunker = new FastCdcChunker(Chunking.Min, Chunking.Avg, Chunking.Max);
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            File.WriteAllBytes(Path.Combine(source, path), bytes);
            // Each chunk is stored under its id as a slice of its file; identical chunks in two
            // versions share a key, which is what lets an update skip unchanged data.
            foreach (var chunk in chunker.Split(new MemoryStream(bytes)))
            {
                Blobs[BuildStorageKeys.Chunk(chunk.Id)] = bytes[(int)chunk.Offset..(int)(chunk.Offset + chunk.Length)];
            }
        }

        var manifest = BuildManifest.Create(Slug, version, "game.sh", Chunking, source);
        // beforeSigning edits the JSON that is then signed, so the signature still matches;
        // afterSigning edits it after signing, so it no longer does.
        var json = Encoding.UTF8.GetBytes((beforeSigning ?? (text => text))(Encoding.UTF8.GetString(manifest.ToJson())));
        var signature = ManifestVerifier.Sign(json, "test", _key);
        json = Encoding.UTF8.GetBytes((afterSigning ?? (text => text))(Encoding.UTF8.GetString(json)));
        Blobs[BuildStorageKeys.Manifest(Slug, version)] = json;
        Blobs[BuildStorageKeys.Signature(Slug, version)] = Encoding.UTF8.GetBytes(signature);
        // The release's size is the sum of the file lengths, and its hash is taken over the final
        // JSON after afterSigning, so it always matches the manifest actually served.
        Api.Release = new(version, 1, Base + BuildStorageKeys.Manifest(Slug, version), Base + BuildStorageKeys.Signature(Slug, version),
            files.Values.Sum(bytes => (long)bytes.Length), Convert.ToHexStringLower(SHA256.HashData(json)));
        return manifest;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms for up to 500 tries, about 10 seconds, then asserts the condition so a
        // timeout fails the test.
        for (var i = 0; !condition() && i < 500; i++)
        {
            await Task.Delay(20);
        }

        Assert.True(condition());
    }

    public async Task<DownloadJob> RunAsync(DownloadJob job)
    {
        await Until(() => !job.IsActive);
        return job;
    }

    /// <summary>The game folder, outside its managed areas, holds exactly <paramref name="files"/>.</summary>
    public void AssertFolderHolds(Dictionary<string, byte[]> files)
    {
        // Paths are made relative with forward slashes, and the .plataforma and .staging areas are
        // skipped.
        var found = Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(Folder, path).Replace('\\', '/'))
            .Where(path => !path.StartsWith(".plataforma/") && !path.StartsWith(".staging/"))
            .Order().ToArray();
        Assert.Equal(files.Keys.Order().ToArray(), found);
        Assert.All(files, pair => Assert.Equal(pair.Value, File.ReadAllBytes(Path.Combine(Folder, pair.Key))));
    }

    public async ValueTask DisposeAsync()
    {
        // The game manager is disposed before the temporary root is deleted with everything in it.
        await Games.DisposeAsync();
        _key.Dispose();
        Directory.Delete(Root, recursive: true);
    }

    private sealed class Store(GameHarness harness) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The blob key is the URL path without its leading slash.
            var key = request.RequestUri!.AbsolutePath.TrimStart('/');
            harness.Requests.Enqueue(key);
            // Only chunk requests wait on ChunkGate, and with the request's token, so a paused or
            // cancelled job can stop waiting.
            if (key.StartsWith("chunks/") && harness.ChunkGate is { } gate)
            {
                await gate(cancellationToken);
            }

            // Unknown keys answer 404, which the missing-build case relies on.
            return harness.Blobs.TryGetValue(key, out var bytes)
                ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new(HttpStatusCode.NotFound);
        }
    }
}
