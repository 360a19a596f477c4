namespace Plataforma.Contracts.Launcher;

/// <summary>
/// How a bounded read of one message off the embedded child's named-pipe IPC ended. Every
/// value except <see cref="Message"/> ends the read — and the connection it came from, since
/// the wire's framing can't resynchronize past a malformed length.
/// </summary>
public enum IpcReadStatus
{
    /// <summary>
    /// A complete, parsed message — the only status that carries a message to use.
    /// </summary>
    Message,

    /// <summary>
    /// The peer closed cleanly at a message boundary — end the connection quietly, not a
    /// warning.
    /// </summary>
    Closed,

    /// <summary>
    /// The 4-byte length prefix exceeded <see cref="LauncherIpc.MaxMessageBytes"/>, the buffer
    /// cap a malformed length prefix must never allocate past.
    /// </summary>
    TooLarge,

    /// <summary>
    /// The length prefix was fine, but <em>reading</em> the frame wasn't — the peer
    /// disconnected mid-frame — or the payload arrived but wasn't a valid message at all
    /// (malformed JSON).
    /// </summary>
    Invalid,
}
