/*
 * Tests drive the sysop console the way a caller would, by sending keystrokes and lines to
 * simulated sessions on an in-process Board. Each test waits for expected screen text and then
 * checks the database. ConsoleAsync is the shared entry point: it logs an admin on and opens the
 * console, so later keys land on the console menu. Each test builds and disposes its own Board, so
 * the tests share no state.
 */
using Norvizo.Data;

namespace Norvizo.Tests;

public class SysopTests
{
    /// <summary>
    /// Root is added only when FindUser returns null, so the helper also works on a board that
    /// already has Root. It waits for "Sysop:" so that the caller's next keys go to the console
    /// menu.
    /// </summary>
    static async Task<Caller> ConsoleAsync(Board b)
    {
        if (b.Db.FindUser("Root") is null) b.AddUser("Root", "pw", Access.Admin);
        var s = await b.LogonAsync("Root", "pw");
        s.Key('Z');
        await s.ExpectAsync("Sysop:");
        return s;
    }

    [Fact]
    public async Task ConsoleIsRefusedBelowCoSysop()
    {
        using var b = new Board();
        var c = await b.LogonAsync("Plain", "pw", add: true);
        c.Key('Z');
        await c.ExpectAsync("The sysop console needs SL 225");
    }

    [Fact]
    public async Task ValidateEditUserKickAndBroadcast()
    {
        // Four connections are open at once here: the one waiting at the handle prompt, Fresh,
        // Other and Root.
        using var b = new Board(o => o.MaxNodes = 4);
        var fresh = b.AddUser("Fresh", "pw", 10);
        // Fresh is saved as unvalidated so the 'V' queue lists it.
        fresh.Validated = false;
        b.Db.SaveUser(fresh);
        var waiting = b.Connect();
        await waiting.ExpectAsync("Handle");
        var f = await b.LogonAsync("Fresh", "pw");
        var other = await b.LogonAsync("Other", "pw", add: true);
        var s = await ConsoleAsync(b);
        s.Key('V');
        await s.ExpectAsync("Fresh");
        s.Key('Y');
        await s.ExpectAsync("pause");
        s.Key('\r');
        // Fresh's session must end before its validated security is read back from the database.
        f.Key('G');
        await f.EndedAsync();
        Assert.Equal(b.Opt.ValidatedSecurity, b.Db.FindUser("Fresh")!.Security);

        s.Key('U');
        // The edit prompts are answered in order: id, a blank answer, flags, credits, another
        // blank, then the note.
        s.Line(b.Db.FindUser("Other")!.Id.ToString());
        s.Line("");
        s.Line("zba");
        s.Line("500");
        s.Line("");
        s.Line("good egg");
        s.Key('Y');
        s.Key('\r');
        await s.ExpectAsync("Other saved");
        s.Key('\r');

        s.Key('B');
        s.Line("board goes down at midnight");
        await other.ExpectAsync("Root (sysop): board goes down at midnight");
        s.Key('\r');
        s.Key('K');
        // Kick asks for a node number, so it is looked up from the live node list by handle.
        s.Line(b.Nodes.All().Single(n => n.Handle == "Other").Node.ToString());
        await s.ExpectAsync("hung up");
        await other.EndedAsync();
        var o = b.Db.FindUser("Other")!;
        // Flags typed as "zba" are stored as "ABZ".
        Assert.Equal(("ABZ", 500, "good egg", 50, true), (o.Flags, o.Credits, o.Note, o.Security, o.Banned));

        waiting.Pipe.Dispose();
        await waiting.EndedAsync();
        f = await b.LogonAsync("Fresh", "pw");
        f.Key('Y');
        await f.ExpectAsync("security  50");
        // A broadcast sent before Fresh's second logon does not appear on its screen.
        Assert.DoesNotContain("midnight", f.Pipe.Screen);
    }

    [Fact]
    public async Task AreasNewsPollsAndFeedback()
    {
        using var b = new Board();
        // The feedback is added before Root logs on, so the logon notice counts one unread item;
        // reading it with 'F' brings the count to zero.
        b.Db.AddFeedback("Someone", "more doors please");
        b.AddUser("Root", "pw", Access.Admin);
        var s = b.Connect();
        s.Line("Root");
        s.Line("pw");
        await s.ExpectAsync("1 unread feedback for the sysop");
        s.Key('\r');
        s.Key('Z');
        s.Key('F');
        await s.ExpectAsync("more doors please");
        s.Key('\r');
        Assert.Equal(0, b.Db.UnreadFeedback());

        s.Key('A');
        s.Key('M');
        s.Key('A');
        s.Line("Hackers");
        s.Key('N');
        s.Line("");
        s.Line("20");
        s.Key('N');
        s.Line("");
        await s.ExpectAsync("saved");
        s.Key('\r');
        // A message is posted straight into area 1, so deleting that area is refused.
        b.Db.PostMessage(new ForumMessage { AreaId = 1, FromHandle = "x", Subject = "s", Body = "b", PostedUtc = DateTime.UtcNow, MsgId = "m1" });
        s.Key('A');
        s.Key('M');
        s.Key('D');
        s.Line("1");
        await s.ExpectAsync("That area holds messages");
        s.Key('\r');
        Assert.Equal((10, 20), b.Db.AllAreas().Where(a => a.Name == "Hackers").Select(a => (a.MinRead, a.MinPost)).Single());

        s.Key('N');
        s.Key('A');
        s.Line("Doors night");
        await s.ExpectAsync("Editor");
        // The trailing Ctrl-S ends the editor and saves the news item.
        s.Type("GRID WAR finals\u0013");
        await s.ExpectAsync("Saved");
        s.Key('\r');

        s.Key('P');
        s.Key('A');
        s.Line("Best door?");
        s.Line("Grid War");
        s.Line("IceBreaker");
        // A blank line ends the list of poll choices.
        s.Line("");
        await s.ExpectAsync("is open");
        s.Key('\r');
        var poll = b.Db.Polls().First(p => p.Question == "Best door?");

        var c = await b.LogonAsync("Caller", "pw", add: true);
        Assert.Contains("Doors night", c.Pipe.Screen);
        c.Key('V');
        c.Line(poll.Id.ToString());
        // The vote goes to choice 2, IceBreaker. After the poll closes, the tally shows it with
        // one vote and no longer asks for a choice.
        c.Line("2");
        await c.ExpectAsync("Vote counted");
        c.Key('\r');

        s.Key('P');
        s.Key('C');
        s.Line(poll.Id.ToString());
        await s.ExpectAsync("Closed");
        s.Key('\r');
        c.Key('V');
        c.Line(poll.Id.ToString());
        var shown = await c.ExpectAsync("pause");
        Assert.DoesNotContain("Your choice", shown);
        Assert.Contains("1  IceBreaker", shown);
    }

    [Fact]
    public async Task MenuAclChangeRefusesAKeyAtOnce()
    {
        using var b = new Board();
        var c = await b.LogonAsync("User", "pw", add: true);
        var s = await ConsoleAsync(b);
        // The ACL change on key 'O' reaches User's session, which was already logged on, at once.
        s.Key('M');
        s.Line("O");
        s.Line("");
        s.Key('N');
        s.Line("");
        await s.ExpectAsync("Saved");
        c.Key('O');
        await c.ExpectAsync("One-liners is switched off by the sysop");
        s.Key('\r');
        s.Key('D');
        await s.ExpectAsync($"{b.Runtime.Doors.Count} doors loaded");
        s.Key('\r');
        s.Key('C');
        // The config screen lists the telnet port.
        await s.ExpectAsync("telnet     2323");
    }
}
