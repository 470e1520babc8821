/*
 * Starts the whole host on free telnet, HTTP and SSH ports with a temporary data folder, adds a
 * user, and logs on with a real SSH client. Shell opens a channel with a pty request and a shell
 * request, collects what arrives as stripped CP437 text, and lets the test wait for text after the
 * last match. The test checks the main menu and the pty width, a wrong password, the guest's
 * handle prompt, and that logging off ends the channel but not the session.
 */
using System.Diagnostics;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;
using Microsoft.Extensions.DependencyInjection;
using Norvizo.Data;
using Norvizo.Host;
using Norvizo.Terminal;

namespace Norvizo.Tests;

public class SshTests
{
    sealed class Shell(SshChannel channel)
    {
        readonly SshChannel _channel = channel;
        readonly StringBuilder _seen = new();
        /// <summary>
        /// End of the last match, so each ExpectAsync searches only after it and a repeated prompt
        /// is found in order.
        /// </summary>
        int _mark;
        public readonly TaskCompletionSource Ended = new();

        public static async Task<Shell> OpenAsync(SshClientSession session, uint columns)
        {
            var shell = new Shell(await session.OpenChannelAsync());
            shell._channel.DataReceived += (_, d) =>
            {
                // Locked because this handler and ExpectAsync use the buffer from different
                // threads.
                lock (shell._seen) shell._seen.Append(Pipe.Strip(Cp437.GetString(d.ToArray(), 0, d.Count)));
                // Gives back window space for what was read so the server can keep sending.
                shell._channel.AdjustWindow((uint)d.Count);
            };
            shell._channel.Closed += (_, _) => shell.Ended.TrySetResult();
            await shell._channel.RequestAsync(new TerminalRequestMessage { Term = "xterm", Columns = columns, Rows = 30 });
            await shell._channel.RequestAsync(new ShellRequestMessage());
            return shell;
        }

        public Task SendAsync(string text) => _channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(Encoding.ASCII.GetBytes(text)), default);

        public async Task ExpectAsync(string text)
        {
            // Polls every 10 ms up to 1000 times, about ten seconds, then fails showing the
            // unmatched tail.
            for (var i = 0; i < 1000; i++)
            {
                lock (_seen)
                {
                    var at = _seen.ToString().IndexOf(text, _mark, StringComparison.Ordinal);
                    if (at >= 0) { _mark = at + text.Length; return; }
                }
                await Task.Delay(10);
            }
            lock (_seen) throw new Xunit.Sdk.XunitException($"Never saw \"{text}\" in:\n{_seen.ToString()[_mark..]}");
        }
    }

    static async Task<(SshClientSession Session, bool Ok)> ConnectAsync(int port, string user, string password)
    {
        var client = new SshClient(new SshSessionConfiguration(), new TraceSource("test"));
        var session = await client.OpenSessionAsync("127.0.0.1", port);
        // Answers the server authentication check with an empty principal, so any host key is
        // accepted.
        session.Authenticating += (_, e) => e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal());
        return (session, await session.AuthenticateAsync(new SshClientCredentials(user, password)));
    }

    [Fact]
    public async Task SshLogonLandsOnTheMainMenuWithThePtySize()
    {
        var dir = Path.Combine(Path.GetTempPath(), "norvizo-ssh-" + Guid.NewGuid().ToString("N"));
        var sshPort = EchoTests.FreePort();
        await using var app = Program.Build(new[]
        {
            $"--Bbs:TelnetPort={EchoTests.FreePort()}", $"--Bbs:HttpPort={EchoTests.FreePort()}", $"--Bbs:SshPort={sshPort}",
            $"--Bbs:SqlitePath={dir}/b.db", $"--Bbs:ThemesPath={dir}/Themes/Cyberpunk", $"--Bbs:DoorsPath={dir}/none"
        });
        await app.StartAsync();
        var rt = app.Services.GetRequiredService<BoardRuntime>();
        var now = DateTime.UtcNow;
        rt.Db.CreateUser(new User { Handle = "Neo", PasswordHash = rt.Db.Hasher.Hash("redpill"), Security = 50, FirstOnUtc = now, LastOnUtc = now });
        // A short wait before the first connection.
        await Task.Delay(500);

        var (session, ok) = await ConnectAsync(sshPort, "Neo", "redpill");
        Assert.True(ok);
        var shell = await Shell.OpenAsync(session, 120);
        await shell.ExpectAsync("pause");
        await shell.SendAsync("\r");
        await shell.ExpectAsync("handle Neo");
        await shell.ExpectAsync("Command");
        // The board's single caller reports the width of 120 given in the pty request.
        Assert.Equal(120, Assert.Single(rt.Callers()).Width);

        Assert.False((await ConnectAsync(sshPort, "Neo", "bluepill")).Ok);

        // The handle bbs gets in with any password and lands at the board's own handle prompt.
        var (guest, guestOk) = await ConnectAsync(sshPort, "bbs", "whatever");
        Assert.True(guestOk);
        var logon = await Shell.OpenAsync(guest, 80);
        await logon.ExpectAsync("Handle (or NEW)");

        // The goodbye screen, then the channel's end; the client, not the server, ends the session.
        await shell.SendAsync("G");
        await shell.ExpectAsync("LINK DROP");
        await shell.Ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Waits after the channel ends, then checks the session is still open.
        await Task.Delay(500);
        Assert.False(session.IsClosed);

        await app.StopAsync();
    }
}
