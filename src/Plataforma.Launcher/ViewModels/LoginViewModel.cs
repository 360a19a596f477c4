using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

// Pantalla de inicio de sesión. Al entrar, la vista principal toma el relevo → SignedIn.
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private CancellationTokenSource? _cts;

    public LoginViewModel(IAuthService auth, string? message = null)
    {
        _auth = auth;
        // The field is set directly because nothing is bound yet at construction.
        _error = message;   // mensaje inicial que se muestra como error
    }

    // Se lleva la sesión ya hecha; la vista principal es la que toma el relevo.
    public event Func<UserInfo, Task>? SignedIn;

    public string Title => Strings.LoginTitle;
    public string Subtitle => Strings.LoginSubtitle;
    public string WaitingText => Strings.LoginWaiting;

    public string WaitingHelp => Strings.LoginWaitingHelp;

    public string SignInText => Strings.LoginButton;
    public string CancelText => Strings.LoginCancel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSignIn))]
    private bool _isWaiting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>
    /// While waiting, a second sign-in cannot start, because it would replace _cts while the first
    /// one is still running.
    /// </summary>
    public bool CanSignIn => !IsWaiting;
    public bool HasError => !string.IsNullOrEmpty(Error);

    [RelayCommand]
    private async Task SignInAsync()
    {
        Error = null;
        IsWaiting = true;
        _cts = new CancellationTokenSource();

        try
        {
            var user = await _auth.SignInAsync(_cts.Token);

            if (SignedIn is { } onSignedIn)
            {
                // The handler is awaited inside the try, so its exceptions also end up as
                // messages, and the waiting state lasts until the main view has taken over.
                await onSignedIn(user);
            }
        }
        catch (OperationCanceledException)
        {
            // El jugador canceló; una cancelación que no pidió él (p. ej. un tiempo de
            // espera agotado) es otra cosa y se le dice con un mensaje propio.
            if (!_cts.IsCancellationRequested)
            {
                // Only our own token means the player cancelled, which shows nothing. Any other
                // cancellation, such as a timeout inside the service, is shown as unreachable.
                Error = Strings.LoginOffline;
            }
        }
        catch (AuthException ex)
        {
            Error = Strings.Format(Strings.LoginError, ex.Message);
        }
        catch (HttpRequestException)
        {
            Error = Strings.LoginOffline;
        }
        catch (JsonException)
        {
            Error = Strings.LoginOffline;   // respuesta no válida
        }
        catch (Exception ex)
        {
            // Only the type name is logged, not the message.
            Trace.TraceWarning("Falló el inicio de sesión ({0}).", ex.GetType().Name);
            Error = Strings.LoginUnexpected;
        }
        finally
        {
            // These run on every path, so Cancel after the end finds null and does nothing.
            IsWaiting = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}
