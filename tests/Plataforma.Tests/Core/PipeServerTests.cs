/*
 * Drives `LauncherPipeServer` over a real named pipe, the way a game would. It covers the hello
 * gate, the version check and the hello reply, then user lookup, ticket requests with each backend
 * failure mapped to an IPC error code, and unknown or malformed requests. It then checks a pushed
 * event and an oversized frame that closes the connection. The steps share one connection, so
 * their order matters: hello has to succeed before user and ticket requests, and the oversize step
 * has to come last on that pipe. A second connection then shows that the hello state does not
 * carry over.
 */
using System.IO.Pipes;
using System.Net;
using System.Text;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Tickets;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Ipc;

namespace Plataforma.Tests.Core;

public sealed class PipeServerTests
{
    [Fact]
    public async Task Serves_hello_user_ticket_errors_and_events()
    {
        // A GUID in the name keeps this server's pipe separate from any other test run.
        var name = "plat-" + Guid.NewGuid().ToString("N");
        var backend = new Backend();
        await using var server = new LauncherPipeServer(
            name, new GameIpcSession("my-game", "1.2.0", "stable", "play.example:7777"), backend);
        server.Start();
        await using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);

        // The first IpcRequest argument is the protocol version and the second is the request id;
        // any request sent before hello is refused.
        Assert.Equal(LauncherIpc.ErrorCodes.HelloRequired, (await Ask(pipe, new IpcRequest(1, 1, "getUser"))).Error?.Code);
        Assert.Equal(LauncherIpc.ErrorCodes.UnsupportedVersion, (await Ask(pipe, new IpcRequest(9, 2, "hello"))).Error?.Code);
        var hello = await Ask(pipe, new IpcRequest(1, 3, "hello", SdkVersion: "0.1"));
        // The reply carries request id 3 back, so the game can match it to its request; the
        // launcher version comes from the backend.
        Assert.Equal((3L, new IpcHello(1, "9.9.9", "my-game", "1.2.0", "play.example:7777")), (hello.Id, hello.Hello));

        Assert.Equal(new IpcUser("u1", "Ana"), (await Ask(pipe, new IpcRequest(1, 4, "getUser"))).User);
        backend.User = null;
        // Once the backend reports no current user, getUser fails with SessionExpired instead of
        // returning an empty user.
        Assert.Equal(LauncherIpc.ErrorCodes.SessionExpired, (await Ask(pipe, new IpcRequest(1, 5, "getUser"))).Error?.Code);

        var ticket = await Ask(pipe, new IpcRequest(1, 6, "getTicket"));
        // Without a ServerAddress, the ticket is requested for the session's own address, and the
        // fake backend builds the ticket as "t-" plus that address.
        Assert.Equal(("ticket", "t-play.example:7777"), (ticket.Type, ticket.Ticket?.Ticket));
        // Each address makes the fake backend throw one failure: 403 becomes NotOwned, 429 becomes
        // RateLimited, SessionExpiredException keeps its meaning and TaskCanceledException becomes
        // Unavailable; text that is not an address gives BadRequest.
        foreach (var (address, code) in new[]
                 {
                     ("denied.example:1", LauncherIpc.ErrorCodes.NotOwned),
                     ("busy.example:1", LauncherIpc.ErrorCodes.RateLimited),
                     ("gone.example:1", LauncherIpc.ErrorCodes.SessionExpired),
                     ("down.example:1", LauncherIpc.ErrorCodes.Unavailable),
                     ("not an address", LauncherIpc.ErrorCodes.BadRequest),
                 })
        {
            Assert.Equal(code, (await Ask(pipe, new IpcRequest(1, 7, "getTicket", ServerAddress: address))).Error?.Code);
        }

        Assert.Equal(LauncherIpc.ErrorCodes.UnknownRequest, (await Ask(pipe, new IpcRequest(1, 8, "dance"))).Error?.Code);
        // A frame that is not valid JSON is written directly, bypassing Serialize; the server
        // answers BadRequest and keeps the connection open, which the event read below relies on.
        await IpcFraming.WriteAsync(pipe, "{nope"u8.ToArray(), default);
        Assert.Equal(LauncherIpc.ErrorCodes.BadRequest, (await Read(pipe)).Error?.Code);

        await server.PublishAsync(LauncherIpc.Events.UpdateRequired, "1.3.0");
        // Events arrive unrequested on the same pipe, so the next frame read is the pushed
        // message.
        var pushed = await Read(pipe);
        Assert.Equal(("event", "updateRequired", "1.3.0"), (pushed.Type, pushed.Event, pushed.Version));

        // A length past the limit is answered and the connection closed.
        await pipe.WriteAsync(BitConverter.GetBytes(LauncherIpc.MaxMessageBytes + 1));
        // Only a length prefix is written, with no body, so the server must judge the size from
        // the prefix alone before reading anything further.
        Assert.Equal(LauncherIpc.ErrorCodes.TooLarge, (await Read(pipe)).Error?.Code);
        // After the TooLarge reply, the server hangs up and the next frame read reports Closed.
        Assert.Equal(IpcReadStatus.Closed, (await IpcFraming.ReadAsync(pipe, default)).Status);

        // The game can connect again once the closed pipe is reopened; the new connection starts without hello.
        await Task.Delay(200);
        await using var again = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await again.ConnectAsync(5000);
        // Hello state belongs to each connection, so the new client is gated again.
        Assert.Equal(LauncherIpc.ErrorCodes.HelloRequired, (await Ask(again, new IpcRequest(1, 9, "getTicket"))).Error?.Code);
    }

    /// <summary>
    /// Sends one request and takes the next frame as its answer, which only holds while no event is
    /// waiting to be read.
    /// </summary>
    private static async Task<IpcMessage> Ask(Stream pipe, IpcRequest request)
    {
        await IpcFraming.WriteAsync(pipe, LauncherIpc.Serialize(request), default);
        return await Read(pipe);
    }

    internal static async Task<IpcMessage> Read(Stream pipe)
    {
        // The 5-second token makes a missing reply fail the test instead of hanging it.
        var frame = await IpcFraming.ReadAsync(pipe, new CancellationTokenSource(5000).Token);
        // On failure, the assertion message shows the raw frame text, so a malformed reply can be
        // read.
        Assert.True(LauncherIpc.TryParseMessage(frame.Body, out var message), Encoding.UTF8.GetString(frame.Body ?? []));
        return message!;
    }

    /// <summary>
    /// A backend fake: the user can be cleared to null, and the ticket call fails or succeeds
    /// depending on the server address it gets.
    /// </summary>
    private sealed class Backend : IGameIpcBackend
    {
        public string? LauncherVersion => "9.9.9";

        public UserInfo? User { get; set; } = new("u1", "Ana", "ana@example.com");

        public UserInfo? CurrentUser => User;

        public Task<IssuedTicketDto> RequestTicketAsync(string slug, string serverAddress, string channel, CancellationToken cancellationToken) =>
            serverAddress switch
            {
                "denied.example:1" => throw new HttpRequestException(null, null, HttpStatusCode.Forbidden),
                "busy.example:1" => throw new HttpRequestException(null, null, HttpStatusCode.TooManyRequests),
                "gone.example:1" => throw new SessionExpiredException(),
                "down.example:1" => throw new TaskCanceledException(),
                _ => Task.FromResult(new IssuedTicketDto("t-" + serverAddress, DateTimeOffset.UtcNow, serverAddress, "c", "s")),
            };
    }
}
