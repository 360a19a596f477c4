using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Plataforma.Contracts.Net;
using Plataforma.Contracts.Releases;
using Plataforma.Launcher.Core.Api;
using Plataforma.Updates;
using Plataforma.Updates.Chunking;
using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Lleva la carpeta de un juego a la versión firmada de su canal: baja manifiesto y firma, los comprueba, reutiliza los
/// fragmentos que ya hay en el equipo, descarga el resto, arma los archivos en <c>.staging</c> y los asienta.
/// </summary>
/// <remarks>
/// El asiento sigue <see cref="InstallSteps"/>: con todo armado se escribe el diario (<c>.staging/commit.json</c>); desde
/// ese momento <see cref="RecoverPending"/> termina el asiento si se corta, y antes de él lo deshace.
/// </remarks>
public sealed class GameInstaller
{
    private const string Staging = ".staging";

    private readonly ILauncherApi _api;
    private readonly HttpClient _downloads;
    private readonly TrustedManifestKeys _keys;
    private readonly TimeProvider _time;
    private readonly ILogger<GameInstaller>? _logger;
    private readonly Action<string>? _onStep;
    private readonly HttpPolicy _policy;

    /// <param name="onStep">Called at each <see cref="InstallSteps"/> step; tests cut a commit there.</param>
    public GameInstaller(
        ILauncherApi api,
        HttpClient downloads,
        TrustedManifestKeys keys,
        GamesOptions options,
        TimeProvider time,
        ILogger<GameInstaller>? logger,
        Action<string>? onStep,
        HttpPolicy policy)
    {
        _api = api;
        _downloads = downloads;
        _keys = keys;
        _time = time;
        _logger = logger;
        _onStep = onStep;
        _policy = policy;
    }

    /// <summary>Instala el juego o lo actualiza a la versión de <paramref name="channel"/>.</summary>
    public Task<InstallOutcome> InstallOrUpdateAsync(
        string slug,
        string folder,
        string channel,
        int parallel,
        TransferControl control,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken) => GuardAsync(async () =>
    {
        RecoverPending(folder);
        var release = await _api.GetChannelReleaseAsync(slug, channel, cancellationToken);
        var (target, store) = await FetchManifestAsync(slug, release, cancellationToken);
        var installed = InstalledGame.Load(folder) is { } game && game.Game == slug ? game : null;
        var diff = BuildDiff.Compute(installed?.Manifest, target);
        if (installed != null && installed.Version == target.Version && installed.Channel == channel &&
            diff.FilesToWrite.Count == 0 && diff.FilesToDelete.Count == 0)
        {
            return new InstallOutcome(target.Version, installed.Version, false, 0, 0, 0, 0);
        }

        return await ApplyAsync(folder, new InstalledGame(slug, target.Version, channel, target), installed,
            installed?.Manifest, diff, store, parallel, control, progress, cancellationToken);
    }, cancellationToken);

    /// <summary>Vuelve a escribir <paramref name="damaged"/> tal como los describe el manifiesto instalado.</summary>
    public Task<InstallOutcome> RepairAsync(
        string folder,
        InstalledGame installed,
        IReadOnlyCollection<ManifestFile> damaged,
        int parallel,
        TransferControl control,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken) => GuardAsync(async () =>
    {
        // The channel release only tells where the build store is: chunks are shared by every version.
        var release = await _api.GetChannelReleaseAsync(installed.Game, installed.Channel, cancellationToken);
        var store = StoreRoot(installed.Game, release);
        // Without the damaged files, the installed manifest makes the diff write exactly those, and the local
        // index only trusts the intact ones.
        var paths = damaged.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        var intact = installed.Manifest with { Files = installed.Manifest.Files.Where(file => !paths.Contains(file.Path)).ToList() };
        var diff = BuildDiff.Compute(intact, installed.Manifest);
        return await ApplyAsync(folder, installed, installed, intact, diff, store, parallel, control, progress,
            cancellationToken);
    }, cancellationToken);

    /// <summary>
    /// Termina un asiento cortado cuyo diario ya estaba escrito, o deshace el que no llegó a escribirlo; los fragmentos
    /// descargados se conservan para la próxima vez.
    /// </summary>
    public static void RecoverPending(string folder)
    {
        var journal = Path.Combine(folder, Staging, "commit.json");
        if (File.Exists(journal))
        {
            Finish(folder, JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(journal))!);
            return;
        }

        RestoreBackups(folder);
    }

    private async Task<InstallOutcome> ApplyAsync(
        string folder,
        InstalledGame next,
        InstalledGame? previous,
        BuildManifest? localSource,
        BuildDiffResult diff,
        Uri store,
        int parallel,
        TransferControl control,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var target = next.Manifest;
        // Every path is judged before anything is written, so a bad one stops the job with the folder untouched.
        foreach (var file in target.Files)
        {
            InstallPaths.Resolve(folder, file.Path);
        }

        InstallPaths.EnsureNoReparsePoints(folder, Path.Combine(folder, Staging, "x"));
        var wanted = diff.ChunksToDownload.ToHashSet(StringComparer.Ordinal);
        var local = localSource is null || wanted.Count == 0
            ? new Dictionary<string, LocalChunk>()
            : LocalChunkIndex.Build(folder, localSource, wanted, target.Chunking, cancellationToken);
        var run = new Run(folder, store, new ProgressTracker(_time, progress, diff.FilesToWrite.Sum(file => file.Size),
            diff.FilesToWrite.Sum(file => file.Chunks.Count)), local);

        await Parallel.ForEachAsync(diff.FilesToWrite,
            new ParallelOptions { MaxDegreeOfParallelism = GamesOptions.ClampParallel(parallel), CancellationToken = cancellationToken },
            async (file, token) =>
            {
                await StageFileAsync(run, file, control, token);
                Step(InstallSteps.StageFile);
            });

        run.Progress.Complete(TransferPhase.Applying);
        Commit(folder, new Journal([.. diff.FilesToWrite.Select(file => file.Path)], [.. diff.FilesToDelete], target.Entrypoint),
            next.ToJson());
        // Committed: the chunk cache has done its job.
        Directory.Delete(Path.Combine(folder, Staging), recursive: true);
        _logger?.LogInformation("{Game} {Version} instalado.", next.Game, next.Version);
        return new InstallOutcome(next.Version, previous?.Version ?? string.Empty, true, run.Downloaded, run.FromCache,
            run.FromLocal.Count, run.BytesDownloaded);
    }

    /// <summary>Arma un archivo en <c>.staging/files</c> fragmento a fragmento y comprueba su SHA-256.</summary>
    private async Task StageFileAsync(Run run, ManifestFile file, TransferControl control, CancellationToken cancellationToken)
    {
        var path = InstallPaths.Resolve(Path.Combine(run.Folder, Staging, "files"), file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            foreach (var id in file.Chunks)
            {
                await control.WaitIfPausedAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                var bytes = await ChunkAsync(run, id, cancellationToken);
                hash.AppendData(bytes);
                await stream.WriteAsync(bytes, cancellationToken);
                run.Progress.Report(TransferPhase.Downloading, doneBytes: bytes.Length, doneChunks: 1);
            }
        }

        if (new FileInfo(path).Length != file.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
        {
            throw new GameInstallException(GameInstallError.ChunkCorrupt,
                "Un archivo descargado no coincide con el manifiesto. Vuelve a intentarlo.");
        }
    }

    /// <summary>Un fragmento: del archivo instalado si sigue intacto, si no de la caché de <c>.staging</c> o de la red.</summary>
    private async Task<byte[]> ChunkAsync(Run run, string id, CancellationToken cancellationToken)
    {
        if (run.Local.TryGetValue(id, out var local) && ReadLocal(local) is { } bytes && ChunkId.Compute(bytes) == id)
        {
            run.FromLocal.TryAdd(id, 0);
            return bytes;
        }

        // One fetch per chunk, however many files share it.
        await run.Fetches.GetOrAdd(id, _ => new(() => FetchAsync(run, id, cancellationToken))).Value;
        return await File.ReadAllBytesAsync(run.CachePath(id), cancellationToken);
    }

    private static byte[]? ReadLocal(LocalChunk chunk)
    {
        try
        {
            using var stream = new FileStream(chunk.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Position = chunk.Offset;
            var bytes = new byte[chunk.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // se descarga
        }
    }

    private async Task FetchAsync(Run run, string id, CancellationToken cancellationToken)
    {
        var path = run.CachePath(id);
        if (File.Exists(path) && ChunkId.Compute(await File.ReadAllBytesAsync(path, cancellationToken)) == id)
        {
            Interlocked.Increment(ref run.FromCache);
            return;
        }

        var bytes = await GetBytesAsync(new Uri(run.Store, BuildStorageKeys.Chunk(id)), cancellationToken);
        run.Progress.Report(TransferPhase.Downloading, networkBytes: bytes.Length);
        if (ChunkId.Compute(bytes) != id)
        {
            throw new GameInstallException(GameInstallError.ChunkCorrupt,
                "Un fragmento descargado está dañado. Vuelve a intentarlo.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllBytesAsync(tmp, bytes, cancellationToken);
        File.Move(tmp, path, overwrite: true);
        Interlocked.Increment(ref run.Downloaded);
        Interlocked.Add(ref run.BytesDownloaded, bytes.Length);
    }

    /// <summary>Manifiesto y firma de la versión: hash contra la Api, firma contra las llaves de confianza.</summary>
    private async Task<(BuildManifest Manifest, Uri Store)> FetchManifestAsync(
        string slug, ChannelReleaseDto release, CancellationToken cancellationToken)
    {
        if (_keys.Count == 0)
        {
            throw new GameInstallException(GameInstallError.NoTrustedKeys,
                "El launcher no tiene llaves de firma configuradas y no puede instalar juegos.");
        }

        var store = StoreRoot(slug, release);
        var json = await GetBytesAsync(Allowed(release.ManifestUrl), cancellationToken);
        var signature = System.Text.Encoding.UTF8.GetString(await GetBytesAsync(Allowed(release.SignatureUrl), cancellationToken)).Trim();
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(json)), release.ManifestSha256, StringComparison.OrdinalIgnoreCase) ||
            _keys.Verify(json, signature) != ManifestVerificationResult.Valid)
        {
            throw Rejected();
        }

        BuildManifest manifest;
        try
        {
            manifest = BuildManifest.Parse(json);
        }
        catch (FormatException ex)
        {
            throw Rejected(ex);
        }

        return manifest.Game == slug && manifest.Version == release.Version ? (manifest, store) : throw Rejected();
    }

    /// <summary>La raíz del almacén de builds: la URL del manifiesto sin su clave.</summary>
    private Uri StoreRoot(string slug, ChannelReleaseDto release)
    {
        var manifest = Allowed(release.ManifestUrl).AbsoluteUri;
        var key = BuildStorageKeys.Manifest(slug, release.Version);
        return manifest.EndsWith("/" + key, StringComparison.Ordinal)
            ? new Uri(manifest[..^key.Length])
            : throw Rejected();
    }

    private Uri Allowed(string url) => _policy.TryAllow(url, out var uri)
        ? uri!
        : throw new GameInstallException(GameInstallError.ManifestRejected,
            "La dirección de descarga de la actualización no está permitida.");

    private async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        if (!_policy.IsAllowed(uri))
        {
            throw new GameInstallException(GameInstallError.Network, "La dirección de descarga no está permitida.");
        }

        using var response = await _downloads.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Redirects are not followed: they end here as any other failed answer.
            throw new HttpRequestException(null, null, response.StatusCode);
        }

        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private void Commit(string folder, Journal journal, byte[] state)
    {
        var staging = Path.Combine(folder, Staging);
        WriteAtomic(Path.Combine(staging, "state.json"), state);
        // From here on the commit is decided: RecoverPending finishes it.
        WriteAtomic(Path.Combine(staging, "commit.json"), JsonSerializer.SerializeToUtf8Bytes(journal));
        try
        {
            foreach (var path in journal.Place.Concat(journal.Delete))
            {
                var target = Target(folder, path);
                if (File.Exists(target))
                {
                    MoveTo(target, InstallPaths.Resolve(Path.Combine(staging, "backup"), path));
                    Step(InstallSteps.CommitBackup);
                }
            }

            foreach (var path in journal.Place)
            {
                MoveTo(InstallPaths.Resolve(Path.Combine(staging, "files"), path), Target(folder, path));
                Step(InstallSteps.CommitPlace);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file in use: the old version is put back and the commit forgotten, then the failure goes on.
            _logger?.LogWarning("No se pudo asentar la instalación ({Error}); se deshace.", ex.GetType().Name);
            foreach (var path in journal.Place)
            {
                if (!File.Exists(InstallPaths.Resolve(Path.Combine(staging, "files"), path)) &&
                    !File.Exists(InstallPaths.Resolve(Path.Combine(staging, "backup"), path)))
                {
                    File.Delete(Target(folder, path));
                }
            }

            File.Delete(Path.Combine(staging, "commit.json"));
            RestoreBackups(folder);
            throw;
        }

        Step(InstallSteps.CommitState);
        Finish(folder, journal);
    }

    /// <summary>Completa un asiento decidido; puede repetirse sin daño.</summary>
    private static void Finish(string folder, Journal journal)
    {
        var staging = Path.Combine(folder, Staging);
        foreach (var path in journal.Place)
        {
            var staged = InstallPaths.Resolve(Path.Combine(staging, "files"), path);
            if (File.Exists(staged))
            {
                MoveTo(staged, Target(folder, path));
            }
        }

        foreach (var path in journal.Delete)
        {
            File.Delete(Target(folder, path));
        }

        var entrypoint = Target(folder, journal.Entrypoint);
        if (!OperatingSystem.IsWindows() && File.Exists(entrypoint))
        {
            // Without the execute bit Play could not start it.
            File.SetUnixFileMode(entrypoint, File.GetUnixFileMode(entrypoint) | UnixFileMode.UserExecute);
        }

        // The state goes last: until it is written the game does not count as this version.
        var state = Path.Combine(staging, "state.json");
        if (File.Exists(state))
        {
            MoveTo(state, Target(folder, InstalledGame.StateFile, reserved: true));
        }

        File.Delete(Path.Combine(staging, "commit.json"));
        DeleteIfExists(Path.Combine(staging, "backup"));
        DeleteIfExists(Path.Combine(staging, "files"));
    }

    /// <summary>Sin diario no hubo asiento: se devuelve lo respaldado y se tira lo armado.</summary>
    private static void RestoreBackups(string folder)
    {
        var backup = Path.Combine(folder, Staging, "backup");
        if (Directory.Exists(backup))
        {
            foreach (var file in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
            {
                MoveTo(file, Target(folder, Path.GetRelativePath(backup, file).Replace('\\', '/')));
            }
        }

        DeleteIfExists(backup);
        DeleteIfExists(Path.Combine(folder, Staging, "files"));
    }

    private static string Target(string folder, string path, bool reserved = false)
    {
        var target = InstallPaths.Resolve(folder, path, reserved);
        InstallPaths.EnsureNoReparsePoints(folder, target);
        return target;
    }

    private static void MoveTo(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(source, destination, overwrite: true);
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static void DeleteIfExists(string directory)
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private void Step(string step) => _onStep?.Invoke(step);

    /// <summary>Turns the failures of the network and the disk into the error the player reads.</summary>
    private static async Task<T> GuardAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken)
    {
        try
        {
            return await work();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new GameInstallException(GameInstallError.NotFound, "No se encontró esta versión del juego.", ex);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new GameInstallException(GameInstallError.NoAccess, "No tienes acceso a este juego.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new GameInstallException(GameInstallError.Network, "No se pudo descargar. Revisa la conexión e inténtalo de nuevo.", ex);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the player's cancel.
            throw new GameInstallException(GameInstallError.Network, "La descarga tardó demasiado. Inténtalo de nuevo.", ex);
        }
        catch (IOException ex) when (ex.HResult is 28 or unchecked((int)0x80070070) or unchecked((int)0x80070027))
        {
            throw new GameInstallException(GameInstallError.InsufficientDiskSpace, "No hay espacio suficiente en el disco.", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new GameInstallException(GameInstallError.FileInUse,
                "No se pudieron escribir los archivos del juego. Cierra el juego si está abierto e inténtalo de nuevo.", ex);
        }
    }

    private static GameInstallException Rejected(Exception? inner = null) => new(GameInstallError.ManifestRejected,
        "La actualización no es válida y fue bloqueada.", inner);

    /// <summary>Lo que el diario guarda: qué se coloca, qué se borra y qué se hace ejecutable.</summary>
    private sealed record Journal(string[] Place, string[] Delete, string Entrypoint);

    /// <summary>El estado de una instalación en curso, compartido por sus trabajadores.</summary>
    private sealed class Run(string folder, Uri store, ProgressTracker progress, Dictionary<string, LocalChunk> local)
    {
        public string Folder { get; } = folder;
        public Uri Store { get; } = store;
        public ProgressTracker Progress { get; } = progress;
        public Dictionary<string, LocalChunk> Local { get; } = local;
        public ConcurrentDictionary<string, Lazy<Task>> Fetches { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, byte> FromLocal { get; } = new(StringComparer.Ordinal);
        public int Downloaded;
        public int FromCache;
        public long BytesDownloaded;

        public string CachePath(string id) => Path.Combine(Folder, Staging, "chunks", id + ".bin");
    }
}
