/*
 * Tests the board's bundled doors and the door SDK services. A scripted caller opens the door menu
 * and plays GRID WAR, ICEBREAKER and NIGHT MARKET, and the tests check credits, the log and what
 * each door saved in the board's door store, including after a dropped call. Two tests skip the
 * menu and build a DoorContext directly to check how the store is scoped by door id and user, and
 * which handles the host lists as online.
 */
using System.Text.RegularExpressions;
using Norvizo.Data;

namespace Norvizo.Tests;

public class DoorTests
{
    /// <summary>
    /// Adds the user at the given security level (50 unless passed), logs on and opens the door
    /// menu.
    /// </summary>
    static async Task<Caller> AtDoorMenuAsync(Board b, string handle, int security = 50)
    {
        b.AddUser(handle, "pw", security);
        var c = await b.LogonAsync(handle, "pw");
        c.Key('D');
        await c.ExpectAsync("Door (Q quits)");
        return c;
    }

    static int Credits(Board b, string handle) => b.Db.FindUser(handle)!.Credits;

    [Fact]
    public async Task DoorMenuListsTheLoadedDoorsBySecurity()
    {
        using var b = new Board();
        Assert.Contains(b.Runtime.Doors, d => d.Manifest.Name == "GRID WAR");
        // Lowering the Doors menu to security 10 lets the level-10 caller in, so the list shows
        // only the doors that level allows: GRID WAR must be absent.
        b.Db.SaveMenuAcl(new MenuAcl { Key = 'D', Name = "Doors", MinSl = 10, Enabled = true });
        b.AddUser("Newbie", "pw", 10);
        var c = await b.LogonAsync("Newbie", "pw");
        c.Key('D');
        var menu = await c.ExpectAsync("Door (Q quits)");
        Assert.Contains("[I] ICEBREAKER", menu);
        Assert.Contains("[N] NIGHT MARKET", menu);
        Assert.DoesNotContain("GRID WAR", menu);
        Assert.Contains("by Glasswire/7", menu);
    }

    [Fact]
    public async Task GridWarFightAndUpgradeKeepCreditsAndSheet()
    {
        using var b = new Board();
        var c = await AtDoorMenuAsync(b, "Fighter");
        c.Key('G');
        await c.ExpectAsync("GRID WAR");
        // While the caller is in a door, the only node's status is the door's name.
        Assert.Equal("GRID WAR", Assert.Single(b.Nodes.All()).Status);
        c.Key('F');
        var fight = await c.ExpectAsync("pause");
        var won = fight.Contains("Grid clear");
        c.Key('\r');
        c.Key('U');
        c.Key('A');
        await c.ExpectAsync("ATK 5");
        c.Key('Q');
        await c.ExpectAsync("Door (Q quits)");
        c.Key('Q');
        // Credits start at 100, a won fight adds 25 and the attack upgrade costs 40. A win leaves
        // 85 and a loss 60. The DEF upgrade later takes another 40.
        await c.ExpectAsync($"credits {100 + (won ? 25 : 0) - 40}");
        Assert.Equal(100 + (won ? 25 : 0) - 40, Credits(b, "Fighter"));

        c.Key('D');
        c.Key('G');
        await c.ExpectAsync($"W/L {(won ? "1/0" : "0/1")}");
        Assert.Contains(b.Db.RecentLog(), l => l.Contains("Fighter left GRID WAR"));
        Assert.Contains("Fighter", b.Db.DoorGet("door:gridwar", "ghosts"));

        c.Key('U');
        c.Key('D');
        await c.ExpectAsync("DEF 3");
        // Disposing the pipe drops the call while in the door. The DEF upgrade and its cost are
        // still expected in the stored sheet and credits.
        c.Pipe.Dispose();
        await c.EndedAsync();
        Assert.Contains("\"Def\":3", b.Db.DoorGet($"door:gridwar:user:{b.Db.FindUser("Fighter")!.Id}", "sheet"));
        Assert.Equal(100 + (won ? 25 : 0) - 80, Credits(b, "Fighter"));
    }

    [Fact]
    public async Task IceBreakerRefusesMalformedGuessesAndKeepsTheHall()
    {
        using var b = new Board();
        var c = await AtDoorMenuAsync(b, "Cracker");
        c.Key('I');
        await c.ExpectAsync("[1/8]");
        c.Line("AB");
        await c.ExpectAsync("Need 4 letters");
        await c.ExpectAsync("[1/8]");

        // Solve it: each guess is the first code that fits every answer so far.
        var codes = (from a in "ABCDEF" from b2 in "ABCDEF" from c2 in "ABCDEF" from d in "ABCDEF" select $"{a}{b2}{c2}{d}").ToList();
        // codes starts as all 6^4 = 1296 four-letter codes over A to F. Each round keeps only the
        // codes that would score the same against the guess, so codes[0] fits every answer so far.
        for (var round = 1; round <= 8; round++)
        {
            var guess = codes[0];
            c.Line(guess);
            // Finds the answer line by the guess echoed after ' ice  ' and reads its two digits as
            // exact and ice.
            var answer = Regex.Match(await c.ExpectAsync(" ice  " + guess), @"(\d) exact\s+(\d) ice");
            var (exact, ice) = (int.Parse(answer.Groups[1].Value), int.Parse(answer.Groups[2].Value));
            if (exact == 4) break;
            codes = codes.Where(code => Score(code, guess) == (exact, ice)).ToList();
        }

        await c.ExpectAsync("ICE down");
        c.Key('\r');
        c.Key('Q');
        await c.ExpectAsync("Command");
        Assert.True(Credits(b, "Cracker") >= 160);
        c.Key('D');
        c.Key('I');
        await c.ExpectAsync("Hall of chrome");
        await c.ExpectAsync("Cracker");
    }

    /// <summary>
    /// Scores a guess the way the door's answers are read. exact counts matching letters in
    /// matching places. common adds, for each letter, the smaller of its counts in the two codes,
    /// and ice is common minus exact. For example, secret AABC and guess ABAD give exact 1 and
    /// common 2 + 1 = 3, so (1, 2).
    /// </summary>
    static (int, int) Score(string secret, string guess)
    {
        var exact = Enumerable.Range(0, 4).Count(i => secret[i] == guess[i]);
        var common = "ABCDEF".Sum(g => Math.Min(secret.Count(x => x == g), guess.Count(x => x == g)));
        return (exact, common - exact);
    }

    [Fact]
    public async Task NightMarketBuySellAndPackSurviveANewCall()
    {
        using var b = new Board();
        var c = await AtDoorMenuAsync(b, "Shopper");
        c.Key('N');
        c.Key('B');
        c.Line("1");
        await c.ExpectAsync("Installed");
        c.Key('\r');
        // After item 1 only 20 credits remain, too few for item 3, which later costs the whole
        // 60-credit balance.
        c.Key('B');
        c.Line("3");
        await c.ExpectAsync("Not enough eddies");
        c.Key('\r');
        c.Key('Q');
        c.Key('Q');
        await c.ExpectAsync("credits 20");
        c.Key('Q');
        await c.EndedAsync();

        c = await b.LogonAsync("Shopper", "pw");
        c.Key('D');
        c.Key('N');
        await c.ExpectAsync("Pack: Kiroshi Optics");
        c.Key('S');
        c.Line("1");
        await c.ExpectAsync("Fenced for 40c");
        c.Key('\r');
        c.Key('Q');
        c.Key('Q');
        await c.ExpectAsync("credits 60");
        Assert.Equal(60, Credits(b, "Shopper"));

        c.Key('D');
        c.Key('N');
        c.Key('B');
        c.Line("3");
        await c.ExpectAsync("Installed");
        // The call drops right after the purchase, yet the spent credits and the Syn-Lungs pack
        // entry are expected to be stored.
        c.Pipe.Dispose();
        await c.EndedAsync();
        Assert.Equal(0, Credits(b, "Shopper"));
        Assert.Contains("Syn-Lungs", b.Db.DoorGet($"door:nightmarket:user:{b.Db.FindUser("Shopper")!.Id}", "pack"));
    }

    [Fact]
    public async Task DoorStoreScopesByDoorAndUser()
    {
        using var b = new Board();
        // Builds a door context with no logged-on session, just an AnsiIo over a ScriptPipe with a
        // newly added user.
        var io = new Norvizo.Session.AnsiIo(new ScriptPipe(), b.Opt) { User = b.AddUser("Kv", "pw", 50) };
        var one = new Norvizo.Host.DoorContext(b.Runtime, io, new Norvizo.Sdk.DoorManifest { Id = "one" }).Store;
        var two = new Norvizo.Host.DoorContext(b.Runtime, io, new Norvizo.Sdk.DoorManifest { Id = "two" }).Store;
        // Unset keys read as defaults: null for a list and 0 for an int.
        Assert.Null(await one.GetJsonAsync<List<int>>("k"));
        Assert.Equal(0, await one.GetUserJsonAsync<int>(1, "k"));
        await one.SetJsonAsync("k", new List<int> { 1, 2 });
        await one.SetUserJsonAsync(1, "k", 7);
        Assert.Equal(new[] { 1, 2 }, await one.GetJsonAsync<List<int>>("k"));
        Assert.Equal(7, await one.GetUserJsonAsync<int>(1, "k"));
        // User values are kept apart by user id, and door two sees nothing door one stored because
        // the store is keyed by manifest id.
        Assert.Equal(0, await one.GetUserJsonAsync<int>(2, "k"));
        Assert.Null(await two.GetJsonAsync<List<int>>("k"));
    }

    [Fact]
    public async Task HostListsOnlyLoggedOnHandles()
    {
        using var b = new Board();
        await b.LogonAsync("Zed", "pw", add: true);
        // The second connection waits at the Handle prompt without logging on, and Kv is only
        // added, so Zed is the only handle listed.
        await b.Connect().ExpectAsync("Handle");
        var io = new Norvizo.Session.AnsiIo(new ScriptPipe(), b.Opt) { User = b.AddUser("Kv", "pw", 50) };
        var host = new Norvizo.Host.DoorContext(b.Runtime, io, new Norvizo.Sdk.DoorManifest { Id = "one" }).Host;
        Assert.Equal(new[] { "Zed" }, host.OnlineHandles());
    }
}
