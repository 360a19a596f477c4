/*
 * End-to-end tests of the game pipeline through GameHarness: install, update, verify, uninstall,
 * the update loop, the IPC notice to a running game, pause and cancel, rejected builds and
 * recovery of a cut commit. Each test publishes V1, and often V2, first, runs jobs through the
 * harness's GameManager and waits with RunAsync, then checks job state, the installed record and
 * the folder contents. Faults come in through the harness: FakeApi failures, ChunkGate, CutAt and
 * edits to the published blobs.
 */
using System.IO.Pipes;
using Plataforma.Contracts.Launcher;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Ipc;
using Plataforma.Updates;
using static Plataforma.Tests.Core.GameHarness;

namespace Plataforma.Tests.Core;

public sealed class GamePipelineTests
{
    /// <summary>
    /// Returns a new dictionary on each call so V2 can change its own copy; the seeded bytes make
    /// every call equal in content.
    /// </summary>
    private static Dictionary<string, byte[]> V1() => new()
    {
        ["game.sh"] = "#!/bin/sh\necho hola\n"u8.ToArray(),
        ["data/big.bin"] = Bytes(1, 16384),
        ["old.txt"] = Bytes(2, 300),
        ["same.txt"] = Bytes(3, 2000),
    };

    private static Dictionary<string, byte[]> V2()
    {
        var files = V1();
        files.Remove("old.txt");
        // Flipping one byte in the middle of the 16384-byte file changes only the chunks around
        // it, leaving the rest to be reused from the installed copy.
        files["data/big.bin"][8000] ^= 0xFF;
        files["new.txt"] = Bytes(4, 500);
        return files;
    }

    [Fact]
    public async Task Install_writes_files_and_state_and_the_game_is_ready()
    {
        await using var h = new GameHarness();
        h.Publish("1.0.0", V1());

        var job = await h.RunAsync(h.Games.Install(Slug, "Demo"));

        Assert.Equal(JobState.Completed, job.State);
        h.AssertFolderHolds(V1());
        Assert.Equal("1.0.0", h.Games.InstalledGameFor(Slug)!.Version);
        Assert.Equal(GameStatus.Ready, h.Games.GetStatus(Slug));
        // On Windows the check is skipped; elsewhere game.sh must carry the owner execute bit.
        Assert.True(OperatingSystem.IsWindows() ||
            File.GetUnixFileMode(Path.Combine(h.Folder, "game.sh")).HasFlag(UnixFileMode.UserExecute));

        // A games record that cannot be read fails the registration and is not written over.
        var record = Path.Combine(h.Root, "games.json");
        // An unreadable games record makes the next install fail, and the record is left exactly
        // as it was.
        File.WriteAllText(record, "{\"otro\": ");
        Assert.Equal(JobState.Failed, (await h.RunAsync(h.Games.Install(Slug, "Demo"))).State);
        Assert.Equal("{\"otro\": ", File.ReadAllText(record));
    }

    [Fact]
    public async Task Update_fetches_only_new_chunks_and_deletes_dropped_files()
    {
        await using var h = new GameHarness();
        var v1 = h.Publish("1.0.0", V1());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        var v2 = h.Publish("2.0.0", V2());
        await h.Games.CheckUpdatesAsync(CancellationToken.None);
        Assert.Equal(GameStatus.UpdateAvailable, h.Games.GetStatus(Slug));
        // Cleared so that only the update's requests are compared below.
        h.Requests.Clear();

        var job = await h.RunAsync(h.Games.Update(Slug, "Demo"));

        // Chunk ids in v2 but not in v1; the update must fetch exactly these and take the rest
        // from files already on disk.
        var fresh = v2.Files.SelectMany(file => file.Chunks).Except(v1.Files.SelectMany(file => file.Chunks))
            .Select(BuildStorageKeys.Chunk).Order();
        Assert.Equal(fresh, h.ChunkRequests.Order());
        Assert.True(job.Outcome!.ChunksFromLocal > 0);
        h.AssertFolderHolds(V2());
        Assert.Equal(GameStatus.Ready, h.Games.GetStatus(Slug));
    }

    [Fact]
    public async Task Verify_repairs_damaged_and_missing_files()
    {
        await using var h = new GameHarness();
        var manifest = h.Publish("1.0.0", V1());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        // big.bin is overwritten and same.txt deleted; verify must download every distinct chunk
        // of these two files and no other.
        File.WriteAllText(Path.Combine(h.Folder, "data", "big.bin"), "roto");
        File.Delete(Path.Combine(h.Folder, "same.txt"));

        var job = await h.RunAsync(h.Games.Verify(Slug, "Demo"));

        Assert.Equal(JobState.Completed, job.State);
        Assert.Equal(manifest.Files.Where(file => file.Path is "data/big.bin" or "same.txt")
            .SelectMany(file => file.Chunks).Distinct().Count(), job.Outcome!.ChunksDownloaded);
        h.AssertFolderHolds(V1());
    }

    [Fact]
    public async Task Uninstall_removes_the_folder_without_following_links()
    {
        await using var h = new GameHarness();
        h.Publish("1.0.0", V1());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        var outside = Directory.CreateDirectory(Path.Combine(h.Root, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "k");
        // A link inside the game folder pointing outside it; uninstall must remove the link
        // without emptying its target.
        Directory.CreateSymbolicLink(Path.Combine(h.Folder, "link"), outside);
        // An update is found before uninstalling, so the reinstall below checks that this stale
        // finding is dropped.
        h.Publish("2.0.0", V2());
        await h.Games.CheckUpdatesAsync(CancellationToken.None);

        await h.Games.UninstallAsync(Slug);

        Assert.False(Directory.Exists(h.Folder));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        Assert.Equal(GameStatus.NotInstalled, h.Games.GetStatus(Slug));

        // The update found before the uninstall is not offered once the game is installed again at a newer version.
        h.Publish("3.0.0", V2());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        Assert.Equal(GameStatus.Ready, h.Games.GetStatus(Slug));
    }

    [Fact]
    public async Task The_update_loop_goes_on_after_a_check_that_times_out()
    {
        await using var h = new GameHarness();
        h.Publish("1.0.0", V1());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        h.Publish("2.0.0", V2());
        // Every API call fails with a timeout-style cancellation, which the loop must survive
        // instead of ending on.
        h.Api.Fail = new TaskCanceledException("timeout");
        using var stop = new CancellationTokenSource();

        var loop = h.Updates.RunAsync(stop.Token);
        // 200 ms spans several 50 ms check intervals; the loop must still be running and the
        // status must stay Ready.
        await Task.Delay(200);
        Assert.False(loop.IsCompleted);
        Assert.Equal(GameStatus.Ready, h.Games.GetStatus(Slug));
        h.Api.Fail = null;
        await Until(() => h.Games.GetStatus(Slug) == GameStatus.UpdateAvailable);

        await stop.CancelAsync();
        // Only the test's own cancellation ends the loop, with an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }

    [Fact]
    public async Task A_running_game_is_told_when_a_check_finds_an_update()
    {
        var launcher = new RecordingLauncher();
        await using var h = new GameHarness(launcher: launcher);
        h.Publish("1.0.0", V1());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        await h.Games.LaunchAsync(Slug);
        // The launcher received one argument, --plat-pipe= followed by the pipe name, which the
        // test connects to as a game would.
        await using var pipe = new NamedPipeClientStream(".", launcher.Arguments.Single()["--plat-pipe=".Length..],
            PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        // The client says hello and must get the hello reply before any event is pushed to it.
        await IpcFraming.WriteAsync(pipe, LauncherIpc.Serialize(new IpcRequest(1, 1, "hello", SdkVersion: "0.1")), default);
        Assert.NotNull((await PipeServerTests.Read(pipe)).Hello);

        h.Publish("2.0.0", V2());
        await h.Games.CheckUpdatesAsync(CancellationToken.None);

        // The update check pushes UpdateRequired with the new version over the open pipe.
        var pushed = await PipeServerTests.Read(pipe);
        Assert.Equal((LauncherIpc.Events.UpdateRequired, "2.0.0"), (pushed.Event, pushed.Version));
    }

    [Fact]
    public async Task Pause_holds_the_workers_and_cancel_ends_the_job_keeping_fetched_chunks()
    {
        // One worker, so chunk requests come one at a time and can be counted.
        await using var h = new GameHarness(parallel: 1);
        h.Publish("1.0.0", V1());
        // Continuations run asynchronously so SetResult does not resume the worker inline on the
        // test thread.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        h.ChunkGate = token => gate.Task.WaitAsync(token);
        var job = h.Games.Install(Slug, "Demo");
        await Until(() => h.ChunkRequests.Length == 1);

        // The job is paused while its first chunk is held, then the chunk is released: after 300
        // ms it must still be paused with no second request.
        h.Games.Pause(job.Id);
        gate.SetResult();
        await Task.Delay(300);
        Assert.Equal(JobState.Paused, job.State);
        Assert.Single(h.ChunkRequests);

        // From here chunk requests hang until cancelled, so the job is cancelled while its second
        // chunk is in flight.
        h.ChunkGate = token => Task.Delay(Timeout.Infinite, token);
        h.Games.Resume(job.Id);
        await Until(() => h.ChunkRequests.Length == 2);
        h.Games.Cancel(job.Id);
        Assert.Equal(JobState.Cancelled, (await h.RunAsync(job)).State);
        Assert.Equal(GameStatus.NotInstalled, h.Games.GetStatus(Slug));

        h.ChunkGate = null;
        var again = await h.RunAsync(h.Games.Install(Slug, "Demo"));
        Assert.Equal(JobState.Completed, again.State);
        // The one chunk fetched before the pause is kept and reused from cache; the cancelled
        // second one is not.
        Assert.Equal(1, again.Outcome!.ChunksFromCache);
    }

    [Theory]
    [InlineData("tampered", GameInstallError.ManifestRejected)]
    [InlineData("no-keys", GameInstallError.NoTrustedKeys)]
    [InlineData("corrupt-chunk", GameInstallError.ChunkCorrupt)]
    [InlineData("climbs-out", GameInstallError.ManifestRejected)]
    [InlineData("managed-area", GameInstallError.InvalidPath)]
    [InlineData("missing", GameInstallError.NotFound)]
    public async Task A_bad_build_fails_with_its_error_and_installs_nothing(string fault, GameInstallError error)
    {
        await using var h = new GameHarness(trustKey: fault != "no-keys");
        var files = V1();
        // A file under .plataforma/ falls in the installer's managed area and must be refused as
        // an invalid path.
        if (fault == "managed-area")
        {
            files[".plataforma/state.json"] = "{}"u8.ToArray();
        }

        // climbs-out edits a path before signing, so the signature holds and only the path check
        // can refuse it; tampered renames a file after signing, so the signature fails.
        var manifest = h.Publish("1.0.0", files,
            beforeSigning: fault == "climbs-out" ? json => json.Replace("\"same.txt\"", "\"../same.txt\"") : null,
            afterSigning: fault == "tampered" ? json => json.Replace("\"old.txt\"", "\"odd.txt\"") : null);
        if (fault == "corrupt-chunk")
        {
            // Replaces the first chunk of the first file with bytes that cannot match its id.
            h.Blobs[BuildStorageKeys.Chunk(manifest.Files[0].Chunks[0])] = "x"u8.ToArray();
        }
        else if (fault == "missing")
        {
            // With no blobs, every request is answered 404.
            h.Blobs.Clear();
        }

        var job = await h.RunAsync(h.Games.Install(Slug, "Demo"));

        Assert.Equal((JobState.Failed, error), (job.State, job.Error));
        // No install state is left in the game folder after any of these failures.
        Assert.Null(InstalledGame.Load(h.Folder));
    }

    /// <summary>
    /// A cut during staging leaves 1.0.0; a cut at any commit step is completed to 2.0.0 by
    /// recovery, except a file in use at the place step, where the installer restores 1.0.0 itself.
    /// </summary>
    [Theory]
    [InlineData(InstallSteps.StageFile, "1.0.0")]
    [InlineData(InstallSteps.CommitBackup, "2.0.0")]
    [InlineData(InstallSteps.CommitPlace, "2.0.0")]
    [InlineData(InstallSteps.CommitState, "2.0.0")]
    [InlineData(InstallSteps.CommitPlace, "1.0.0", true)] // a file in use: the installer puts the old version back itself
    public async Task RecoverPending_finishes_or_rolls_back_a_commit_cut_short(string step, string expected, bool inUse = false)
    {
        await using var h = new GameHarness();
        h.Publish("1.0.0", V1());
        await h.RunAsync(h.Games.Install(Slug, "Demo"));
        h.Publish("2.0.0", V2());
        (h.CutAt, h.CutInUse) = (step, inUse);
        var job = await h.RunAsync(h.Games.Update(Slug, "Demo"));
        Assert.Equal((JobState.Failed, inUse ? GameInstallError.FileInUse : GameInstallError.Failed), (job.State, job.Error));

        // Recovery works from the folder alone, with no job or manager involved.
        GameInstaller.RecoverPending(h.Folder);

        Assert.Equal(expected, InstalledGame.Load(h.Folder)!.Version);
        h.AssertFolderHolds(expected == "1.0.0" ? V1() : V2());
    }

    /// <summary>Records each start's arguments; the game runs until the test ends.</summary>
    private sealed class RecordingLauncher : IProcessLauncher
    {
        public List<string> Arguments { get; } = [];

        public IGameProcess Start(string executable, IReadOnlyList<string> arguments, string workingDirectory)
        {
            Arguments.AddRange(arguments);
            return new Running();
        }

        private sealed class Running : IGameProcess
        {
            /// <summary>
            /// Stands for a game that never exits until its token is cancelled.
            /// </summary>
            public int Id => 1;
            public Task WaitForExitAsync(CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite, cancellationToken);
            public void Dispose() { }
        }
    }
}
