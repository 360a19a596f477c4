using Plataforma.Launcher.Core.Api;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Busca versiones nuevas de los juegos instalados en su canal y los actualiza.
/// </summary>
public sealed class GameUpdateService(GameInstaller installer, InstallRegistry registry, ILauncherApi api, GamesOptions options)
{
    private readonly Lock _lock = new();
    private Dictionary<string, string> _available = new(StringComparer.Ordinal);

    /// <summary>Cambió qué juegos tienen actualización.</summary>
    public event Action? Changed;

    /// <summary>Un juego tiene una versión nueva (slug, versión).</summary>
    public event Action<string, string>? UpdateDetected;

    /// <summary>La versión nueva de un juego, o null si está al día.</summary>
    public string? AvailableFor(string slug)
    {
        lock (_lock)
        {
            return _available.GetValueOrDefault(slug);
        }
    }

    /// <summary>Olvida lo encontrado para un juego que se acaba de instalar o desinstalar.</summary>
    public void Forget(string slug)
    {
        lock (_lock)
        {
            _available.Remove(slug);
        }
    }

    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (slug, game) in registry.Installed())
        {
            try
            {
                var release = await api.GetChannelReleaseAsync(slug, game.Channel, cancellationToken);
                if (release.Version != game.Version)
                {
                    found[slug] = release.Version;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Un juego que no se puede consultar ahora no tapa a los demás; se vuelve a mirar en la próxima vuelta.
                if (AvailableFor(slug) is { } known)
                {
                    found[slug] = known;
                }
            }
        }

        Dictionary<string, string> previous;
        lock (_lock)
        {
            previous = _available;
            _available = found;
        }

        foreach (var (slug, version) in found.Where(pair => previous.GetValueOrDefault(pair.Key) != pair.Value))
        {
            UpdateDetected?.Invoke(slug, version);
        }

        if (found.Count != previous.Count || found.Any(pair => previous.GetValueOrDefault(pair.Key) != pair.Value))
        {
            Changed?.Invoke();
        }
    }

    public async Task<InstallOutcome> UpdateAsync(
        string slug,
        TransferControl control,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var folder = registry.FolderFor(slug);
        if (InstalledGame.Load(folder) is not { } installed || installed.Game != slug)
        {
            throw new GameInstallException(GameInstallError.NotInstalled, "El juego no está instalado.");
        }

        var outcome = await installer.InstallOrUpdateAsync(slug, folder, installed.Channel, registry.ParallelDownloads,
            control, progress, cancellationToken);
        Forget(slug);
        Changed?.Invoke();
        return outcome;
    }

    /// <summary>Comprueba al empezar y luego cada <see cref="GamesOptions.UpdateCheckInterval"/>, hasta que se cancela.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await CheckAsync(cancellationToken);
            await Task.Delay(options.UpdateCheckInterval, cancellationToken);
        }
    }
}
