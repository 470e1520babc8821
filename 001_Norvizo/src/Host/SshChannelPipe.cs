/*
 * Adapts an SSH channel to the board's pipe interface. Incoming data events push each byte into an
 * unbounded queue, which ReadByteAsync drains one byte at a time. Writes are CP437-encoded and
 * sent straight to the channel with no telnet escaping, and negotiation does nothing. EOF or close
 * completes the queue, so reads then report -1.
 */
using System.Buffers;
using System.Threading.Channels;
using FxSsh.Services;
using Norvizo.Terminal;

namespace Norvizo.Host;

/// <summary>SSH shell channel as an IBbsPipe — CP437 over ANSI-BBS, no IAC.</summary>
public sealed class SshChannelPipe : IBbsPipe
{
    private readonly FxSsh.Services.Channel _ssh;
    private readonly System.Threading.Channels.Channel<byte> _rx = System.Threading.Channels.Channel.CreateUnbounded<byte>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    public int Width { get; set; } = 80;
    public int Height { get; set; } = 24;
    public string TermType { get; set; } = "ansi-bbs";

    public SshChannelPipe(FxSsh.Services.Channel channel)
    {
        _ssh = channel;
        channel.DataReceived += (_, data) =>
        {
            foreach (var b in data)
            {
                _rx.Writer.TryWrite(b);
            }
        };
        channel.EofReceived += (_, _) => _rx.Writer.TryComplete();
        channel.CloseReceived += (_, _) => _rx.Writer.TryComplete();
    }

    public Task NegotiateAsync(CancellationToken ct) => Task.CompletedTask;

    public Task WriteAsync(string text, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Task.CompletedTask;
        }

        var bytes = Cp437.GetBytes(text);
        // Sending on a channel that is already disposed or closed throws. The exception is
        // swallowed, so the text is silently dropped.
        try
        {
            _ssh.SendData(bytes);
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }

        return Task.CompletedTask;
    }

    public async Task<int> ReadByteAsync(CancellationToken ct)
    {
        try
        {
            // WaitToReadAsync returns false once the queue is completed and empty, which ends the
            // loop with -1. Cancellation also yields -1.
            while (await _rx.Reader.WaitToReadAsync(ct))
            {
                if (_rx.Reader.TryRead(out var b))
                {
                    return b;
                }
            }
        }
        catch (OperationCanceledException) { return -1; }
        catch (ChannelClosedException) { return -1; }

        return -1;
    }

    public void Dispose()
    {
        // Completing the queue first lets any pending ReadByteAsync finish with -1 before the
        // channel is closed.
        _rx.Writer.TryComplete();
        try { _ssh.SendClose(); } catch { }
    }
}
