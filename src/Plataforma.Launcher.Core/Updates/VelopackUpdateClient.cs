using System.Reflection;
using Velopack;

namespace Plataforma.Launcher.Core.Updates;

/// <summary>Actualizaciones del launcher con el UpdateManager de Velopack sobre una fuente (URL o carpeta).</summary>
public sealed class VelopackUpdateClient : IUpdateClient
{
    private readonly string _source;
    private readonly UpdateManager _manager;

    public VelopackUpdateClient(string source)
    {
        _source = source;
        _manager = new UpdateManager(source);
    }

    public bool IsInstalled => _manager.IsInstalled;

    public string CurrentVersion => _manager.CurrentVersion?.ToString() ?? AssemblyVersion();

    /// <summary>La versión del ensamblado que está corriendo, sin los metadatos de compilación (+sha).</summary>
    public static string AssemblyVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(VelopackUpdateClient).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3)
            ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }

    public async Task<PendingUpdate?> CheckAsync(string channel, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var info = await Manager(channel).CheckForUpdatesAsync().ConfigureAwait(false);
        return info is null ? null : new PendingUpdate(info.TargetFullRelease.Version.ToString(), channel, info);
    }

    public Task DownloadAsync(PendingUpdate update, Action<int> progress, CancellationToken cancellationToken) =>
        Manager(update.Channel).DownloadUpdatesAsync(Info(update), progress, cancellationToken);

    public void ApplyAndRestart(PendingUpdate update) =>
        Manager(update.Channel).ApplyUpdatesAndRestart(Info(update).TargetFullRelease);

    private UpdateManager Manager(string channel) =>
        new(_source, new UpdateOptions { ExplicitChannel = channel });

    private static UpdateInfo Info(PendingUpdate update) =>
        update.Info ?? throw new InvalidOperationException("La actualización no viene de Velopack.");
}
