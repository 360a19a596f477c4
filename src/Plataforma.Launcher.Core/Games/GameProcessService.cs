using System.Security.Cryptography;
using Plataforma.Contracts.Launcher;
using Plataforma.Launcher.Core.Api;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Ipc;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Lanza los juegos instalados. La sesión nace aquí, en el Core: se genera un
/// pipe por ejecución y se lanza el proceso conocido con el nombre de ese pipe
/// como argumento.
/// </summary>
public sealed class GameProcessService : IGameIpcBackend, IAsyncDisposable
{
    /// <summary>Se emite cuando cambia si un juego está ejecutándose.</summary>
    public event Action<string>? StateChanged;

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Session> _running = new(StringComparer.Ordinal);

    private readonly InstallRegistry _registry;
    private readonly IProcessLauncher _processes;
    private readonly ILauncherApi _api;
    private readonly Func<UserInfo> _currentUser;
    private readonly string _launcherVersion;

    public GameProcessService(
        InstallRegistry registry,
        IProcessLauncher processes,
        ILauncherApi api,
        Func<UserInfo> currentUser,
        string launcherVersion)
    {
        _registry = registry;
        _processes = processes;
        _api = api;
        _currentUser = currentUser;
        _launcherVersion = launcherVersion;
    }

    string IGameIpcBackend.LauncherVersion => _launcherVersion;

    UserInfo IGameIpcBackend.CurrentUser => _currentUser();

    public bool IsRunning(string slug)
    {
        lock (_lock)
        {
            return _running.ContainsKey(slug);
        }
    }

    /// <summary>
    /// Lanza el juego instalado y devuelve al proceso en ejecución.
    /// </summary>
    public async Task<LaunchedGame> LaunchAsync(string slug)
    {
        var folder = _registry.FolderFor(slug);
        var invalid = InstallPaths.ValidateFolder(folder);
        if (invalid is not null)
            throw new GameInstallException(GameInstallError.InvalidPath, invalid);

        // Pending install work is recovered before the install record is read, so the launch sees
        // a finished install.
        GameInstaller.RecoverPending(folder);

        var installed = InstalledGame.Load(folder);
        // A folder holding a different game counts as not installed.
        if (installed is null || installed.Game != slug)
            throw new GameInstallException(GameInstallError.NotInstalled, "El juego no está instalado.");

        var executable = InstallPaths.ResolveExecutable(folder, installed.Manifest.Entrypoint);
        if (!File.Exists(executable))
            throw new GameInstallException(GameInstallError.NotInstalled, "Falta el ejecutable del juego. Verifica los archivos.");

        var pipeName = NewPipeName();

        // server_address es opcional: ausente, el juego se conecta con
        // la dirección de siempre.
        var serverAddress = await TryGetServerAddressAsync(slug, installed.Channel);

        var server = new LauncherPipeServer(
            pipeName,
            new GameIpcSession(slug, installed.Version, installed.Channel, serverAddress),
            this);

        // The slug is reserved before the process starts, so two concurrent launches of one game
        // cannot both pass the running check.
        var session = new Session(server);
        lock (_lock)
        {
            // Nada dentro del candado espera; el proceso se arranca fuera.
            if (_running.ContainsKey(slug))
                throw new GameInstallException(GameInstallError.GameRunning, "El juego ya está en ejecución.");
            _running[slug] = session;
        }

        try
        {
            server.Start();
            session.Process = _processes.Start(executable, new[] { $"{LauncherIpc.PipeArgumentName}={pipeName}" }, folder);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed start goes through the normal cleanup, which frees the slug for another
            // launch and disposes the pipe server.
            await EndAsync(slug, session);
            throw new GameInstallException(GameInstallError.Failed, "No se pudo iniciar el juego.", ex);
        }

        StateChanged?.Invoke(slug);
        var process = session.Process;
        // The exit watcher runs in the background so the launch returns at once. Cancelling Exit
        // on dispose makes the wait stop, and the same cleanup then runs.
        _ = Task.Run(async () =>
        {
            try
            {
                // A process that is already gone or was cancelled ends in the same cleanup as a
                // normal exit, so the slug is always released.
                await process.WaitForExitAsync(session.Exit.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
            {
            }

            await EndAsync(slug, session);
            StateChanged?.Invoke(slug);
        });

        return new LaunchedGame(slug, process.Id, pipeName);
    }

    /// <summary>
    /// La dirección del servidor del canal. Best-effort: si la API falla
    /// o no responde en cinco segundos, se devuelve null.
    /// </summary>
    private async Task<string?> TryGetServerAddressAsync(string slug, string channel)
    {
        // The server address must not hold up the launch by more than five seconds. Any failure
        // other than out of memory yields null.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var release = await _api.GetChannelReleaseAsync(slug, channel, timeout.Token);
            // A blank address is treated the same as a missing one.
            return string.IsNullOrWhiteSpace(release.ServerAddress) ? null : release.ServerAddress;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Avisa al juego en ejecución de que hay una actualización pendiente.
    /// </summary>
    public async Task NotifyUpdateRequiredAsync(string slug, string version)
    {
        // Only the lookup is done under the lock, so publishing never waits while holding it.
        Session? session;
        lock (_lock)
        {
            _running.TryGetValue(slug, out session);
        }

        if (session is not null)
            await session.Server.PublishAsync(LauncherIpc.Events.UpdateRequired, version);
    }

    async Task<Plataforma.Contracts.Tickets.IssuedTicketDto> IGameIpcBackend.RequestTicketAsync(
        string slug, string? serverAddress, string channel, CancellationToken cancellationToken)
        => await _api.RequestTicketAsync(slug, serverAddress, channel, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        Session[] all;
        lock (_lock)
        {
            // Take a snapshot and clear the table under the lock, then tear down outside it,
            // because the disposal calls are awaited.
            all = _running.Values.ToArray();
            _running.Clear();
        }

        foreach (var session in all)
        {
            // Cancel first so each exit watcher stops waiting before its server is disposed.
            await session.Exit.CancelAsync();
            await session.Server.DisposeAsync();
            session.Process?.Dispose();
        }
    }

    /// <summary>
    /// Saca al juego del registro y corta su sesión. Único camino, llegue el
    /// fin del juego, su caída o un fallo de arranque.
    /// </summary>
    private async Task EndAsync(string slug, Session session)
    {
        lock (_lock)
        {
            // Remove the entry only if it is still this session, so a late cleanup from an earlier
            // run never unregisters a newer launch of the same slug.
            if (_running.TryGetValue(slug, out var current) && ReferenceEquals(current, session))
                _running.Remove(slug);
        }

        await session.Server.DisposeAsync();
        session.Process?.Dispose();
    }

    /// <summary>
    /// Sixteen random bytes give 32 lowercase hex characters, so every name is "plat-" plus 32
    /// characters (37 in all) and cannot be guessed by another process.
    /// </summary>
    private static string NewPipeName()
        => "plat-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private sealed class Session(LauncherPipeServer server)
    {
        public LauncherPipeServer Server { get; } = server;

        public IGameProcess? Process { get; set; }

        public CancellationTokenSource Exit { get; } = new();
    }
}
