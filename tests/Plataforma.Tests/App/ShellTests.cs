/*
 * Tests for MainWindowViewModel as the shell that switches screens: startup routing, the sign-in
 * flow, protocol links, the forced and optional update UI, and settings. Every test builds a fresh
 * Shell fake, sets its auth, update, settings or game state, builds or signs in the view model and
 * then checks Current and the shell's texts. Changes after startup are pushed by calling the
 * fakes' raise or status methods, and the assertions read the view model straight after, so they
 * expect it to react to those events with no further calls.
 */
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Protocol;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Launcher.Resources;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Tests.App;

public class ShellTests
{
    /// <summary>
    /// Four starts: a restored user with a required update goes to the forced-update screen, a
    /// restored user alone goes to the library, no session goes to login, and a failing restore
    /// goes to login with a startup error.
    /// </summary>
    [Theory]
    [InlineData("required", typeof(ForcedUpdateViewModel))]
    [InlineData("restored", typeof(LibraryViewModel))]
    [InlineData("none", typeof(LoginViewModel))]
    [InlineData("fails", typeof(LoginViewModel))]
    public async Task Startup_goes_to_forced_update_library_or_login(string start, Type screen)
    {
        Shell shell = new();
        shell.Updates.UpdateRequired = start == "required";
        shell.Auth.Restored = start is "required" or "restored" ? Shell.User : null;
        shell.Auth.RestoreError = start == "fails" ? new HttpRequestException() : null;
        MainWindowViewModel vm = shell.Build();

        await vm.InitializeAsync();

        Assert.IsType(screen, vm.Current);
        // Only the library start shows the top bar; the forced-update start, though it has a user,
        // does not.
        Assert.Equal(start == "restored", vm.ShowTopBar);
        Assert.Equal(start == "fails" ? Strings.LoginStartupFailed : null, (vm.Current as LoginViewModel)?.Error);
    }

    [Fact]
    public async Task Sign_in_cancel_errors_success_sign_out_and_session_end()
    {
        Shell shell = new();
        MainWindowViewModel vm = shell.Build();
        await vm.InitializeAsync();
        LoginViewModel login = Assert.IsType<LoginViewModel>(vm.Current);

        // This sign-in never completes on its own, so the command keeps running until Cancel
        // cancels its token.
        shell.Auth.SignIn = async ct => { await Task.Delay(Timeout.Infinite, ct); return Shell.User; };
        Task waiting = login.SignInCommand.ExecuteAsync(null);
        Assert.True(login.IsWaiting);
        login.CancelCommand.Execute(null);
        await waiting;
        // A user cancel ends the wait with no error message, unlike the OperationCanceledException
        // from the fake below, which is shown as offline.
        Assert.False(login.IsWaiting);
        Assert.Null(login.Error);

        (Exception Error, string Text)[] failures =
        [
            (new AuthException("rechazado"), Strings.Format(Strings.LoginError, "rechazado")),
            (new HttpRequestException(), Strings.LoginOffline),
            (new OperationCanceledException(), Strings.LoginOffline),
            (new InvalidOperationException(), Strings.LoginUnexpected),
        ];
        // Each failure kind maps to one message: an AuthException puts its own message inside
        // LoginError, network errors and a cancellation the user did not ask for give
        // LoginOffline, and anything else gives LoginUnexpected.
        foreach ((Exception error, string text) in failures)
        {
            shell.Auth.SignIn = _ => Task.FromException<UserInfo>(error);
            await login.SignInCommand.ExecuteAsync(null);
            Assert.Equal(text, login.Error);
        }

        shell.Auth.SignIn = _ => Task.FromResult(Shell.User);
        await login.SignInCommand.ExecuteAsync(null);
        Assert.IsType<LibraryViewModel>(vm.Current);
        Assert.Equal("Ana", vm.UserName);

        // Signing out must reach the auth service and return to a login screen with the user
        // signed out.
        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.True(shell.Auth.SignedOut);
        Assert.IsType<LoginViewModel>(vm.Current);
        Assert.False(vm.IsSignedIn);

        await ((LoginViewModel)vm.Current).SignInCommand.ExecuteAsync(null);
        // A session ended by the auth service while signed in sends the shell back to login with
        // the session-ended message.
        shell.Auth.EndSession();
        Assert.Equal(Strings.LoginSessionEnded, Assert.IsType<LoginViewModel>(vm.Current).Error);
    }

    [Fact]
    public async Task Links_notice_prompt_or_launch_by_the_game_status()
    {
        Shell shell = new();
        // Four owned games: "uno" keeps the fake's default status, which later needs an install
        // before launch, "dos" is ready, "tres" is busy installing and "cuatro" has an update.
        shell.Api.Library.AddRange([Shell.Game("uno"), Shell.Game("dos"), Shell.Game("tres"), Shell.Game("cuatro")]);
        shell.Games.Status["dos"] = GameStatus.Ready;
        shell.Games.Status["tres"] = GameStatus.Installing;
        shell.Games.Status["cuatro"] = GameStatus.UpdateAvailable;
        (MainWindowViewModel vm, LibraryViewModel library) = await shell.SignedInAsync();

        // Notices and prompts name the game by its title, expected here in capitals, while a slug
        // not in the library is named as given.
        vm.HandleProtocol(new(ProtocolAction.Open, "dos"));
        Assert.Equal(Strings.Format(Strings.OpenGame, "DOS"), vm.Notice);
        Assert.True(library.Find("dos")!.IsHighlighted);

        vm.HandleProtocol(new(ProtocolAction.Install, "ajeno"));
        Assert.Equal(Strings.Format(Strings.NotInLibrary, "ajeno"), vm.Notice);
        vm.HandleProtocol(new(ProtocolAction.Install, "tres"));
        Assert.Equal(Strings.Format(Strings.GameBusy, "TRES"), vm.Notice);
        // Installing a game that is already installed gives a notice and no prompt.
        vm.HandleProtocol(new(ProtocolAction.Install, "dos"));
        Assert.Equal(Strings.Format(Strings.GameAlreadyInstalled, "DOS"), vm.Notice);
        Assert.Null(vm.Prompt);

        // Playing an installed game needs no question.
        vm.HandleProtocol(new(ProtocolAction.Launch, "dos"));
        Assert.Null(vm.Prompt);
        // The sign-in check and the direct launch are the only calls so far.
        Assert.Equal(["check", "launch dos"], shell.Games.Calls);

        // A newer link replaces the pending prompt: the update question for "cuatro" gives way to
        // the install question for "uno", and cancelling that starts no job.
        vm.HandleProtocol(new(ProtocolAction.Install, "cuatro"));
        Assert.Equal(Strings.Format(Strings.ConfirmUpdate, "CUATRO"), vm.Prompt!.Text);
        vm.HandleProtocol(new(ProtocolAction.Install, "uno"));
        Assert.Equal(Strings.Format(Strings.ConfirmInstall, "UNO"), vm.Prompt!.Text);
        vm.Prompt.CancelCommand.Execute(null);
        Assert.Null(vm.Prompt);
        Assert.Empty(shell.Games.JobList);

        // Play on a game not installed: install after confirming, then launch once it is ready.
        vm.HandleProtocol(new(ProtocolAction.Launch, "uno"));
        Assert.Equal(Strings.Format(Strings.ConfirmLaunchInstall, "UNO"), vm.Prompt!.Text);
        // Accepting starts the install; the launch is expected only once the fake reports Ready,
        // so "launch uno" appears after that status change and not after Installing.
        await vm.Prompt.AcceptCommand.ExecuteAsync(null);
        Assert.Null(vm.Prompt);
        shell.Games.SetStatus("uno", GameStatus.Installing);
        Assert.Equal(["check", "launch dos", "Install uno"], shell.Games.Calls);
        shell.Games.SetStatus("uno", GameStatus.Ready);
        Assert.Equal("launch uno", shell.Games.Calls[^1]);

        // While an update is required, links do nothing.
        vm.DismissNoticeCommand.Execute(null);
        // With a required update, links are ignored; the notice was dismissed first, so a null
        // notice shows nothing new was raised.
        shell.Updates.UpdateRequired = true;
        vm.HandleProtocol(new(ProtocolAction.Open, "dos"));
        Assert.Null(vm.Notice);
    }

    [Fact]
    public async Task Forced_update_screen_follows_the_service_and_banner_offers_optional_update()
    {
        Shell shell = new();
        shell.Auth.Restored = Shell.User;
        MainWindowViewModel vm = shell.Build();
        await vm.InitializeAsync();
        // No update is known yet, so the banner is hidden.
        Assert.False(vm.UpdateBannerVisible);

        // An optional update that is downloaded and ready to apply shows the banner with its
        // version.
        shell.Updates.AvailableVersion = "1.1.0";
        shell.Updates.IsReadyToApply = true;
        shell.Updates.Raise();
        Assert.True(vm.UpdateBannerVisible);
        Assert.Equal(Strings.Format(Strings.UpdateBanner, "1.1.0"), vm.UpdateBannerText);

        // Making the update required swaps the banner for the forced-update screen, which shows
        // the running "1.0.0" beside the minimum supported version and offers neither apply nor
        // retry while downloading.
        shell.Updates.IsReadyToApply = false;
        shell.Updates.UpdateRequired = true;
        shell.Updates.MinSupported = "1.1.0";
        shell.Updates.State = UpdateState.Downloading;
        shell.Updates.DownloadProgress = 40;
        shell.Updates.Raise();
        ForcedUpdateViewModel forced = Assert.IsType<ForcedUpdateViewModel>(vm.Current);
        Assert.False(vm.UpdateBannerVisible);
        Assert.Equal(Strings.Format(Strings.ForcedVersions, "1.0.0", "1.1.0"), forced.VersionsText);
        Assert.Equal(Strings.Format(Strings.ForcedDownloading, 40), forced.StateText);
        Assert.False(forced.CanApply || forced.CanRetry);
        // Settings cannot be opened over the forced-update screen; Current stays the same
        // instance.
        vm.OpenSettingsCommand.Execute(null);
        Assert.Same(forced, vm.Current);

        shell.Updates.State = UpdateState.Unavailable;
        shell.Updates.Raise();
        Assert.Equal(Strings.ForcedUnavailable, forced.StateText);
        // Retry from the unavailable state runs exactly one update check.
        await forced.RetryCommand.ExecuteAsync(null);
        Assert.Equal(1, shell.Updates.Checks);

        // Once the update is ready, apply is enabled and reaches the update service.
        shell.Updates.State = UpdateState.ReadyToApply;
        shell.Updates.IsReadyToApply = true;
        shell.Updates.Raise();
        Assert.Equal(Strings.ForcedReady, forced.StateText);
        Assert.True(forced.CanApply);
        forced.ApplyCommand.Execute(null);
        Assert.True(shell.Updates.Applied);
    }

    [Fact]
    public async Task Settings_save_a_good_folder_refuse_a_bad_one_and_go_back()
    {
        Shell shell = new();
        (MainWindowViewModel vm, LibraryViewModel library) = await shell.SignedInAsync();
        vm.OpenSettingsCommand.Execute(null);
        SettingsViewModel settings = Assert.IsType<SettingsViewModel>(vm.Current);
        Assert.Equal(Strings.Format(Strings.SettingsVersion, "1.0.0"), settings.VersionText);

        // The beta channel is saved as soon as it is set, which is the one save counted below.
        settings.BetaChannel = true;
        Assert.True(shell.Settings.Saved!.BetaChannel);

        // A relative folder is refused with an error and not saved, so the save count stays at
        // one.
        settings.InstallFolder = "juegos";
        settings.SaveSettingsCommand.Execute(null);
        Assert.True(settings.IsError);
        Assert.Equal(1, shell.Settings.Saves);

        string folder = Path.Combine(Path.GetTempPath(), "plataforma-juegos");
        settings.InstallFolder = folder;
        // A parallel-downloads value of 99 is expected to be stored as 16.
        settings.ParallelDownloads = 99;
        settings.SaveSettingsCommand.Execute(null);
        Assert.False(settings.IsError);
        Assert.Equal(Strings.SettingsFolderSaved, settings.Message);
        Assert.Equal(folder, shell.Settings.Saved.InstallRoot);
        Assert.Equal(16, shell.Settings.Saved.ParallelDownloads);
        Assert.True(shell.Settings.Saved.BetaChannel);

        // Back returns to the same library instance that was shown before settings.
        settings.BackCommand.Execute(null);
        Assert.Same(library, vm.Current);
    }
}
