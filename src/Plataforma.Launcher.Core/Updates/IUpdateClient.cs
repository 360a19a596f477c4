/*
 * Defines how to find a pending update on a named channel, download it while reporting integer
 * progress, then apply it and restart, with the result of CheckAsync passed to the later calls.
 */
namespace Plataforma.Launcher.Core.Updates;

public interface IUpdateClient
{
    bool IsInstalled { get; }

    string CurrentVersion { get; }

    Task<PendingUpdate?> CheckAsync(string channel, CancellationToken cancellationToken);

    Task DownloadAsync(PendingUpdate update, Action<int> progress, CancellationToken cancellationToken);

    void ApplyAndRestart(PendingUpdate update);
}
