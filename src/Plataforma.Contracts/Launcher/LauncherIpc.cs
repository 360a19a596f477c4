/*
 * Carries a small JSON request and reply protocol over a byte stream. Each message is framed as a
 * 4-byte little-endian length followed by a UTF-8 JSON body of at most 64 KiB. A peer gets the
 * channel name from a command-line argument with FindPipeName, serializes records such as
 * IpcRequest and IpcMessage with Serialize, and sends them through IpcFraming.WriteAsync. The
 * receiver calls IpcFraming.ReadAsync and passes the body to TryParseRequest or TryParseMessage
 * only for a Message status. Both sides share one set of serializer options.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Plataforma.Contracts.Tickets;

namespace Plataforma.Contracts.Launcher;

public static class LauncherIpc
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Limit on a frame body, 65,536 bytes, checked both when writing and when reading.
    /// </summary>
    public const int MaxMessageBytes = 64 * 1024;
    public const string PipeArgumentName = "--plat-pipe";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and dropping nulls
    /// keeps unused optional members such as Error or Ticket out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Only the first argument with the "--plat-pipe=" prefix is examined. If its value is empty,
    /// longer than 128 characters, or holds anything but ASCII letters, digits, '-', '.' or '_',
    /// the result is null even when a later argument would pass. For example, "--plat-pipe=game_1"
    /// yields "game_1" and "--plat-pipe=a/b" yields null.
    /// </summary>
    public static string? FindPipeName(IEnumerable<string> args)
    {
        const string prefix = PipeArgumentName + "=";
        foreach (var argument in args)
        {
            if (!argument.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var value = argument[prefix.Length..];
            return value.Length is > 0 and <= 128 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
                ? value
                : null;
        }

        return null;
    }

    public static byte[] Serialize<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, Json);

    /// <summary>
    /// Returns false for malformed JSON, a JSON null, or an empty Type, and in the last case the
    /// out value is still set.
    /// </summary>
    public static bool TryParseRequest(ReadOnlySpan<byte> body, out IpcRequest? request)
    {
        if (TryParse(body, out request))
        {
            return !string.IsNullOrEmpty(request!.Type);
        }

        return false;
    }

    public static bool TryParseMessage(ReadOnlySpan<byte> body, out IpcMessage? message)
    {
        if (TryParse(body, out message))
        {
            return !string.IsNullOrEmpty(message!.Type);
        }

        return false;
    }

    /// <summary>
    /// Turns JSON errors into a false result instead of throwing.
    /// </summary>
    private static bool TryParse<T>(ReadOnlySpan<byte> body, out T? value) where T : class
    {
        try
        {
            value = JsonSerializer.Deserialize<T>(body, Json);
            return value is not null;
        }
        catch (JsonException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Wire values for IpcRequest.Type, and the classes below hold the values for IpcMessage.Type,
    /// IpcMessage.Event and IpcError.Code.
    /// </summary>
    public static class Requests
    {
        public const string Hello = "hello";
        public const string GetUser = "getUser";
        public const string GetTicket = "getTicket";
    }

    public static class Messages
    {
        public const string Hello = "hello";
        public const string User = "user";
        public const string Ticket = "ticket";
        public const string Error = "error";
        public const string Event = "event";
    }

    public static class Events
    {
        public const string UpdateRequired = "updateRequired";
    }

    public static class ErrorCodes
    {
        public const string BadRequest = "bad_request";
        public const string TooLarge = "message_too_large";
        public const string UnsupportedVersion = "unsupported_version";
        public const string HelloRequired = "hello_required";
        public const string UnknownRequest = "unknown_request";
        public const string SessionExpired = "session_expired";
        public const string NotOwned = "not_owned";
        public const string NoBuild = "no_build";
        public const string RateLimited = "rate_limited";
        public const string Unavailable = "unavailable";
    }
}

public sealed record IpcRequest(
    int V,
    long Id,
    string Type,
    string? SdkVersion = null,
    string? ServerAddress = null);

/// <summary>
/// Id is nullable, so a message can go out without referring to a request, and the optional members
/// carry the payload that fits Type.
/// </summary>
public sealed record IpcMessage(
    int V,
    long? Id,
    string Type,
    IpcError? Error = null,
    IpcHello? Hello = null,
    IpcUser? User = null,
    IssuedTicketDto? Ticket = null,
    string? Event = null,
    string? Version = null);

public sealed record IpcError(string Code, string Message);

public sealed record IpcHello(
    int IpcVersion,
    string LauncherVersion,
    string GameSlug,
    string GameVersion,
    string? ServerAddress = null);

public sealed record IpcUser(string UserId, string DisplayName);

public static class IpcFraming
{
    /// <summary>
    /// Oversized or empty bodies throw before any byte is written. The prefix and body are sent as
    /// one buffer in one write, then flushed.
    /// </summary>
    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        if (body.Length == 0 || body.Length > LauncherIpc.MaxMessageBytes)
        {
            throw new InvalidOperationException("El mensaje IPC está vacío o supera el tamaño máximo.");
        }

        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame.AsMemory(4));
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A stream ending inside the header gives Closed. A length of zero or below gives Invalid, and
    /// one above the limit gives TooLarge, both without consuming the body bytes.
    /// </summary>
    public static async Task<IpcReadResult> ReadAsync(Stream stream, CancellationToken cancellationToken, TimeSpan? bodyTimeout = null)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return new IpcReadResult(IpcReadStatus.Closed, []);
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > LauncherIpc.MaxMessageBytes)
        {
            return new IpcReadResult(length <= 0 ? IpcReadStatus.Invalid : IpcReadStatus.TooLarge, []);
        }

        var body = new byte[length];
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout covers only the body, so waiting for a header lasts as long as the caller's
        // token allows. With a 5-second timeout, a header announcing 100 bytes followed by only 40
        // in that time gives Invalid.
        if (bodyTimeout is { } delay)
        {
            timeout.CancelAfter(delay);
        }

        try
        {
            return await ReadExactAsync(stream, body, timeout.Token).ConfigureAwait(false)
                ? new IpcReadResult(IpcReadStatus.Message, body)
                : new IpcReadResult(IpcReadStatus.Invalid, []);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the body timeout fired, because cancellation of the caller's own
            // token still propagates.
            return new IpcReadResult(IpcReadStatus.Invalid, []);
        }
    }

    /// <summary>
    /// Loops because one stream read may return fewer bytes than requested, and returns true only
    /// when the buffer is full.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
            // A zero-byte read means the peer closed; a partial header or body at that point is
            // dropped, and ReadAsync reports a cut header as Closed and a cut body as Invalid.
            if (read == 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }
}
