/*
 * Tests for the launcher's library, game card, downloads and string resources, driven through the
 * Shell fake and the FakeGames and FakeOpener doubles. Each test builds its own fakes, sets API
 * data or game statuses first, then signs in or constructs a view model and checks what it shows
 * and which calls reach the fakes. The card and downloads tests push status and job changes into
 * the fakes and read the view models straight after, so the assertions expect those view models to
 * follow the fakes' events without further calls.
 */
using System.Reflection;
using Plataforma.Contracts.Catalog;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Resources;
using Plataforma.Launcher.Services;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Tests.App;

public class LibraryTests
{
    /// <summary>
    /// Reads a Strings resource by property name through reflection, so theory data can name a key
    /// as text; because of the null-forgiving operators, an unknown name throws instead of
    /// returning null.
    /// </summary>
    private static string Text(string key) => (string)typeof(Strings).GetProperty(key)!.GetValue(null)!;

    [Fact]
    public async Task Library_loads_games_and_a_catalog_without_owned_or_closed_games_then_adds_one()
    {
        Shell shell = new();
        shell.Api.Library.Add(Shell.Game("uno"));
        // Games is the catalog source: "uno" is already owned and "privado" is invite-only, so
        // only "dos" is expected in the catalog after sign-in.
        shell.Api.Games.AddRange([Shell.Game("uno"), Shell.Game("dos"), Shell.Game("privado", AccessPolicy.InviteOnly)]);
        (_, LibraryViewModel library) = await shell.SignedInAsync();

        Assert.Equal(["uno"], library.Games.Select(g => g.Slug));
        Assert.Equal(["dos"], library.Catalog.Select(c => c.Slug));
        // Signing in is expected to start an update check on the game service, which the fake
        // records as "check".
        Assert.Contains("check", shell.Games.Calls);

        // Adding the single catalog entry moves it into the library, empties the catalog and
        // highlights the newly added card.
        await library.Catalog[0].AddCommand.ExecuteAsync(null);
        Assert.Equal(["uno", "dos"], library.Games.Select(g => g.Slug));
        Assert.Empty(library.Catalog);
        Assert.True(library.Find("dos")!.IsHighlighted);
    }

    [Fact]
    public async Task Library_error_retry_empty_add_error_and_session_lost()
    {
        Shell shell = new();
        // With every API call failing, the library shows its error, and IsEmpty stays false so the
        // error is not also shown as an empty library.
        shell.Api.Fail = new HttpRequestException();
        (MainWindowViewModel vm, LibraryViewModel library) = await shell.SignedInAsync();
        Assert.Equal(Strings.LibraryError, library.Error);
        Assert.False(library.IsEmpty);

        shell.Api.Fail = null;
        // After recovery the library itself is empty but the catalog holds "dos", which the
        // failing add below uses.
        shell.Api.Games.Add(Shell.Game("dos"));
        await library.LoadCommand.ExecuteAsync(null);
        Assert.Null(library.Error);
        Assert.True(library.IsEmpty);

        shell.Api.Fail = new HttpRequestException();
        // A failed add keeps the entry addable so the user can try again.
        await library.Catalog[0].AddCommand.ExecuteAsync(null);
        Assert.Equal(Strings.CatalogAddError, library.Error);
        Assert.True(library.Catalog[0].CanAdd);

        // An expired session during a reload sends the shell back to login with the session-ended
        // message and signs out.
        shell.Api.Fail = new SessionExpiredException();
        await library.LoadCommand.ExecuteAsync(null);
        Assert.Equal(Strings.LoginSessionEnded, Assert.IsType<LoginViewModel>(vm.Current).Error);
        Assert.False(vm.IsSignedIn);

        // Signing out while the library still loads leaves the login screen with no error.
        shell.Api.Fail = null;
        // LibraryGate holds the library request open so that sign-out can run while
        // InitializeAsync is still waiting on it.
        TaskCompletionSource answer = new();
        shell.Api.LibraryGate = answer.Task;
        vm = shell.Build();
        Task start = vm.InitializeAsync();
        await vm.SignOutCommand.ExecuteAsync(null);
        // Releasing the gate after sign-out lets the stale load finish; the login screen must not
        // pick up an error from it.
        answer.SetResult();
        await start;
        Assert.Null(Assert.IsType<LoginViewModel>(vm.Current).Error);
    }

    /// <summary>
    /// Each status maps to exactly one action text; only Playing has no action, so the command is
    /// disabled and records no call.
    /// </summary>
    [Theory]
    [InlineData(GameStatus.NotInstalled, "GameInstall", "Install x")]
    [InlineData(GameStatus.UpdateAvailable, "GameUpdate", "Update x")]
    [InlineData(GameStatus.Ready, "GamePlay", "launch x")]
    [InlineData(GameStatus.Playing, "GamePlaying", null)]
    public async Task Card_offers_the_one_action_its_status_allows(GameStatus status, string text, string? call)
    {
        FakeGames games = new();
        games.Status["x"] = status;
        // The card takes a confirmation callback, unused in this test, and a folder opener.
        GameCardViewModel card = new(Shell.Game("x"), games, (_, _) => { }, new FakeOpener());

        Assert.Equal(Text(text), card.ActionText);
        Assert.Equal(call is not null, card.CanRunAction);
        await card.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(call is null ? [] : [call], games.Calls);
    }

    [Fact]
    public async Task Card_shows_errors_and_queue_confirms_uninstall_and_opens_its_folder()
    {
        FakeGames games = new();
        games.Status["x"] = GameStatus.Ready;
        FakeOpener opener = new();
        // Holds the accept action the card passes to its confirmation callback, so the test
        // decides when the uninstall really runs.
        Func<Task>? confirmed = null;
        GameCardViewModel card = new(Shell.Game("x"), games, (_, accept) => confirmed = accept, opener);

        // A GameRunning failure on launch is shown through its own error text rather than the
        // exception message.
        games.LaunchError = new GameInstallException(GameInstallError.GameRunning, "abierto");
        await card.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(Strings.ErrorGameRunning, card.ErrorText);

        // Uninstall only asks for confirmation; nothing reaches the game service until the
        // captured accept action runs, and running it also clears the earlier error.
        card.UninstallCommand.Execute(null);
        Assert.DoesNotContain("uninstall x", games.Calls);
        await confirmed!();
        Assert.Contains("uninstall x", games.Calls);
        Assert.False(card.HasError);

        card.OpenFolderCommand.Execute(null);
        Assert.Equal(["/juegos/x"], opener.Opened);

        // Starting an update job while Updating shows the queued text; failing that job with a
        // Network error switches the card to the network error text.
        games.Status["x"] = GameStatus.Updating;
        DownloadJob job = games.Update("x", "X");
        Assert.Equal(Strings.GameQueued, card.ActionText);
        job.Set(JobState.Failed, error: GameInstallError.Network);
        Assert.Equal(Strings.ErrorNetwork, card.ErrorText);
    }

    [Fact]
    public async Task Downloads_rows_follow_the_jobs_and_send_their_commands()
    {
        Shell shell = new();
        (MainWindowViewModel vm, _) = await shell.SignedInAsync();
        vm.ShowDownloadsCommand.Execute(null);
        DownloadsViewModel downloads = Assert.IsType<DownloadsViewModel>(vm.Current);
        Assert.True(downloads.IsEmpty);

        DownloadJob job = shell.Games.Install("uno", "Uno");
        // 50 of 100 bytes at 2048 bytes per second with 30 seconds left, expected in the row as
        // "50 B", "2 KB" and "30 s".
        job.Set(JobState.Running, new TransferProgress(TransferPhase.Downloading, 50, 100, 2048, TimeSpan.FromSeconds(30), 1, 2));
        shell.Games.RaiseJobs();
        DownloadItemViewModel row = Assert.Single(downloads.Items);
        // The downloads label counts active jobs: one here, and no count at all once the job is
        // cancelled.
        Assert.Equal($"{Strings.NavDownloads} (1)", vm.DownloadsText);
        Assert.Equal(Strings.DownloadKindInstall, row.KindText);
        Assert.Equal(50, row.Progress);
        Assert.Equal(string.Join(" · ", Strings.PhaseDownloading, Strings.Format(Strings.DownloadPercent, 50),
            Strings.Format(Strings.DownloadSpeed, "2 KB"), Strings.Format(Strings.DownloadEta, "30 s")), row.DetailText);
        Assert.Equal(Strings.Format(Strings.DownloadBytes, "50 B", "100 B"), row.BytesText);
        Assert.True(row.CanPause && row.CanCancel && !row.CanResume && !row.CanRemove);

        // In the Applying phase the row shows the phase as its state and an indeterminate bar,
        // even though the bytes read 100 of 100.
        job.SetProgress(new TransferProgress(TransferPhase.Applying, 100, 100, 0, null, 2, 2));
        shell.Games.RaiseJobs();
        Assert.Equal(Strings.PhaseApplying, row.StateText);
        Assert.True(row.IsIndeterminate);

        // Pause, resume and cancel each change which of the row's commands are enabled; a
        // cancelled row can only be removed.
        row.PauseCommand.Execute(null);
        Assert.True(row.CanResume && !row.CanPause);
        row.ResumeCommand.Execute(null);
        Assert.True(row.CanPause);
        row.CancelCommand.Execute(null);
        Assert.Equal(Strings.DownloadStateCancelled, row.StateText);
        Assert.True(row.CanRemove && !row.CanCancel);
        Assert.Equal(Strings.NavDownloads, vm.DownloadsText);
        row.RemoveCommand.Execute(null);
        Assert.True(downloads.IsEmpty);
    }

    [Fact]
    public void Every_error_has_its_own_text_and_every_string_key_resolves()
    {
        // Every GameInstallError value must map to a distinct text, and a null error falls back to
        // the generic failure text.
        List<string> texts = Enum.GetValues<GameInstallError>().Select(e => ErrorText.For(e)).ToList();
        Assert.Equal(texts.Count, texts.Distinct().Count());
        Assert.Equal(Strings.ErrorFailed, ErrorText.For(null));

        // A value starting with '[' counts as a key with no resource text, so every public static
        // property on Strings is checked for it.
        foreach (PropertyInfo key in typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            Assert.False(Text(key.Name).StartsWith('['), key.Name);
        }
    }
}
