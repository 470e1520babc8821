// Replaces the FxSsh SSH server library's services (UserauthService, ConnectionService, Channel),
// which no registry here serves. Only the members that the board's SshHost and SshChannelPipe use
// are here; the protocol work is handed on to Microsoft.DevTunnels.Ssh.
using System.Security.Claims;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;

namespace FxSsh.Services;

public abstract class SshService
{
}

public sealed class UserauthArgs(string authMethod, string username, string password)
{
    public string AuthMethod { get; } = authMethod;
    public string Username { get; } = username;
    public string Password { get; } = password;
    public bool Result { get; set; }
}

/// <summary>Password logons: the Userauth handler decides through UserauthArgs.Result.</summary>
public sealed class UserauthService : SshService
{
    public event EventHandler<UserauthArgs>? Userauth;

    internal void OnAuthenticating(SshAuthenticatingEventArgs e)
    {
        if (e.AuthenticationType != SshAuthenticationType.ClientPassword)
        {
            return;
        }

        var args = new UserauthArgs("password", e.Username ?? "", e.Password ?? "");
        Userauth?.Invoke(this, args);
        if (args.Result)
        {
            e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity("password")));
        }
    }
}

public sealed class PtyArgs(string terminal, uint widthChars, uint heightRows)
{
    public string Terminal { get; } = terminal;
    public uint WidthChars { get; } = widthChars;
    public uint HeightRows { get; } = heightRows;
}

public sealed class CommandRequestedArgs(Channel channel, string shellType)
{
    public Channel Channel { get; } = channel;
    /// <summary>"shell", "exec" or "subsystem".</summary>
    public string ShellType { get; } = shellType;
}

/// <summary>Session channels: pty requests, and shell / exec / subsystem requests.</summary>
public sealed class ConnectionService : SshService
{
    public event EventHandler<PtyArgs>? PtyReceived;
    public event EventHandler<CommandRequestedArgs>? CommandOpened;

    internal void OnChannelOpening(SshChannelOpeningEventArgs e)
    {
        if (e.Request.ChannelType != SshChannel.SessionChannelType)
        {
            e.FailureReason = SshChannelOpenFailureReason.UnknownChannelType;
            return;
        }

        var channel = new Channel(e.Channel);
        e.Channel.Request += (_, r) =>
        {
            switch (r.RequestType)
            {
                case ChannelRequestTypes.Terminal:
                    var pty = r.Request.ConvertTo<TerminalRequestMessage>();
                    PtyReceived?.Invoke(this, new PtyArgs(pty.Term ?? "", pty.Columns, pty.Rows));
                    r.IsAuthorized = true;
                    break;
                case ChannelRequestTypes.Shell or ChannelRequestTypes.Command or "subsystem":
                    r.IsAuthorized = r.RequestType == ChannelRequestTypes.Shell;
                    var type = r.RequestType == ChannelRequestTypes.Command ? "exec" : r.RequestType;
                    // Raised once the reply is on its way, so the shell's first output follows it.
                    r.ResponseContinuation = _ =>
                    {
                        CommandOpened?.Invoke(this, new CommandRequestedArgs(channel, type));
                        return Task.CompletedTask;
                    };
                    break;
            }
        };
    }
}

/// <summary>One session channel's data in and out.</summary>
public sealed class Channel
{
    private readonly SshChannel _channel;

    internal Channel(SshChannel channel)
    {
        _channel = channel;
        channel.DataReceived += (_, data) =>
        {
            DataReceived?.Invoke(this, data.ToArray());
            channel.AdjustWindow((uint)data.Count);
        };
        channel.Closed += (_, _) =>
        {
            EofReceived?.Invoke(this, EventArgs.Empty);
            CloseReceived?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler? EofReceived;
    public event EventHandler? CloseReceived;

    public void SendData(byte[] data)
    {
        if (_channel.IsClosed)
        {
            throw new ObjectDisposedException(nameof(Channel));
        }

        _channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(data), CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Ends the channel (EOF, then close) and lets the client act on it: it writes out what it holds
    /// and ends the session itself. The session is disconnected only if the client has not within a bound.
    /// </summary>
    public void SendClose()
    {
        var session = _channel.Session;
        var ended = new TaskCompletionSource();
        session.Closed += (_, _) => ended.TrySetResult();
        if (!_channel.IsClosed)
        {
            _channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.Empty, CancellationToken.None).Wait(TimeSpan.FromSeconds(2));
            _channel.CloseAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(2));
        }

        _ = Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(5)))
            .ContinueWith(_ => session.CloseAsync(SshDisconnectReason.ByApplication, "bye"));
    }
}
