using Norvizo.Data;

namespace Norvizo.Tests;

public class LogonTests
{
    /// <summary>
    /// Walks the new-account dialogue one prompt at a time. Each wait comes before the answer so
    /// that every line lands in its own field. The caller is returned at the main "Command" prompt.
    /// </summary>
    static async Task<Caller> NewAccountAsync(Board b, string handle, string password)
    {
        var c = b.Connect();
        await c.ExpectAsync("Handle");
        c.Line("NEW");
        await c.ExpectAsync("Handle");
        c.Line(handle);
        await c.ExpectAsync("Password");
        c.Line(password);
        await c.ExpectAsync("Again");
        c.Line(password);
        await c.ExpectAsync("Real name");
        c.Line("Real " + handle);
        await c.ExpectAsync("Location");
        c.Line("Night City");
        await c.ExpectAsync("ANSI");
        c.Key('Y');
        await c.ExpectAsync("pause");
        c.Key('\r');
        await c.ExpectAsync("Command");
        return c;
    }

    [Fact]
    public async Task FirstAccountIsSysopLaterOnesNewUserLevelAndLogonChecksPassword()
    {
        using var b = new Board();
        var first = await NewAccountAsync(b, "Neo", "matrix1");
        // G is expected to end the call with the goodbye text; Q below ends it with no text
        // awaited.
        first.Key('G');
        await first.ExpectAsync("thanks for the cycles");
        await first.EndedAsync();

        var second = await NewAccountAsync(b, "Trinity", "follow2");
        second.Key('Q');
        await second.EndedAsync();

        // Only the first account on an empty board gets Access.Admin and is validated; the next
        // one starts at level 10.
        Assert.Equal(Access.Admin, b.Db.FindUser("Neo")!.Security);
        Assert.True(b.Db.FindUser("Neo")!.Validated);
        Assert.Equal(10, b.Db.FindUser("Trinity")!.Security);

        // The lower-case "neo" shows that handle lookup ignores case. Calls is 2: the sign-up call
        // plus this logon.
        var again = await b.LogonAsync("neo", "matrix1");
        again.Key('Q');
        await again.EndedAsync();
        var neo = b.Db.FindUser("Neo")!;
        Assert.Equal(2, neo.Calls);
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), neo.LastOnDate);
        Assert.Contains(b.Db.LastCallers(), l => l.Handle == "Neo");

        var wrong = b.Connect();
        await wrong.ExpectAsync("Handle");
        wrong.Line("Neo");
        await wrong.ExpectAsync("Password");
        wrong.Line("nope");
        // A wrong password gets the same text as an unknown handle.
        await wrong.ExpectAsync("Wrong handle or password");
    }

    [Fact]
    public async Task TakenHandleAndBannedUserAreRefused()
    {
        using var b = new Board();
        b.AddUser("Case", "pw", 50);
        var banned = b.AddUser("Molly", "pw", 50);
        banned.Banned = true;
        b.Db.SaveUser(banned);

        var c = b.Connect();
        await c.ExpectAsync("Handle");
        c.Line("NEW");
        await c.ExpectAsync("Handle");
        // "case" is refused against the existing "Case", so the taken-handle check ignores case
        // too.
        c.Line("case");
        await c.ExpectAsync("That handle is taken");

        var m = b.Connect();
        await m.ExpectAsync("Handle");
        m.Line("Molly");
        await m.ExpectAsync("Password");
        m.Line("pw");
        await m.ExpectAsync("banned");
        await m.EndedAsync();
    }

    [Fact]
    public async Task MenuAclRefusesKeysByLevelSwitchAndFlags()
    {
        using var b = new Board();
        b.AddUser("Low", "pw", 10);
        // B is switched off and N needs flag X, which Low lacks. M is given no row here, yet the
        // test expects a level 20 rule for it.
        b.Db.SaveMenuAcl(new MenuAcl { Key = 'B', Name = "Bulletins", MinSl = 10, Enabled = false });
        b.Db.SaveMenuAcl(new MenuAcl { Key = 'N', Name = "News", MinSl = 10, Enabled = true, Flags = "X" });
        var c = await b.LogonAsync("Low", "pw");
        c.Key('M');
        await c.ExpectAsync("Messages needs SL 20, you have 10");
        // Enter clears each refusal's pause before the next menu key.
        c.Key('\r');
        c.Key('B');
        await c.ExpectAsync("Bulletins is switched off");
        c.Key('\r');
        c.Key('N');
        await c.ExpectAsync("News needs flags X");
    }

    [Fact]
    public async Task NodeTableShowsTheCallerAndIsFreedAtLogoff()
    {
        using var b = new Board();
        b.AddUser("Dixie", "pw", 50);
        var c = await b.LogonAsync("Dixie", "pw");
        var node = Assert.Single(b.Nodes.All());
        Assert.Equal("Dixie", node.Handle);
        Assert.Equal("main menu", node.Status);
        // Test callers connect from loopback.
        Assert.Equal("127.0.0.1", node.Ip);
        Assert.True(node.TimeLeft > 0);
        c.Key('Q');
        await c.EndedAsync();
        Assert.Empty(b.Nodes.All());
    }

    [Fact]
    public async Task CallerWithNoTimeLeftIsHungUp()
    {
        // Allowance 30 minus 30 already used today leaves 0, so the call ends right after the
        // password. Both lines are typed without waiting, and the input waits in the pipe.
        using var b = new Board(o => o.DailyMinutes = 30);
        var u = b.AddUser("Spent", "pw", 50);
        u.LastOnDate = DateTime.UtcNow.ToString("yyyy-MM-dd");
        u.MinutesToday = 30;
        b.Db.SaveUser(u);
        var c = b.Connect();
        await c.ExpectAsync("Handle");
        c.Line("Spent");
        c.Line("pw");
        await c.ExpectAsync("Your time is up for today");
        await c.EndedAsync();
    }

    [Fact]
    public async Task IdleCallerIsHungUpAndMinutesAreKept()
    {
        // Nothing is typed after logon, so the 2-second idle limit hangs up. Those seconds add no
        // whole minute, so the stored 7 must stay.
        using var b = new Board(o => o.IdleSeconds = 2);
        var u = b.AddUser("Wintermute", "pw", 50);
        u.LastOnDate = DateTime.UtcNow.ToString("yyyy-MM-dd");
        u.MinutesToday = 7;
        b.Db.SaveUser(u);
        var c = await b.LogonAsync("Wintermute", "pw");
        await c.ExpectAsync("Idle too long");
        await c.EndedAsync();
        Assert.Equal(7, b.Db.FindUser("Wintermute")!.MinutesToday);
    }
}
