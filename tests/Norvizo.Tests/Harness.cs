using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Norvizo.Services;
using Norvizo.Data;
using Norvizo.Host;
using Norvizo.Options;
using Norvizo.Terminal;

namespace Norvizo.Tests;

/// <summary>A board on a temporary folder: its own database and themes, the built doors folder.</summary>
public sealed class Board : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "norvizo-test-" + Guid.NewGuid().ToString("N"));
    public BbsOptions Opt { get; }
    public BoardRuntime Runtime { get; }
    public BbsDb Db => Runtime.Db;
    public NodeHub Nodes => Runtime.Nodes;
    readonly CancellationTokenSource _stop = new();

    public Board(Action<BbsOptions>? tweak = null)
    {
        Directory.CreateDirectory(Dir);
        Opt = new BbsOptions
        {
            SqlitePath = Path.Combine(Dir, "data", "norvizo.db"),
            ThemesPath = Path.Combine(Dir, "Themes", "Cyberpunk"),
            DoorsPath = DoorsFolder,
        };
        tweak?.Invoke(Opt);
        ThemeSeed.Ensure(Opt);
        var options = Microsoft.Extensions.Options.Options.Create(Opt);
        var db = new BbsDb(Opt);
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        Runtime = new BoardRuntime(options, db, new NodeHub { Max = Opt.MaxNodes }, new EchoMailService(db, options, http));
    }

    /// <summary>Where the solution's build puts the doors, beside the board.</summary>
    public static string DoorsFolder
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d is not null && !File.Exists(Path.Combine(d.FullName, "Norvizo.sln"))) d = d.Parent;
            return Path.Combine(d!.FullName, "001_Norvizo", "doors");
        }
    }

    public Caller Connect(User? preauth = null)
    {
        var pipe = new ScriptPipe();
        var task = Task.Run(() => NodeSession.ServeAsync(Runtime, Nodes, pipe, "127.0.0.1", preauth, _stop.Token));
        return new Caller(pipe, task);
    }

    /// <summary>Makes an account straight in the database.</summary>
    public User AddUser(string handle, string password, int security)
    {
        var now = DateTime.UtcNow;
        return Db.CreateUser(new User
        {
            Handle = handle, PasswordHash = Db.Hasher.Hash(password), Security = security, Location = "Test",
            Validated = true, FirstOnUtc = now, LastOnUtc = now
        });
    }

    /// <summary>Connects and logs on with handle and password, up to the main menu.</summary>
    public async Task<Caller> LogonAsync(string handle, string password, bool add = false)
    {
        if (add) AddUser(handle, password, 50);
        var c = Connect();
        await c.ExpectAsync("Handle");
        c.Line(handle);
        await c.ExpectAsync("Password");
        c.Line(password);
        await c.ExpectAsync("pause");
        c.Key('\r');
        await c.ExpectAsync("Command");
        return c;
    }

    /// <summary>As the sysop's [Z][D]: the doors load again, so a game door reads its files again; the caller's door menu shows them.</summary>
    public async Task ReloadDoorsAsync(Caller atDoorMenu)
    {
        Runtime.ReloadDoors();
        atDoorMenu.Key('\r');
        await atDoorMenu.ExpectAsync("Door (Q quits)");
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>One caller on an in-memory line: what is typed in, and the screen as plain text.</summary>
public sealed class Caller(ScriptPipe pipe, Task session)
{
    int _mark;
    public ScriptPipe Pipe => pipe;
    public Task Session => session;

    public void Line(string text) => pipe.Type(text + "\r");
    public void Key(char k) => pipe.Type(k.ToString());
    public void Type(string raw) => pipe.Type(raw);

    /// <summary>Waits until the text appears after the last match; returns everything up to it.</summary>
    public async Task<string> ExpectAsync(string text, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var screen = pipe.Screen;
            var at = screen.IndexOf(text, _mark, StringComparison.Ordinal);
            if (at >= 0)
            {
                var seen = screen[_mark..(at + text.Length)];
                _mark = at + text.Length;
                return seen;
            }
            if (session.IsCompleted && pipe.Screen.Length == screen.Length) break;
            await Task.Delay(10);
        }
        throw new Xunit.Sdk.XunitException($"Never saw \"{text}\". Screen since the last match:\n{pipe.Screen[_mark..]}");
    }

    /// <summary>Waits until one of the texts appears after the last match; returns which one came first.</summary>
    public async Task<int> ExpectAnyAsync(params string[] texts)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            var screen = pipe.Screen;
            var at = texts.Select(t => screen.IndexOf(t, _mark, StringComparison.Ordinal)).ToList();
            var best = Enumerable.Range(0, texts.Length).Where(i => at[i] >= 0).OrderBy(i => at[i]).DefaultIfEmpty(-1).First();
            if (best >= 0)
            {
                _mark = at[best] + texts[best].Length;
                return best;
            }
            await Task.Delay(10);
        }
        throw new Xunit.Sdk.XunitException($"Never saw any of \"{string.Join("\", \"", texts)}\". Screen since the last match:\n{pipe.Screen[_mark..]}");
    }

    /// <summary>Waits for the session to end (hangup).</summary>
    public async Task EndedAsync(int seconds = 10)
    {
        if (await Task.WhenAny(session, Task.Delay(seconds * 1000)) != session)
            throw new Xunit.Sdk.XunitException("The session did not end. Screen:\n" + pipe.Screen[_mark..]);
    }
}

public sealed class ScriptPipe : IBbsPipe
{
    readonly Channel<byte> _in = Channel.CreateUnbounded<byte>();
    readonly StringBuilder _out = new();
    public int Width { get; set; } = 80;
    public int Height { get; set; } = 24;
    public string TermType => "ansi-bbs";
    public bool Disposed { get; private set; }

    public string Screen { get { lock (_out) return Pipe.Strip(_out.ToString()); } }
    public string Raw { get { lock (_out) return _out.ToString(); } }

    /// <summary>ASCII, control keys included, goes as it is; the rest as CP437.</summary>
    public void Type(string text)
    {
        foreach (var ch in text)
            foreach (var b in ch < 128 ? new[] { (byte)ch } : Cp437.GetBytes(ch.ToString())) _in.Writer.TryWrite(b);
    }

    public Task NegotiateAsync(CancellationToken ct) => Task.CompletedTask;

    public Task WriteAsync(string text, CancellationToken ct)
    {
        lock (_out) _out.Append(text);
        return Task.CompletedTask;
    }

    public async Task<int> ReadByteAsync(CancellationToken ct)
    {
        try { return await _in.Reader.ReadAsync(ct); }
        catch (OperationCanceledException) { return -1; }
        catch (ChannelClosedException) { return -1; }
    }

    public void Dispose() { Disposed = true; _in.Writer.TryComplete(); }
}
