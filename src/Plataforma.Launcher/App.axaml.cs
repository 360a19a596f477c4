/*
 * Starts the launcher UI when running under the classic desktop lifetime with a host available. It
 * builds the main view model and window, and ties exit to stopping the background update loops and
 * disposing the instance object. Arguments received through the instance server's callback are
 * handled on the UI thread, which raises the window and routes any protocol URL to the view model.
 * When the window opens, the view model is initialized, then the startup arguments are dispatched
 * and both update loops start on the thread pool.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Diagnostics;
using Plataforma.Launcher.Services;
using Plataforma.Launcher.ViewModels;
using Plataforma.Launcher.Views;

namespace Plataforma.Launcher;

public class App : global::Avalonia.Application
{
    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // If there is no desktop lifetime or no host, no window is created and only the base
        // initialization runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && Program.Host is { } host)
        {
            var viewModel = host.CreateMainViewModel();
            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;

            var updatesCts = new CancellationTokenSource();
            // Cancelling the shared token stops both update loops; disposal is skipped when there
            // is no instance object.
            desktop.Exit += (_, _) =>
            {
                updatesCts.Cancel();
                Program.Instance?.Dispose();
            };

            var serverStarted = Program.Instance?.StartServer(args =>
            {
                // The work is posted to the UI thread, and the callback completes without waiting
                // for it.
                Dispatcher.UIThread.Post(() =>
                {
                    BringToFront(window);
                    Dispatch(host.Protocol, viewModel, args);
                });
                return Task.CompletedTask;
            });
            // A null result, when there is no instance object, logs nothing; only an explicit
            // false is traced.
            if (serverStarted == false)
            {
                Trace.TraceWarning("El launcher sigue sin servidor de instancia única.");
            }

            window.Opened += async (_, _) =>
            {
                try
                {
                    await viewModel.InitializeAsync();
                    // If InitializeAsync throws, the startup arguments are never dispatched, but
                    // the update loops still start.
                    Dispatch(host.Protocol, viewModel, Program.StartupArgs);
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Falló el arranque del launcher: {ex}");
                }

                _ = Task.Run(async () =>
                {
                    try { await host.Updates.RunAsync(updatesCts.Token); }
                    catch (Exception ex) { Trace.TraceError($"El bucle de actualizaciones terminó: {ex}"); }
                });
                _ = Task.Run(async () =>
                {
                    // Cancellation at exit ends this loop without logging.
                    try { await host.GameUpdates.RunAsync(updatesCts.Token); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { Trace.TraceError($"El bucle de actualizaciones de juegos terminó: {ex}"); }
                });
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void Dispatch(
        Core.Protocol.ProtocolHandler protocol,
        MainWindowViewModel viewModel,
        IEnumerable<string> args)
    {
        var url = protocol.FindUrl(args);
        // A request reaches the view model only if a URL is found and parses to a non-null
        // request; anything else is ignored.
        if (url is not null && protocol.TryParse(url, out var request) && request is not null)
        {
            viewModel.HandleProtocol(request);
        }
    }

    private static void BringToFront(Avalonia.Controls.Window window)
    {
        // Only a minimized window is restored to Normal; a maximized one keeps its state.
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        }
        window.Show();
        window.Activate();
    }
}
