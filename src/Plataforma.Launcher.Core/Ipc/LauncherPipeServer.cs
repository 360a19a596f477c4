using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using Plataforma.Contracts.Catalog;
using Plataforma.Contracts.Launcher;
using Plataforma.Launcher.Core.Auth;

namespace Plataforma.Launcher.Core.Ipc;

/// <summary>
/// Atiende a un juego lanzado en su pipe con nombre: mensajes de <see cref="LauncherIpc" /> en
/// frames de <see cref="IpcFraming" />, <c>hello</c> primero, y eventos del launcher hacia el juego.
/// </summary>
public sealed class LauncherPipeServer : IAsyncDisposable
{
    private static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(5);

    private readonly string _pipeName;
    private readonly GameIpcSession _session;
    private readonly IGameIpcBackend _backend;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _write = new(1, 1);
    private NamedPipeServerStream? _pipe;
    private Task _loop = Task.CompletedTask;
    private bool _ready;

    public LauncherPipeServer(string pipeName, GameIpcSession session, IGameIpcBackend backend)
    {
        _pipeName = pipeName;
        _session = session;
        _backend = backend;
    }

    /// <summary>Abre el pipe (lanza si no puede) y atiende conexiones en segundo plano.</summary>
    public void Start()
    {
        var first = CreatePipe();
        _loop = Task.Run(() => ServeAsync(first));
    }

    /// <summary>Manda un evento al juego conectado (tras su hello); sin juego, no hace nada.</summary>
    public async Task PublishAsync(string @event, string version)
    {
        if (_ready && _pipe is { } pipe)
        {
            try
            {
                await SendAsync(pipe, new IpcMessage(LauncherIpc.ProtocolVersion, null, LauncherIpc.Messages.Event,
                    Event: @event, Version: version), _stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // El juego ya se desconectó.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private NamedPipeServerStream CreatePipe() =>
        new(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var token = _stop.Token;
        // Un juego que se reconecta encuentra otra vez el pipe; cada conexión empieza sin hello.
        while (true)
        {
            try
            {
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                    _pipe = pipe;
                    await ServeConnectionAsync(pipe, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // El juego cortó la conexión a mitad de un mensaje, o quien conectó no es este usuario.
            }
            finally
            {
                _ready = false;
                _pipe = null;
            }

            try
            {
                pipe = CreatePipe();
            }
            catch (IOException ex)
            {
                Trace.TraceWarning("No se pudo reabrir el pipe del juego ({0}).", ex.Message);
                return;
            }
        }
    }

    private async Task ServeConnectionAsync(Stream pipe, CancellationToken token)
    {
        while (true)
        {
            var frame = await IpcFraming.ReadAsync(pipe, token, BodyTimeout).ConfigureAwait(false);
            switch (frame.Status)
            {
                case IpcReadStatus.Closed:
                    return;
                // Tras un tamaño malo o un frame roto no hay modo de resincronizar: se contesta y se corta.
                case IpcReadStatus.TooLarge:
                    await SendAsync(pipe, Error(null, LauncherIpc.ErrorCodes.TooLarge, "El mensaje supera el tamaño máximo."), token).ConfigureAwait(false);
                    return;
                case IpcReadStatus.Invalid:
                    await SendAsync(pipe, Error(null, LauncherIpc.ErrorCodes.BadRequest, "Mensaje mal formado."), token).ConfigureAwait(false);
                    return;
            }

            var reply = LauncherIpc.TryParseRequest(frame.Body, out var request)
                ? await HandleAsync(request!, token).ConfigureAwait(false)
                : Error(null, LauncherIpc.ErrorCodes.BadRequest, "Mensaje mal formado.");
            await SendAsync(pipe, reply, token).ConfigureAwait(false);
        }
    }

    private async Task<IpcMessage> HandleAsync(IpcRequest request, CancellationToken token)
    {
        if (request.Type == LauncherIpc.Requests.Hello)
        {
            if (request.V != LauncherIpc.ProtocolVersion)
            {
                return Error(request.Id, LauncherIpc.ErrorCodes.UnsupportedVersion,
                    $"Versión de protocolo no admitida; el launcher habla la {LauncherIpc.ProtocolVersion}.");
            }

            _ready = true;
            return new IpcMessage(LauncherIpc.ProtocolVersion, request.Id, LauncherIpc.Messages.Hello,
                Hello: new IpcHello(LauncherIpc.ProtocolVersion, _backend.LauncherVersion ?? "",
                    _session.Slug, _session.Version, _session.ServerAddress));
        }

        if (!_ready)
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.HelloRequired, "Falta el hello.");
        }

        if (request.Type == LauncherIpc.Requests.GetUser)
        {
            return _backend.CurrentUser is { } user
                ? new IpcMessage(LauncherIpc.ProtocolVersion, request.Id, LauncherIpc.Messages.User,
                    User: new IpcUser(user.Subject, user.DisplayName))
                : Error(request.Id, LauncherIpc.ErrorCodes.SessionExpired, "No hay sesión iniciada en el launcher.");
        }

        if (request.Type == LauncherIpc.Requests.GetTicket)
        {
            return await TicketAsync(request, token).ConfigureAwait(false);
        }

        return Error(request.Id, LauncherIpc.ErrorCodes.UnknownRequest, $"Petición desconocida: {request.Type}.");
    }

    private async Task<IpcMessage> TicketAsync(IpcRequest request, CancellationToken token)
    {
        var address = request.ServerAddress ?? _session.ServerAddress;
        if (!ServerAddress.IsValid(address))
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.BadRequest, "Falta una dirección de servidor válida.");
        }

        try
        {
            var ticket = await _backend.RequestTicketAsync(_session.Slug, address!, _session.Channel, token)
                .ConfigureAwait(false);
            return new IpcMessage(LauncherIpc.ProtocolVersion, request.Id, LauncherIpc.Messages.Ticket, Ticket: ticket);
        }
        catch (SessionExpiredException)
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.SessionExpired, "La sesión terminó. Inicia sesión otra vez.");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.NotOwned, "El juego no está en la biblioteca.");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.NoBuild, "No hay versión publicada en este canal.");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.RateLimited, "Demasiadas peticiones; espera un momento.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            return Error(request.Id, LauncherIpc.ErrorCodes.Unavailable, "El servicio no está disponible.");
        }
    }

    private async Task SendAsync(Stream pipe, IpcMessage message, CancellationToken token)
    {
        await _write.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await IpcFraming.WriteAsync(pipe, LauncherIpc.Serialize(message), token).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    private static IpcMessage Error(long? id, string code, string message) =>
        new(LauncherIpc.ProtocolVersion, id, LauncherIpc.Messages.Error, Error: new IpcError(code, message));
}
