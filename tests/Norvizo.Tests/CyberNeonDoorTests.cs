/*
 * Tests the CyberNeon Stories door in two ways. CyberNeonDoorTests plays the door as a logged-on
 * caller: it creates a character, rewrites the saved game through GameStore, reloads the doors,
 * then walks through jobs, shops, implants, a bounty, the sewers, levelling and a new chronicle.
 * CyberNeonRuleTests calls GameEngine directly, with no board, and each test instance gets its own
 * temporary folder and character that Dispose deletes.
 */
using System.Text.RegularExpressions;
using CyberNeonStories;

namespace Norvizo.Tests;

/// <summary>
/// An xUnit collection keeps its tests from running at the same time as each other, which matters
/// because this test deletes and rewrites the door's data folder.
/// </summary>
[Collection("doors")]
public class CyberNeonDoorTests
{
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "data", "doors", "cyberneon");
    const string Menu = "[Q]uit";
    static readonly string[] Prompts = { "  > ", "blow> " };

    /// <summary>
    /// Loads the saved game, changes its only character and saves it. Single throws if there is no
    /// character or more than one. The running door sees the change only after ReloadDoorsAsync.
    /// </summary>
    static void Edit(Action<Character> change)
    {
        var store = new CyberNeonStories.GameStore(Folder);
        change(store.State.Characters.Single());
        store.Save();
    }

    /// <summary>Past the result's pause to the next prompt: the menu ("  > ") or a fight ("blow> ").</summary>
    static async Task<string> NextAsync(Caller c)
    {
        // Waiting for the pause first means the prompt returned is the one after this result, not
        // an older one still on screen.
        await c.ExpectAsync("pause");
        c.Key('\r');
        // ExpectAnyAsync gives the index of whichever prompt came first, and that index is mapped
        // back to the prompt text.
        return Prompts[await c.ExpectAnyAsync(Prompts)];
    }

    static async Task FightOutAsync(Caller c)
    {
        // Sends blows one key at a time, each followed by NextAsync. It returns as soon as the
        // menu prompt is back and fails the test if the fixed key list runs out mid-fight.
        foreach (var k in "FTSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS")
        {
            c.Key(k);
            if (await NextAsync(c) == "  > ") return;
        }
        throw new Xunit.Sdk.XunitException("The fight did not end.");
    }

    [Fact]
    public async Task RunTheStreetTheBarrensAndTheSewers()
    {
        // Starting with no saved game makes the door ask for a new character.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        using var b = new Board();
        b.AddUser("Runner", "pw", 50);
        var c = await b.LogonAsync("Runner", "pw");
        c.Key('D');
        c.Key('C');
        await c.ExpectAsync("Street name");
        c.Line("Kira Volt");
        c.Key('F');
        await c.ExpectAsync("Street Samurai");
        c.Line("1");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('Q');
        await c.ExpectAsync("Door (Q quits)");
        // A full night of turns, a fat purse and a bruise, so that one visit can try everything.
        Edit(ch =>
        {
            ch.Turns = 60; ch.Nuyen = 20_000; ch.MaxHp = 400; ch.Hp = 395; ch.Stats.Meat = 20;
            ch.Skills.MeleeCombat = ch.Skills.Firearms = ch.Stats.Reaction = ch.Stats.Strength = 25;
            // Xp set to exactly Titles.XpToNext(4) is what lets the later L step raise the level
            // and give the Gutter Punk title.
            ch.Level = 4; ch.Xp = Titles.XpToNext(4); ch.HomeLevel = 1;
        });
        // The door reads the edited save only when the board reloads its doors.
        await b.ReloadDoorsAsync(c);

        c.Key('C');
        await c.ExpectAsync("Kira Volt  Street Samurai  Street Meat");
        c.Key('M');
        await c.ExpectAsync("You roll");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('S');
        c.Line("weapon");
        c.Line("1");
        await c.ExpectAsync("Merchant");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('S');
        c.Line("medical");
        c.Line("1");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('D');
        c.Key('H');
        await c.ExpectAsync("Street Doc");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('D');
        c.Key('I');
        var stock = await c.ExpectAsync("ware id");
        // Types back the eight-hex-digit id from the first stock line that matches up to 'meat 1
        // r1'.
        c.Line(Regex.Match(stock, @"([0-9a-f]{8})  \S[^\r\n]*meat 1 r1").Groups[1].Value);
        await c.ExpectAsync("Installed");
        Assert.Equal("  > ", await NextAsync(c));

        c.Key('B');
        var marks = await c.ExpectAsync("bounty id");
        // The id of the first mark is the first line that starts with spaces followed by eight hex
        // digits.
        c.Line(Regex.Match(marks, @"^\s+([0-9a-f]{8})\s", RegexOptions.Multiline).Groups[1].Value);
        await c.ExpectAsync("Choose your blow");
        Assert.Equal("blow> ", await NextAsync(c));
        await FightOutAsync(c);

        c.Key('P');
        await c.ExpectAsync("Twenty-five chambers");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('I');
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('R');
        Assert.Equal("  > ", await NextAsync(c));
        // Takes the direction from the last 'ways X' on screen, since earlier room text may still
        // be there. The move can start a fight, which is played out before going on.
        c.Key(Regex.Matches(c.Pipe.Screen, @"ways ([NESW])")[^1].Groups[1].Value[0]);
        if (await NextAsync(c) == "blow> ") await FightOutAsync(c);
        c.Key('X');
        await c.ExpectAsync("Street level");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('L');
        await c.ExpectAsync("New title: Gutter Punk. Three street tricks wait");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('H');
        await c.ExpectAsync("trick #");
        c.Line("1");
        await c.ExpectAsync("You learn");
        Assert.Equal("  > ", await NextAsync(c));
        c.Key('H');
        await c.ExpectAnyAsync("You now keep the", " wants ");
        Assert.Equal("  > ", await NextAsync(c));
        // N starts a new chronicle, and the three Q keys leave the door and the board. The logon
        // that follows expects the character to still be there.
        c.Key('N');
        await c.ExpectAsync("A new chronicle of CyberNeon Stories begins");
        c.Key('\r');
        c.Key('Q');
        c.Key('Q');
        c.Key('Q');
        await c.EndedAsync();

        c = await b.LogonAsync("Runner", "pw");
        c.Key('D');
        c.Key('C');
        await c.ExpectAsync("Kira Volt  Street Samurai");
    }
}

public class CyberNeonRuleTests : IDisposable
{
    /// <summary>
    /// A new Guid folder per test instance means no two tests share a saved game.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "neon-rules-" + Guid.NewGuid().ToString("N"));
    readonly GameEngine _eng;
    readonly Character _me;

    public CyberNeonRuleTests()
    {
        _eng = new GameEngine(new CyberNeonStories.GameStore(_dir));
        // Creates a Decker for user id 1, which GetByUser then finds by that id.
        Assert.True(_eng.Create(1, "t", "Test Runner", "Male", "Decker").Ok);
        _me = _eng.GetByUser(1)!;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void JobsCostATurnAndStopWhenTheNightIsSpent()
    {
        var turns = _me.Turns;
        _eng.Mission(_me);
        Assert.Equal(turns - 1, _me.Turns);
        // With no turns left, a job is refused with a message instead of running.
        _me.Turns = 0;
        Assert.Contains("The night is spent", _eng.Mission(_me).Text);
    }

    [Fact]
    public void SewersOpenOncePerDay()
    {
        Assert.True(_eng.EnterSewers(_me).Ok);
        // Entering fills 25 chambers, the same count the door test expects as 'Twenty-five
        // chambers'.
        Assert.Equal(25, _me.Dungeon.Count);
        _eng.LeaveSewers(_me);
        Assert.Contains("closed to you until tomorrow", _eng.EnterSewers(_me).Text);
    }

    [Fact]
    public void AFightEndsWhenTheFoeDrops()
    {
        // Touch runs before the marks are read, and First throws if the Barrens list is empty.
        _eng.Touch(_me);
        var mark = _me.Barrens.First();
        // A 1 HP mark against 500 HP should drop well inside the 200-move cap, so the fight ends
        // by the mark losing.
        mark.Hp = mark.MaxHp = 1;
        _me.Hp = _me.MaxHp = 500;
        Assert.True(_eng.BarrensHunt(_me, mark.Id).Ok);
        Assert.NotNull(_me.Fight);
        for (var i = 0; i < 200 && _me.Fight != null; i++) _eng.FightMove(_me, "strike");
        Assert.Null(_me.Fight);
        Assert.Equal(1, _me.PveWins);
        Assert.DoesNotContain(_me.Barrens, n => n.Id == mark.Id);
        Assert.Equal("Street Meat", _me.Title);
        Assert.Equal("Edgerunner", Titles.For(50));
        Assert.Equal(_me.Skills.MeleeCombat, _me.Skills.Get("melee combat"));
    }

    [Fact]
    public void AChallengerWhoWinsALiveTurfDuelTakesTheDistrict()
    {
        Assert.True(_eng.Create(2, "h", "Holder", "Male", "Decker").Ok);
        var holder = _eng.GetByUser(2)!;
        _eng.Touch(_me);
        _eng.Touch(holder);
        var turf = _eng.G.Districts.First();
        turf.ControllerId = holder.Id;
        holder.Hp = 1;
        _me.Hp = _me.MaxHp = 5000;
        Assert.Equal("Live turf", _eng.DistrictFight(_me, turf.Id).Title);
        var duel = _eng.G.Duels.Single();
        // Each move is made by whichever side the duel names as next. The 200-move cap turns a
        // stuck duel into failed asserts instead of a hang.
        for (var i = 0; i < 200 && duel.Live; i++)
            _eng.DuelMove(duel.WhoseId == _me.Id ? _me : holder, duel.Id, "strike");
        Assert.False(duel.Live);
        Assert.Equal((1, _me.Id), (_me.PvpWins, turf.ControllerId));
    }
}
