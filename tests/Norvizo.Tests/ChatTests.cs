/*
 * Drives the board's chat and page features end to end. Scripted callers log on through Board,
 * send keys and lines, and wait for text on their screens. The chat test moves three callers
 * between rooms and checks who sees which line. The page test runs once with no sysop on line and
 * once with one.
 */
using Norvizo.Data;

namespace Norvizo.Tests;

public class ChatTests
{
    /// <summary>
    /// Adds and logs on the handle, presses C and waits for the caller's own join line, so the
    /// returned caller is already in #main.
    /// </summary>
    static async Task<Caller> InChatAsync(Board b, string handle)
    {
        var c = await b.LogonAsync(handle, "pw", add: true);
        c.Key('C');
        await c.ExpectAsync($"{handle} joins #main");
        return c;
    }

    [Fact]
    public async Task CallersChatLiveInRoomsAndWhispersReachOnlyTheirTarget()
    {
        using var b = new Board();
        var a = await InChatAsync(b, "Ann");
        var z = await InChatAsync(b, "Zed");
        var q = await InChatAsync(b, "Quinn");
        await a.ExpectAsync("Zed joins #main");
        a.Line("hello grid");
        await z.ExpectAsync("<Ann> hello grid");
        await q.ExpectAsync("<Ann> hello grid");
        z.Line("/who");
        await z.ExpectAsync("#main: Ann, Quinn, Zed");
        a.Line("/me waves");
        await z.ExpectAsync("* Ann waves");
        // The whisper target is typed in lower case and shows as typed, though /who lists the name
        // as Zed.
        a.Line("/msg zed meet me");
        await z.ExpectAsync("*Ann → zed* meet me");
        q.Line("/join alley");
        await a.ExpectAsync("Quinn leaves #main");
        z.Line("/join alley");
        await q.ExpectAsync("Zed joins #alley");
        z.Line("just us");
        await q.ExpectAsync("<Zed> just us");
        // Ann is alone in #main now, so her own echo is the only sign her line was handled before
        // Quinn's screen is checked below.
        a.Line("anyone?");
        await a.ExpectAsync("<Ann> anyone?");
        q.Line("/who");
        await q.ExpectAsync("#alley: Quinn, Zed");
        // Quinn was not the whisper target and had left #main before Ann's last line, so neither
        // text may reach Quinn.
        Assert.DoesNotContain("meet me", q.Pipe.Screen);
        Assert.DoesNotContain("anyone?", q.Pipe.Screen);
        q.Line("/quit");
        await z.ExpectAsync("Quinn leaves #alley");
        await q.ExpectAsync("Command");
    }

    [Fact]
    public async Task PageReachesAnOnlineSysopOrOffersAComment()
    {
        using var b = new Board();
        var caller = await b.LogonAsync("Caller", "pw", add: true);
        caller.Key('P');
        caller.Line("need help");
        await caller.ExpectAsync("No sysop is on line");
        caller.Key('Y');
        await caller.ExpectAsync("Editor");
        caller.Type("call me\u0013");
        await caller.ExpectAsync("The sysop will read it");
        caller.Key('\r');

        // A CoSysop logon is enough for the second page to reach a sysop instead of offering a
        // comment.
        b.AddUser("Root", "pw", Access.CoSysop);
        var sysop = await b.LogonAsync("Root", "pw");
        caller.Key('P');
        caller.Line("locked out");
        await caller.ExpectAsync("The sysop has been paged");
        await sysop.ExpectAsync("Page from Caller on node 1: locked out");
        Assert.Contains(b.Db.RecentLog(), l => l.Contains("Page from Caller") && l.Contains("locked out"));
    }
}
