// Replaces the FxSsh SSH server library (SshServer, StartingInfo, Session, KeyGenerator), which no
// registry here serves. Only the members that the board's SshHost uses are here; key exchange,
// encryption and authentication are handed on to Microsoft.DevTunnels.Ssh.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using FxSsh.Services;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;

namespace FxSsh;

public sealed class StartingInfo(IPAddress localAddress, int port, string serverBanner)
{
    public IPAddress LocalAddress { get; } = localAddress;
    public int Port { get; } = port;
    /// <summary>Kept for callers; the protocol library announces its own version string.</summary>
    public string ServerBanner { get; } = serverBanner;
}

/// <summary>Listens for TCP connections and runs an SSH server session on each.</summary>
public sealed class SshServer(StartingInfo info) : IDisposable
{
    private readonly List<IKeyPair> _hostKeys = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;

    public event EventHandler<Session>? ConnectionAccepted;

    /// <summary>A host key as PEM: "ssh-rsa" takes an RSA key, "ecdsa-sha2-*" an EC key.</summary>
    public void AddHostKey(string type, string pem)
    {
        if (type.StartsWith("ecdsa", StringComparison.Ordinal))
        {
            using var ec = System.Security.Cryptography.ECDsa.Create();
            ec.ImportFromPem(pem);
            var pair = new Microsoft.DevTunnels.Ssh.Algorithms.ECDsa.KeyPair();
            pair.ImportParameters(ec.ExportParameters(true));
            _hostKeys.Add(pair);
        }
        else
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            var pair = new Rsa.KeyPair(null);
            pair.ImportParameters(rsa.ExportParameters(true));
            _hostKeys.Add(pair);
        }
    }

    public void Start()
    {
        _stop = new CancellationTokenSource();
        _listener = new TcpListener(info.LocalAddress, info.Port);
        _listener.Start();
        _ = AcceptLoopAsync(_listener, _stop.Token);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(ct);
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => RunSessionAsync(socket), ct);
        }
    }

    private async Task RunSessionAsync(Socket socket)
    {
        var config = new SshSessionConfiguration();
        config.AuthenticationMethods.Clear();
        config.AuthenticationMethods.Add(Microsoft.DevTunnels.Ssh.Messages.AuthenticationMethods.Password);
        var ssh = new SshServerSession(config, new System.Diagnostics.TraceSource("FxSsh")) { Credentials = new SshServerCredentials(_hostKeys.ToArray()) };
        var session = new Session(socket, ssh);
        ConnectionAccepted?.Invoke(this, session);
        session.RegisterServices();
        try
        {
            await ssh.ConnectAsync(new NetworkStream(socket, ownsSocket: true));
        }
        catch
        {
            session.Close();
        }
    }

    public void Stop()
    {
        _stop?.Cancel();
        _listener?.Stop();
    }

    public void Dispose()
    {
        Stop();
        _stop?.Dispose();
    }
}

/// <summary>One client connection: its services and its end.</summary>
public sealed class Session
{
    private readonly Socket _socket;
    private readonly SshServerSession _ssh;
    private readonly UserauthService _auth = new();
    private readonly ConnectionService _connection = new();
    private int _closed;

    internal Session(Socket socket, SshServerSession ssh)
    {
        _socket = socket;
        _ssh = ssh;
        ssh.Authenticating += (_, e) => _auth.OnAuthenticating(e);
        ssh.ChannelOpening += (_, e) => _connection.OnChannelOpening(e);
        ssh.Closed += (_, _) => Close();
    }

    public event EventHandler? Disconnected;
    public event EventHandler<SshService>? ServiceRegistered;

    internal void RegisterServices()
    {
        ServiceRegistered?.Invoke(this, _auth);
        ServiceRegistered?.Invoke(this, _connection);
    }

    internal void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1)
        {
            return;
        }

        try { _socket.Dispose(); } catch { }
        Disconnected?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Host keys as PEM, for SshServer.AddHostKey.</summary>
public static class KeyGenerator
{
    public static string GenerateRsaKeyPem(int bits)
    {
        using var rsa = RSA.Create(bits);
        return rsa.ExportRSAPrivateKeyPem();
    }

    public static string GenerateECDsaKeyPem(string curve)
    {
        using var ec = System.Security.Cryptography.ECDsa.Create(curve switch
        {
            "nistp384" => ECCurve.NamedCurves.nistP384,
            "nistp521" => ECCurve.NamedCurves.nistP521,
            _ => ECCurve.NamedCurves.nistP256,
        });
        return ec.ExportECPrivateKeyPem();
    }
}
