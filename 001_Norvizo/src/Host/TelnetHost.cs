using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Norvizo.Options;
using Norvizo.Session;
using Norvizo.Terminal;

namespace Norvizo.Host;

/// <summary>
/// Accepts TCP connections on the telnet port and serves each one on its own task through
/// NodeSession, with TelnetSocket doing the wire framing. TelnetSocket announces echo,
/// suppress-go-ahead and binary mode, and asks for window size and terminal type. It doubles every
/// 255 byte it writes and strips IAC sequences while reading, so the session sees only data bytes.
/// Window-size and terminal-type subnegotiations update Width, Height and TermType as they arrive
/// in the input.
/// </summary>
public sealed class TelnetHost(IOptions<BbsOptions> opt, BoardRuntime runtime, NodeHub nodes) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var o = opt.Value;
        ThemeSeed.Ensure(o);
        var listener = new TcpListener(IPAddress.Any, o.TelnetPort);
        listener.Start();
        runtime.Db.Syslog($"Telnet listening on {o.TelnetPort}");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Cancelling the accept ends the loop, and the finally block then stops the
                    // listener.
                    client = await listener.AcceptTcpClientAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Each connection runs independently. The accept loop never waits for a session to
                // finish.
                _ = Task.Run(() => Handle(client, stoppingToken), stoppingToken);
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task Handle(TcpClient client, CancellationToken hostCt)
    {
        // Disposes the TcpClient when the session returns.
        using var _ = client;
        client.NoDelay = true;
        // The address becomes empty when the endpoint is not an IP endpoint.
        var ip = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
        var pipe = new TelnetSocket(client.GetStream());
        // Telnet callers arrive with no pre-authenticated user.
        await NodeSession.ServeAsync(runtime, nodes, pipe, ip, null, hostCt);
    }
}

/// <summary>Telnet wire framing — IAC negotiation + CP437 ANSI.</summary>
public sealed class TelnetSocket : IBbsPipe
{
    private const byte Iac = 255;
    private const byte Will = 251;
    private const byte Wont = 252;
    private const byte Do = 253;
    private const byte Dont = 254;
    private const byte Sb = 250;
    private const byte Se = 240;
    private const byte Echo = 1;
    private const byte Sga = 3;
    private const byte Binary = 0;
    private const byte Ttype = 24;
    private const byte Naws = 31;

    private readonly NetworkStream _stream;
    private readonly byte[] _one = new byte[1];

    public int Width { get; private set; } = 80;
    public int Height { get; private set; } = 24;
    public string TermType { get; private set; } = "unknown";

    public TelnetSocket(NetworkStream stream)
    {
        _stream = stream;
    }

    public async Task NegotiateAsync(CancellationToken ct)
    {
        // WILL ECHO tells the client that the server echoes input, so the client stops echoing
        // locally.
        await SendOpt(Will, Echo, ct);
        await SendOpt(Will, Sga, ct);
        await SendOpt(Do, Sga, ct);
        await SendOpt(Will, Binary, ct);
        await SendOpt(Do, Binary, ct);
        await SendOpt(Do, Naws, ct);
        await SendOpt(Do, Ttype, ct);
        // IAC SB TTYPE SEND IAC SE asks the client to report its terminal type. The reply is
        // parsed by ReadByteAsync.
        await SendIac(new[] { Iac, Sb, Ttype, (byte)1, Iac, Se }, ct);
    }

    public async Task WriteAsync(string text, CancellationToken ct)
    {
        var src = Terminal.Cp437.GetBytes(text);
        var list = new List<byte>(src.Length + 8);
        foreach (var b in src)
        {
            list.Add(b);
            // A data byte of 255 would otherwise be read as IAC, so it is sent twice. For example,
            // 0x41 0xFF goes out as 0x41 0xFF 0xFF.
            if (b == Iac)
            {
                list.Add(Iac);
            }
        }

        await _stream.WriteAsync(list.ToArray(), ct);
        await _stream.FlushAsync(ct);
    }

    public async Task<int> ReadByteAsync(CancellationToken ct)
    {
        while (true)
        {
            var b = await RawAsync(ct);
            if (b < 0)
            {
                return b;
            }

            if (b != Iac)
            {
                return b;
            }

            var cmd = await RawAsync(ct);
            if (cmd < 0)
            {
                return cmd;
            }

            // IAC IAC is an escaped literal 255 and is passed through as data.
            if (cmd == Iac)
            {
                return Iac;
            }

            // Option replies are consumed and not answered. Only the option byte is read past.
            if (cmd is Will or Wont or Do or Dont)
            {
                var opt = await RawAsync(ct);
                if (opt < 0)
                {
                    return opt;
                }

                continue;
            }

            if (cmd == Sb)
            {
                var opt = await RawAsync(ct);
                var data = new List<byte>();
                while (true)
                {
                    var x = await RawAsync(ct);
                    if (x < 0)
                    {
                        return x;
                    }

                    // Inside a subnegotiation, IAC SE ends it. IAC followed by any other byte
                    // keeps that byte, so IAC IAC stores 255.
                    if (x == Iac)
                    {
                        var y = await RawAsync(ct);
                        if (y == Se)
                        {
                            break;
                        }

                        if (y >= 0)
                        {
                            data.Add((byte)y);
                        }

                        continue;
                    }

                    data.Add((byte)x);
                }

                if (opt == Naws && data.Count >= 4)
                {
                    // NAWS carries big-endian 16-bit width and height. For example, bytes
                    // 0,100,0,30 give 100x30. Width is clamped to 40–132 and height to 24–60.
                    Width = Math.Clamp((data[0] << 8) | data[1], 40, 132);
                    Height = Math.Clamp((data[2] << 8) | data[3], 24, 60);
                }
                else if (opt == Ttype && data.Count > 1)
                {
                    // The first data byte of a TTYPE reply is skipped and the rest is decoded as
                    // the terminal name.
                    TermType = Terminal.Cp437.GetString(data.ToArray(), 1, data.Count - 1).Trim();
                }
            }
        }
    }

    /// <summary>
    /// Reads one byte through the shared one-byte buffer. End of stream, cancellation and any other
    /// read error all map to -1.
    /// </summary>
    private async Task<int> RawAsync(CancellationToken ct)
    {
        try
        {
            var n = await _stream.ReadAsync(_one, ct);
            return n == 0 ? -1 : _one[0];
        }
        catch (OperationCanceledException)
        {
            return -1;
        }
        catch
        {
            return -1;
        }
    }

    private Task SendOpt(byte cmd, byte opt, CancellationToken ct) => SendIac(new[] { Iac, cmd, opt }, ct);

    private async Task SendIac(byte[] bytes, CancellationToken ct)
    {
        await _stream.WriteAsync(bytes, ct);
        await _stream.FlushAsync(ct);
    }

    public void Dispose() => _stream.Dispose();
}
