/*
 * Exercises `SelfUpdateService` with a fake update client and `FakeApi`. The service reads the
 * channel from a delegate and the installed version from the client, sends both to the status API,
 * and raises `Changed` on each state change. One test shows that a version below the minimum marks
 * an update as required, but running the update does nothing when the launcher is not installed.
 * The other records each `Changed` call to check the order of states and download progress, and
 * then that applying hands the pending update back to the client.
 */
using Plataforma.Contracts.Launcher;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Tests.App;

namespace Plataforma.Tests.Core;

public sealed class SelfUpdateTests
{
    [Fact]
    public async Task Status_below_minimum_marks_update_required()
    {
        var api = new FakeApi { Status = new LauncherStatusDto("2.0.0", "1.5.0", true) };
        // The channel delegate returns "beta", which is then sent to the status API together with
        // the client's version.
        var service = new SelfUpdateService(new Client(installed: false), api, new LauncherOptions(), () => "beta");
        var changes = 0;
        service.Changed += () => changes++;

        await service.RefreshStatusAsync(default);

        Assert.Equal(("beta", "1.0.0"), api.AskedStatus);
        // Installed 1.0.0 is below the minimum of 1.5.0, so the update is required and 2.0.0 is
        // offered; Changed fires exactly once for the refresh.
        Assert.Equal((true, "1.5.0", "2.0.0", 1), (service.UpdateRequired, service.MinSupported, service.AvailableVersion, changes));
        await service.RunAsync(default);
        // An uninstalled client gives Unavailable from RunAsync even though an update is required.
        Assert.Equal(UpdateState.Unavailable, service.State);
    }

    [Fact]
    public async Task Run_downloads_with_progress_until_ready_and_applies()
    {
        var client = new Client(installed: true);
        var service = new SelfUpdateService(client, new FakeApi(), new LauncherOptions(), () => "stable");
        var seen = new List<(UpdateState, int)>();
        // Each Changed call records the state and progress at that moment, so the exact sequence
        // can be compared.
        service.Changed += () => seen.Add((service.State, service.DownloadProgress));

        await service.RunAsync(new CancellationTokenSource(5000).Token);
        service.ApplyAndRestart();

        // Downloading is reported once with 0 before the first callback, then once for each
        // progress value (50 and 100), and then ReadyToApply.
        Assert.Equal([(UpdateState.Checking, 0), (UpdateState.Downloading, 0), (UpdateState.Downloading, 50),
            (UpdateState.Downloading, 100), (UpdateState.ReadyToApply, 100)], seen);
        Assert.True(service.IsReadyToApply);
        Assert.Equal("1.1.0", service.AvailableVersion);
        // The update that CheckAsync returned is the one passed to the client on apply.
        Assert.Equal("1.1.0", client.Applied?.Version);
    }

    /// <summary>
    /// A fake update client that offers 1.1.0 on whatever channel it is asked for and reports
    /// progress synchronously.
    /// </summary>
    private sealed class Client(bool installed) : IUpdateClient
    {
        public PendingUpdate? Applied { get; private set; }

        public bool IsInstalled => installed;

        public string CurrentVersion => "1.0.0";

        public Task<PendingUpdate?> CheckAsync(string channel, CancellationToken cancellationToken) =>
            Task.FromResult<PendingUpdate?>(new PendingUpdate("1.1.0", channel));

        public Task DownloadAsync(PendingUpdate update, Action<int> progress, CancellationToken cancellationToken)
        {
            progress(50);
            progress(100);
            return Task.CompletedTask;
        }

        public void ApplyAndRestart(PendingUpdate update) => Applied = update;
    }
}
