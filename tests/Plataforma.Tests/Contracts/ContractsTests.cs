/*
 * Tests for the shared contract helpers: server address checks, user-deletion stream entries, the
 * HTTP policy, and IPC framing and parsing. Each test feeds fixed inputs straight to static
 * helpers or a new policy and checks the result, with no state shared between tests.
 */
using Plataforma.Contracts.Catalog;
using Plataforma.Contracts.Deletion;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Net;

namespace Plataforma.Tests.Contracts;

public class ContractsTests
{
    /// <summary>
    /// An IPv6 host must be in brackets, the port must be above zero and written without a sign,
    /// and the host cannot be empty.
    /// </summary>
    [Theory]
    [InlineData("play.example.com:7777", true)]
    [InlineData("[fd00::1]:443", true)]
    [InlineData("fd00::1:443", false)]
    [InlineData("host:0", false)]
    [InlineData(":80", false)]
    [InlineData("host:+80", false)]
    public void Server_address_is_host_and_port(string address, bool valid) =>
        Assert.Equal(valid, ServerAddress.IsValid(address));

    [Fact]
    public void User_deletion_entries_round_trip_and_need_an_id()
    {
        Guid id = Guid.NewGuid();
        DateTimeOffset at = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);

        Assert.True(UserDeletionStream.TryParse(UserDeletionStream.Format(id, at), out Guid readId, out DateTimeOffset readAt));
        Assert.Equal((id, at), (readId, readAt));
        // A negative "at" value is read as the Unix epoch rather than rejected, while an entry
        // with Guid.Empty as its id and no time fails to parse.
        Assert.True(UserDeletionStream.TryParse([new("userId", id.ToString()), new("at", "-5")], out _, out readAt));
        Assert.Equal(DateTimeOffset.UnixEpoch, readAt);
        Assert.False(UserDeletionStream.TryParse([new("userId", Guid.Empty.ToString())], out _, out _));
    }

    /// <summary>
    /// HTTPS passes; plain HTTP only to loopback or a listed host. The "*" entry does not open
    /// plain HTTP to every host, a listed public IP is still refused, and URLs with user info or
    /// another scheme are refused.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.example.com/a", true)]
    [InlineData("http://127.0.0.1:5080/a", true)]
    [InlineData("http://build01/a", true)]
    [InlineData("http://cdn.example.com/a", false)]
    [InlineData("https://user:pw@cdn.example.com/a", false)]
    [InlineData("ftp://build01/a", false)]
    [InlineData("http://8.8.8.8/a", false)]
    public void Http_policy_allows_plain_http_only_to_local_or_approved_hosts(string url, bool allowed) =>
        Assert.Equal(allowed, new HttpPolicy(["build01", "8.8.8.8", "*"]).IsAllowed(new Uri(url)));

    [Fact]
    public async Task Ipc_frames_round_trip_and_bad_lengths_are_reported()
    {
        MemoryStream stream = new();
        await IpcFraming.WriteAsync(stream, LauncherIpc.Serialize(new IpcRequest(1, 7, "hello")), default);
        // Four raw bytes after the first frame form a second frame header that ReadAsync must
        // report as TooLarge instead of reading a body.
        stream.Write([1, 0, 1, 0]);
        stream.Position = 0;

        IpcReadResult first = await IpcFraming.ReadAsync(stream, default);
        Assert.True(LauncherIpc.TryParseRequest(first.Body, out IpcRequest? request));
        Assert.Equal((7L, "hello"), (request!.Id, request.Type));
        Assert.Equal(IpcReadStatus.TooLarge, (await IpcFraming.ReadAsync(stream, default)).Status);
        // A request without a type, and a message that is JSON null, are both rejected.
        Assert.False(LauncherIpc.TryParseRequest("{\"v\":1,\"id\":1}"u8, out _));
        Assert.False(LauncherIpc.TryParseMessage("null"u8, out _));
        // The first --plat-pipe argument wins, and a name with a parent-directory climb gives
        // null.
        Assert.Equal("pipe-1", LauncherIpc.FindPipeName(["x", "--plat-pipe=pipe-1", "--plat-pipe=b"]));
        Assert.Null(LauncherIpc.FindPipeName(["--plat-pipe=../x"]));
    }
}
