/*
 * Runs the SSH listener as a background service when it is enabled. It loads or creates RSA and
 * ECDSA host keys under data/ssh, and keeps a Conn record per connection holding the address, the
 * authenticated user and the terminal size. Password login accepts a fixed list of guest handles
 * with any password, leaving User null, or a registered, unbanned user whose password verifies.
 * PTY requests copy their size into the Conn, and each shell request reads it and starts
 * NodeSession on a worker task. The listener runs until the stopping token fires.
 */
using System.Collections.Concurrent;
using FxSsh;
using FxSsh.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Options;
using Norvizo.Session;

namespace Norvizo.Host;

public sealed class SshHost(IOptions<BbsOptions> opt, BoardRuntime runtime, NodeHub nodes) : BackgroundService
{
    private static readonly string[] GuestNames = { "bbs", "guest", "new", "oblivion", "norvizo", "anonymous" };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var o = opt.Value;
        // When SSH is disabled or the port is not positive, the service returns without creating
        // keys or listening.
        if (!o.SshEnabled || o.SshPort <= 0)
        {
            return;
        }

        Directory.CreateDirectory(Path.Combine("data", "ssh"));
        var rsaPath = "data/ssh/host_rsa.pem";
        var ecPath = "data/ssh/host_ecdsa256.pem";

        // Generated keys are written to disk, so later starts reuse the same host identity.
        var rsa = LoadOrCreate(rsaPath, () => KeyGenerator.GenerateRsaKeyPem(2048));
        var ec = LoadOrCreate(ecPath, () => KeyGenerator.GenerateECDsaKeyPem("nistp256"));

        var server = new SshServer(new StartingInfo(System.Net.IPAddress.Any, o.SshPort, "SSH-2.0-Norvizo"));
        server.AddHostKey("ssh-rsa", rsa);
        server.AddHostKey("ecdsa-sha2-nistp256", ec);

        var state = new ConcurrentDictionary<FxSsh.Session, Conn>();

        server.ConnectionAccepted += (_, session) =>
        {
            var conn = new Conn { Ip = RemoteIp(session) };
            state[session] = conn;

            // Drops the connection's entry on disconnect. The event closures below keep their own
            // reference to conn.
            session.Disconnected += (_, _) => state.TryRemove(session, out var _);

            session.ServiceRegistered += (_, svc) =>
            {
                switch (svc)
                {
                    case UserauthService auth:
                        auth.Userauth += (_, e) => OnAuth(e, conn);
                        break;
                    case ConnectionService conn2:
                        conn2.PtyReceived += (_, e) =>
                        {
                            if (e.WidthChars > 0)
                            {
                                // Sizes are clamped to the range the board renders. For example,
                                // 200 columns becomes 132, 30 columns becomes 40, and 10 rows
                                // becomes 16.
                                conn.Width = Math.Clamp((int)e.WidthChars, 40, 132);
                            }

                            if (e.HeightRows > 0)
                            {
                                conn.Height = Math.Clamp((int)e.HeightRows, 16, 60);
                            }

                            if (!string.IsNullOrWhiteSpace(e.Terminal))
                            {
                                conn.Term = e.Terminal;
                            }
                        };
                        conn2.CommandOpened += (_, e) => OnShell(e, conn, stoppingToken);
                        break;
                }
            };
        };

        try
        {
            server.Start();
            runtime.Db.Syslog($"SSH listening on {o.SshPort}");
            // A delay of -1 waits indefinitely, so the listener stays up until stoppingToken
            // cancels.
            try { await Task.Delay(-1, stoppingToken); } catch (OperationCanceledException) { }
        }
        catch (Exception ex)
        {
            runtime.Db.Syslog("SSH listen failed: " + ex.Message);
        }
        finally
        {
            try { server.Stop(); } catch { }
            server.Dispose();
        }
    }

    private void OnAuth(UserauthArgs e, Conn conn)
    {
        // Starts as a rejection, so every early return below denies the login.
        e.Result = false;

        // Only password auth
        if (!string.Equals(e.AuthMethod, "password", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var handle = (e.Username ?? "").Trim();
        var pass = e.Password ?? "";

        if (handle.Length == 0)
        {
            return;
        }

        // Guest handles are accepted with any password. The session then starts with no
        // pre-authenticated user.
        if (GuestNames.Any(g => g.Equals(handle, StringComparison.OrdinalIgnoreCase)))
        {
            conn.User = null;
            e.Result = true;
            return;
        }

        var user = runtime.Db.FindUser(handle);
        if (user is null)
        {
            runtime.Db.Syslog($"SSH unknown handle {handle} from {conn.Ip}");
            return;
        }

        if (user.Banned)
        {
            runtime.Db.Syslog($"SSH banned handle {handle} from {conn.Ip}");
            return;
        }

        // Each failed lookup, ban or password mismatch is logged with the handle and remote
        // address, and the login is denied.
        if (!runtime.Db.Hasher.Verify(pass, user.PasswordHash))
        {
            runtime.Db.Syslog($"SSH bad password for {handle} from {conn.Ip}");
            return;
        }

        conn.User = user;
        e.Result = true;
    }

    private void OnShell(CommandRequestedArgs e, Conn conn, CancellationToken hostCt)
    {
        // Only interactive shell requests start a board session; other command types are ignored.
        if (!string.Equals(e.ShellType, "shell", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Size and terminal type are copied at this moment. PTY changes that arrive later do not
        // reach the pipe.
        var pipe = new SshChannelPipe(e.Channel) { Width = conn.Width, Height = conn.Height, TermType = conn.Term };
        // Not awaited. ServeAsync handles its own errors and releases the node.
        _ = Task.Run(() => NodeSession.ServeAsync(runtime, nodes, pipe, conn.Ip, conn.User, hostCt), hostCt);
    }

    private static string LoadOrCreate(string path, Func<string> make)
    {
        if (File.Exists(path))
        {
            return File.ReadAllText(path);
        }

        var pem = make();
        File.WriteAllText(path, pem);
        return pem;
    }

    private static string RemoteIp(FxSsh.Session session)
    {
        try
        {
            // Reads the session's non-public _socket field through reflection. If the field is
            // absent, is not a socket, or the read fails, the address falls back to "ssh".
            var socketField = typeof(FxSsh.Session).GetField("_socket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var socket = socketField?.GetValue(session) as System.Net.Sockets.Socket;
            if (socket?.RemoteEndPoint is System.Net.IPEndPoint ep)
            {
                return ep.Address.ToString();
            }
        }
        catch { }

        return "ssh";
    }

    private sealed class Conn
    {
        public User? User { get; set; }
        public string Ip { get; set; } = "ssh";
        public int Width { get; set; } = 80;
        public int Height { get; set; } = 24;
        public string Term { get; set; } = "ansi-bbs";
    }
}
