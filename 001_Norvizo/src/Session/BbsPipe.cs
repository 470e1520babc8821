using System.Net.Sockets;

namespace Norvizo.Session
{
    /// <summary>What kind of input event the reader produced. The
    /// enum is the on-the-wire framing — every wire format must
    /// translate into these codes so key handlers don't have to
    /// know which transport is in use.</summary>
    public enum StrokeKind
    {
        Char,        // printable ASCII / extended char (in Stroke.Char)
        Enter,       // Return
        Backspace,   // 0x08 or DEL
        Delete,      // forward delete
        Left, Right, Up, Down,
        Home, End,
        PageUp, PageDown,
        Tab,
        // Control-key editor shortcuts (FSE style):
        Save,        // ^S or ^Z
        Abort,       // ^A or ESC ESC
        KillEol,     // ^K
        KillLine,    // ^Y
        InsertLine,  // ^N
        Help,        // ^G
        /// <summary>
        /// Readers return this for sequences they cannot map, so handlers can drop unknown input
        /// without a transport-specific case.
        /// </summary>
        Ignore,      // unhandled / unknown sequence — caller should discard.
    }
}

namespace Norvizo.Host
{
    /// <summary>Unified BBS-side I/O. <see cref="TelnetSocket"/>
    /// and <see cref="SshChannelPipe"/> each implement this; callers don't care which
    /// transport is in use, just reading / writing text and parsing a
    /// keystroke.</summary>
    public interface IBbsPipe : IDisposable
    {
        int Width { get; }
        int Height { get; }
        string TermType { get; }             // "ANSI", "DUMB", or whatever the client claimed
        /// <summary>
        /// Call this before reading or writing, because Width, Height and TermType may depend on
        /// what the client reports here.
        /// </summary>
        Task NegotiateAsync(CancellationToken ct);
        Task WriteAsync(string text, CancellationToken ct);
        /// <summary>
        /// Returns one raw byte as an int, so callers turn bytes into StrokeKind values themselves.
        /// </summary>
        Task<int> ReadByteAsync(CancellationToken ct);
    }
}
