/*
 * Test doubles for the launcher's core services, plus a Shell that wires them into a
 * MainWindowViewModel. Tests set public properties (restored user, library and catalog lists,
 * failures, game statuses) before or between calls. They read back what was recorded in Checks,
 * Saves, Calls, Opened and AskedStatus, and fire events through Raise, RaiseJobs, SetStatus or
 * EndSession to imitate outside changes. SignedInAsync is the usual entry: it restores a user,
 * initializes the view model and returns the library page the view model must land on.
 */
using Plataforma.Contracts.Catalog;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Library;
using Plataforma.Contracts.Releases;
using Plataforma.Contracts.Tickets;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Api;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Settings;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Launcher.Services;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Tests.App;

/// <summary>The launcher's shell as LauncherHost joins it, over in-memory fakes of the core.</summary>
internal sealed class Shell
{
    public static readonly UserInfo User = new("sub", "Ana", "ana@example.com");
    public FakeAuth Auth { get; } = new();
    public FakeApi Api { get; } = new();
    public FakeUpdates Updates { get; } = new();
    public FakeSettings Settings { get; } = new();
    public FakeGames Games { get; } = new();
    public FakeOpener Opener { get; } = new();
    public LauncherOptions Options { get; } = new();

    /// <summary>
    /// Each action handed to post runs at once on the calling thread, so work the view model posts
    /// runs synchronously with no UI dispatcher.
    /// </summary>
    public MainWindowViewModel Build() =>
        new(Auth, Api, Updates, Settings, new FakeBrowser(), Options, Games, Opener, post: a => a());

    /// <summary>
    /// Setting Restored makes TryRestoreSessionAsync return User. Assert.IsType fails the test
    /// unless the shell ended on the library page.
    /// </summary>
    public async Task<(MainWindowViewModel Vm, LibraryViewModel Library)> SignedInAsync()
    {
        Auth.Restored = User;
        MainWindowViewModel vm = Build();
        await vm.InitializeAsync();
        return (vm, Assert.IsType<LibraryViewModel>(vm.Current));
    }

    /// <summary>
    /// The title is the slug in upper case, with no tags and no release date.
    /// </summary>
    public static GameSummaryDto Game(string slug, AccessPolicy policy = AccessPolicy.Free) =>
        new(slug, slug.ToUpperInvariant(), "Descripción", [], null, policy);
}

internal sealed class FakeAuth : IAuthService
{
    public UserInfo? Restored { get; set; }
    public Exception? RestoreError { get; set; }
    public Func<CancellationToken, Task<UserInfo>> SignIn { get; set; } = _ => Task.FromResult(Shell.User);
    public bool SignedOut { get; private set; }
    /// <summary>
    /// CurrentUser is tied to Restored; SignOutAsync only sets SignedOut and leaves CurrentUser as
    /// it was.
    /// </summary>
    public UserInfo? CurrentUser => Restored;
    public event Action? SessionEnded;
    public Task<UserInfo> SignInAsync(CancellationToken cancellationToken) => SignIn(cancellationToken);
    /// <summary>
    /// RestoreError takes precedence over Restored.
    /// </summary>
    public Task<UserInfo?> TryRestoreSessionAsync(CancellationToken cancellationToken) =>
        RestoreError is null ? Task.FromResult(Restored) : Task.FromException<UserInfo?>(RestoreError);
    public Task SignOutAsync(CancellationToken cancellationToken) { SignedOut = true; return Task.CompletedTask; }
    /// <summary>
    /// Raises SessionEnded to imitate a session that ends from outside.
    /// </summary>
    public void EndSession() => SessionEnded?.Invoke();
}

internal sealed class FakeApi : ILauncherApi
{
    public List<GameSummaryDto> Library { get; } = [];
    public List<GameSummaryDto> Games { get; } = [];
    /// <summary>Thrown by every library, catalog and channel release call while set.</summary>
    public Exception? Fail { get; set; }

    /// <summary>Awaited by the library call before it answers.</summary>
    public Task LibraryGate { get; set; } = Task.CompletedTask;

    public async Task<IReadOnlyList<LibraryItemDto>> GetLibraryAsync(CancellationToken cancellationToken = default)
    {
        // The gate is awaited before Fail is checked and without the token. A test holding it, for
        // example with a TaskCompletionSource's task, keeps the call pending even after
        // cancellation.
        await LibraryGate;
        // Each game is reported as free and as added at the Unix epoch.
        return await Run<IReadOnlyList<LibraryItemDto>>(() =>
            Library.Select(g => new LibraryItemDto(g, EntitlementSource.Free, DateTimeOffset.UnixEpoch)).ToList());
    }

    public Task<IReadOnlyList<GameSummaryDto>> GetGamesAsync(CancellationToken cancellationToken = default) =>
        Run<IReadOnlyList<GameSummaryDto>>(() => Games.ToList());

    /// <summary>
    /// Copies the catalog entry into Library. Single throws if the slug is missing or repeated in
    /// Games, and adding the same game twice lists it twice.
    /// </summary>
    public Task AddToLibraryAsync(string slug, CancellationToken cancellationToken = default) =>
        Run(() => { Library.Add(Games.Single(g => g.Slug == slug)); return true; });

    /// <summary>The launcher status answered, and the channel and version it was asked for.</summary>
    public LauncherStatusDto? Status { get; set; }
    public (string Channel, string Version)? AskedStatus { get; private set; }
    /// <summary>The release every channel answers.</summary>
    public ChannelReleaseDto? Release { get; set; }

    /// <summary>
    /// Fail does not affect this call; with Status unset, the task's result is null.
    /// </summary>
    public Task<LauncherStatusDto> GetLauncherStatusAsync(string channel, string version, CancellationToken cancellationToken)
    {
        AskedStatus = (channel, version);
        return Task.FromResult(Status!);
    }

    public Task<ChannelReleaseDto> GetChannelReleaseAsync(string slug, string channel, CancellationToken cancellationToken) =>
        Run(() => Release!);
    /// <summary>
    /// Throws at the call itself rather than through a faulted task.
    /// </summary>
    public Task<IssuedTicketDto> RequestTicketAsync(string slug, string serverAddress, string channel, CancellationToken cancellationToken) =>
        throw new NotSupportedException();

    /// <summary>
    /// Fail is read when each call starts. With Fail unset, call runs synchronously, so an
    /// exception from call escapes before any Task exists.
    /// </summary>
    private Task<T> Run<T>(Func<T> call) =>
        Fail is null ? Task.FromResult(call()) : Task.FromException<T>(Fail);
}

/// <summary>
/// Update state is settable: tests change properties, then call Raise so listeners of Changed read
/// them again. Checks counts CheckNowAsync calls, and Applied records ApplyAndRestart.
/// </summary>
internal sealed class FakeUpdates : ISelfUpdateService
{
    public event Action? Changed;
    public UpdateState State { get; set; }
    public int DownloadProgress { get; set; }
    public string? AvailableVersion { get; set; }
    public string CurrentVersion => "1.0.0";
    public bool UpdateRequired { get; set; }
    public string? MinSupported { get; set; }
    public bool IsReadyToApply { get; set; }
    public int Checks { get; private set; }
    public bool Applied { get; private set; }
    public Task RefreshStatusAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task CheckNowAsync(CancellationToken cancellationToken) { Checks++; return Task.CompletedTask; }
    public Task RunAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public void ApplyAndRestart() => Applied = true;
    public void Raise() => Changed?.Invoke();
}

internal sealed class FakeSettings : ISettingsStore
{
    public LauncherSettings? Saved { get; private set; }
    public int Saves { get; private set; }
    /// <summary>
    /// Returns the last saved instance itself, or fresh defaults before any save.
    /// </summary>
    public LauncherSettings Load() => Saved ?? new LauncherSettings();
    public void Save(LauncherSettings settings) { Saved = settings; Saves++; }
}

internal sealed class FakeBrowser : IBrowserLauncher
{
    public Task OpenAsync(Uri url, CancellationToken cancellationToken) => Task.CompletedTask;
}

internal sealed class FakeOpener : IFolderOpener
{
    public List<string> Opened { get; } = [];
    public void Open(string folder) => Opened.Add(folder);
}

/// <summary>Statuses set by the test; jobs are real DownloadJobs; every request is logged in Calls.</summary>
internal sealed class FakeGames : IGameManager
{
    public Dictionary<string, GameStatus> Status { get; } = [];
    public List<DownloadJob> JobList { get; } = [];
    public List<string> Calls { get; } = [];
    public Exception? LaunchError { get; set; }
    public event Action<string>? StatusChanged;
    public event Action? JobsChanged;
    /// <summary>
    /// Each read returns a new copy of JobList.
    /// </summary>
    public IReadOnlyList<DownloadJob> Jobs => JobList.ToList();
    /// <summary>
    /// Unknown slugs get default(GameStatus).
    /// </summary>
    public GameStatus GetStatus(string slug) => Status.GetValueOrDefault(slug);
    /// <summary>
    /// Returns the newest job for the slug that is still active, so earlier finished jobs are
    /// skipped.
    /// </summary>
    public DownloadJob? ActiveJob(string slug) => JobList.LastOrDefault(j => j.Slug == slug && j.IsActive);
    public DownloadJob? LastJob(string slug) => JobList.LastOrDefault(j => j.Slug == slug);
    public InstalledGame? InstalledGameFor(string slug) => null;
    /// <summary>
    /// Only slugs with a set status have a folder, for example /juegos/demo.
    /// </summary>
    public string? FolderOf(string slug) => Status.ContainsKey(slug) ? "/juegos/" + slug : null;
    public void Refresh() { }
    public Task CheckUpdatesAsync(CancellationToken cancellationToken = default) { Calls.Add("check"); return Task.CompletedTask; }
    public DownloadJob Install(string slug, string title) => Add(slug, title, JobKind.Install);
    public DownloadJob Update(string slug, string title) => Add(slug, title, JobKind.Update);
    public DownloadJob Verify(string slug, string title) => Add(slug, title, JobKind.Verify);
    public Task UninstallAsync(string slug) { Calls.Add("uninstall " + slug); return Task.CompletedTask; }

    public Task<LaunchedGame> LaunchAsync(string slug)
    {
        // The launch is logged before the outcome, so a failed launch is still recorded.
        Calls.Add("launch " + slug);
        return LaunchError is null
            ? Task.FromResult(new LaunchedGame(slug, 1, "pipe"))
            : Task.FromException<LaunchedGame>(LaunchError);
    }

    public void Pause(Guid id) => Change(id, job => job.Control.Pause());
    public void Resume(Guid id) => Change(id, job => job.Control.Resume());
    /// <summary>
    /// Cancel sets the job's state directly, while Pause and Resume go through the job's Control.
    /// </summary>
    public void Cancel(Guid id) => Change(id, job => job.Set(JobState.Cancelled));
    public void Remove(Guid id) => Change(id, job => JobList.Remove(job));

    public void SetStatus(string slug, GameStatus status) { Status[slug] = status; StatusChanged?.Invoke(slug); }
    public void RaiseJobs() => JobsChanged?.Invoke();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Logs the JobKind name and the slug, for example "Install demo", then raises JobsChanged.
    /// </summary>
    private DownloadJob Add(string slug, string title, JobKind kind)
    {
        Calls.Add($"{kind} {slug}");
        DownloadJob job = new(slug, title, kind);
        JobList.Add(job);
        JobsChanged?.Invoke();
        return job;
    }

    private void Change(Guid id, Action<DownloadJob> change)
    {
        // Single throws InvalidOperationException for an id not in JobList, and then JobsChanged
        // does not fire.
        change(JobList.Single(j => j.Id == id));
        JobsChanged?.Invoke();
    }
}
