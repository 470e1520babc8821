/*
 * Plays two game doors through a caller session, the hall with its dungeon and the road, and
 * checks their rules directly on the engines. The session tests share the door folder under the
 * test output, so they sit in one non-parallel collection. Each session test starts a fresh hero
 * and edits the saved character on disk while the caller waits at the door menu, then asks the
 * board to reload the doors. Helpers step past each result's pause to the next prompt, and fight
 * by key until the fight prompt goes away. The rule tests build the engines over a private
 * temporary folder instead.
 */
using System.Text.RegularExpressions;
using MedievalQuest;

namespace Norvizo.Tests;

/// <summary>The game doors keep their state under the board's data/doors folder, so their tests do not run side by side.</summary>
[CollectionDefinition("doors", DisableParallelization = true)]
public class DoorFolderCollection { }

[Collection("doors")]
public class QuestDoorTests
{
    /// <summary>
    /// Shared by both session tests, and the hero save sits in its quest subfolder.
    /// </summary>
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "data", "doors");
    /// <summary>
    /// The prompts a result can lead back to, and NextAsync returns whichever appears first after
    /// the pause.
    /// </summary>
    static readonly string[] Prompts = { "hall>", "blow>", "dark>", "road>" };

    /// <summary>Past the result's pause, to whichever prompt comes next.</summary>
    static async Task<string> NextAsync(Caller c)
    {
        await c.ExpectAsync("pause");
        c.Key('\r');
        // ExpectAnyAsync's result is used as an index into Prompts.
        return Prompts[await c.ExpectAnyAsync(Prompts)];
    }

    /// <summary>Strikes, heavy blows and dodges until the fight is over.</summary>
    static async Task<string> FightOutAsync(Caller c)
    {
        // Tries H, D, P and B once each, answering B's ability question with 1, then repeats A.
        // The test fails only if the prompt is still blow> after the last move.
        var moves = "HDPBAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
        foreach (var m in moves)
        {
            c.Key(m);
            if (m == 'B') { await c.ExpectAsync("ability #"); c.Line("1"); }
            var at = await NextAsync(c);
            if (at != "blow>") return at;
        }
        throw new Xunit.Sdk.XunitException("The fight did not end.");
    }

    /// <summary>A new caller makes a human warrior in a fresh door folder and steps back out to the door menu.</summary>
    static async Task<Caller> NewHeroAsync(Board b, string handle, string name)
    {
        // Deleting the folder gives each test a new world, which is safe only because the
        // collection keeps door tests from running together.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        b.AddUser(handle, "pw", 50);
        var c = await b.LogonAsync(handle, "pw");
        // D opens the doors and M the hall game. After the name, M and the two answers of 1 lead
        // to the Human Warrior title checked next.
        c.Key('D');
        c.Key('M');
        await c.ExpectAsync("Name");
        c.Line(name);
        c.Key('M');
        c.Line("1");
        c.Line("1");
        await c.ExpectAsync(name + ", Thrall Human Warrior");
        Assert.Equal("hall>", await NextAsync(c));
        // Z goes back to the door menu, where Edit can change the save before a reload.
        c.Key('Z');
        return c;
    }

    static void Edit(Action<Character> change)
    {
        // Loads the quest save, changes its single character and writes it back. Single throws if
        // there is more than one hero, so this relies on NewHeroAsync's fresh folder.
        var store = new MedievalQuest.GameStore(Path.Combine(Folder, "quest"));
        change(store.State.Characters.Single());
        store.Save();
    }

    [Fact]
    public async Task PlayTheHallTheDungeonAndTheRoad()
    {
        using var b = new Board();
        var c = await NewHeroAsync(b, "Squire", "Aldric");
        await c.ExpectAsync("Door (Q quits)");
        // A hardier knight with a full purse of turns, so that one session can try everything.
        Edit(ch => { ch.Turns = 60; ch.Hp = ch.MaxHp = 400; ch.Stats.Combat = ch.Stats.Strength = 25; });
        // Reloads after the edit so re-entering the hall sees the changed character.
        await b.ReloadDoorsAsync(c);

        c.Key('M');
        await c.ExpectAsync("turns 60");
        c.Key('Q');
        await c.ExpectAsync("You roll");
        Assert.Equal("hall>", await NextAsync(c));

        c.Key('A');
        var list = await c.ExpectAsync("challenger id");
        // Takes the first 8-hex-digit id standing at the start of an indented line of the
        // challenger list.
        c.Line(Regex.Match(list, @"^\s+([0-9a-f]{8})\s", RegexOptions.Multiline).Groups[1].Value);
        await c.ExpectAsync("The sand");
        Assert.Equal("blow>", await NextAsync(c));
        Assert.Equal("hall>", await FightOutAsync(c));

        c.Key('D');
        await c.ExpectAsync("Twenty-five chambers");
        Assert.Equal("dark>", await NextAsync(c));
        c.Key('I');
        Assert.Equal("dark>", await NextAsync(c));
        c.Key('R');
        Assert.Equal("dark>", await NextAsync(c));
        // Walks out through the last exit listed after "ways" on screen. The room beyond may bring
        // a fight or more dark, so the next lines handle both, and X in the dark is expected to
        // lead back to hall>.
        c.Key(Regex.Matches(c.Pipe.Screen, @"ways ([NESW])")[^1].Groups[1].Value[0]);
        var at = await NextAsync(c);
        if (at == "blow>") at = await FightOutAsync(c);
        if (at == "dark>") { c.Key('X'); at = await NextAsync(c); }
        Assert.Equal("hall>", at);

        c.Key('K');
        c.Line("potion");
        c.Line("1");
        await c.ExpectAnyAsync("vial", "Vial", "potion", "Potion");
        Assert.Equal("hall>", await NextAsync(c));
        c.Key('K');
        c.Line("weapon");
        c.Line("1");
        Assert.Equal("hall>", await NextAsync(c));
        c.Key('I');
        Assert.Equal("hall>", await NextAsync(c));
        c.Key('T');
        Assert.Equal("hall>", await NextAsync(c));

        c.Key('X');
        await c.ExpectAsync("Buy a Timber Lean-to");
        Assert.Equal("hall>", await NextAsync(c));
        c.Key('S');
        await c.ExpectAsync("You now keep the Timber Lean-to");
        Assert.Equal("hall>", await NextAsync(c));
        c.Key('Z');
        await c.ExpectAsync("Door (Q quits)");
        Edit(ch => { ch.Xp = Titles.XpToNext(1); ch.Hp = 10; ch.Copper = 100_000; });
        await b.ReloadDoorsAsync(c);
        c.Key('M');
        c.Key('I');
        await c.ExpectAsync("HP and mana restored");
        Assert.Equal("hall>", await NextAsync(c));
        c.Key('X');
        await c.ExpectAsync("Level 1 → 2");
        Assert.Equal("hall>", await NextAsync(c));

        c.Key('R');
        await c.ExpectAsync("Tirell");
        await c.ExpectAsync("road>");
        c.Key('L');
        Assert.Equal("road>", await NextAsync(c));
        c.Key('A');
        // A in town is refused.
        await c.ExpectAsync("Towns do not roll the hundred");
        Assert.Equal("road>", await NextAsync(c));
        c.Key('N');
        await c.ExpectAsync("You go north");
        at = await NextAsync(c);
        if (at == "blow>") at = await FightOutAsync(c);
        // North may start a fight. If the hero is still on the road afterwards, S heads back, and
        // the second check covers a fight on the way.
        if (at == "road>") { c.Key('S'); at = await NextAsync(c); }
        if (at == "blow>") at = await FightOutAsync(c);
        c.Key('C');
        Assert.Equal("road>", await NextAsync(c));
        c.Key('I');
        Assert.Equal("road>", await NextAsync(c));
        // H returns to the hall, where N shows the news of Aldric's stronghold.
        c.Key('H');
        await c.ExpectAsync("hall>");
        c.Key('N');
        await c.ExpectAsync("Aldric claims a Timber Lean-to");
        await c.ExpectAsync("pause");
        c.Key('\r');
        c.Key('Z');
        c.Key('Q');
        c.Key('Q');
        await c.EndedAsync();

        // A new session shows the hero saved at level 2.
        c = await b.LogonAsync("Squire", "pw");
        c.Key('D');
        c.Key('M');
        await c.ExpectAsync("Aldric  Human Warrior");
        await c.ExpectAsync("lvl 2");
    }

    [Fact]
    public async Task AFallInTheHallClosesTheRoadForTheDay()
    {
        using var b = new Board();
        var c = await NewHeroAsync(b, "Wren", "Wren");
        await c.ExpectAsync("Door (Q quits)");
        // 1 HP and no potion, so the first hit taken ends the fight with her fallen.
        Edit(ch => { ch.Hp = 1; ch.Potion = null; });
        await b.ReloadDoorsAsync(c);

        c.Key('M');
        c.Key('A');
        var list = await c.ExpectAsync("challenger id");
        c.Line(Regex.Match(list, @"^\s+([0-9a-f]{8})\s", RegexOptions.Multiline).Groups[1].Value);
        var at = await NextAsync(c);
        // With no vial at her belt she lands no blow, so the foe's first hit drops her.
        for (var i = 0; i < 60 && at == "blow>"; i++) { c.Key('P'); at = await NextAsync(c); }
        // The fall also closes the road: entering it still works, but walking north is refused.
        Assert.Contains("The Nortazo road is closed until tomorrow as well.", c.Pipe.Screen);
        c.Key('R');
        await c.ExpectAsync("road>");
        c.Key('N');
        await c.ExpectAsync("No road turns remain until tomorrow's bell.");
    }
}

/// <summary>The hall's and the road's rules, straight on the engines over a temporary folder.</summary>
public class QuestRuleTests : IDisposable
{
    /// <summary>
    /// A unique temporary folder per test instance, removed again in Dispose.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "quest-rules-" + Guid.NewGuid().ToString("N"));
    readonly MedievalQuest.GameStore _store;
    readonly MedievalQuest.GameEngine _hall;
    readonly Character _me;

    public QuestRuleTests()
    {
        _store = new MedievalQuest.GameStore(_dir);
        _hall = new MedievalQuest.GameEngine(_store);
        // Each test starts with a new Human Warrior for user 1.
        Assert.True(_hall.Create(1, "tester", "Brand", "Male", "Human", "Warrior").Ok);
        _me = _hall.GetByUser(1)!;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void QuestCostsOneTurnAndNoneAreLeftAtZero()
    {
        var turns = _me.Turns;
        _hall.Quest(_me);
        Assert.Equal(turns - 1, _me.Turns);
        _me.Turns = 0;
        // At zero turns the quest is refused in its text.
        Assert.Contains("No turns remain", _hall.Quest(_me).Text);
    }

    [Fact]
    public void DungeonIsOncePerDayAndCostsFiveTurns()
    {
        var turns = _me.Turns;
        Assert.True(_hall.EnterDungeon(_me).Ok);
        // Entering costs 5 turns and lays out 25 chambers, and after leaving, a second entry the
        // same day is refused.
        Assert.Equal(turns - 5, _me.Turns);
        Assert.Equal(25, _me.Dungeon.Count);
        _hall.LeaveDungeon(_me);
        var again = _hall.EnterDungeon(_me);
        Assert.False(again.Ok);
        Assert.Contains("closed to you until tomorrow", again.Text);
    }

    [Fact]
    public void LevelUpNeedsAStrongholdAndTheExperience()
    {
        // Enough XP alone is not enough: the refusal names the Timber Lean-to. Buying it with
        // exactly its cost leaves 0 copper. One XP short is refused, and reaching the threshold
        // gives Level 2 with Xp reset to 0.
        _me.Xp = Titles.XpToNext(1);
        Assert.Contains("Timber Lean-to", _hall.LevelUp(_me).Text);
        _me.Copper = StrongholdNames.Cost(1);
        Assert.True(_hall.BuyStronghold(_me).Ok);
        Assert.Equal(0, _me.Copper);
        _me.Xp = Titles.XpToNext(1) - 1;
        Assert.Contains("Need", _hall.LevelUp(_me).Text);
        _me.Xp++;
        Assert.True(_hall.LevelUp(_me).Ok);
        Assert.Equal((2, 0), (_me.Level, _me.Xp));
    }

    [Fact]
    public void RoadWalksOnlyWhereThereIsAWayAndSpendsARoadTurn()
    {
        // The road engine keeps its own store in a subfolder and reads the hero from the hall's
        // store, starting at Tirell.
        var road = new Nortazo.GameEngine(new Nortazo.GameStore(Path.Combine(_dir, "road")), _store);
        Assert.Equal("Tirell", road.Here(_me).Name);
        var left = road.TurnsLeft(_me);
        // Huge HP so no road fight can kill the hero, and clearing Fight lets the walk back
        // proceed.
        _me.Hp = _me.MaxHp = 10_000;
        Assert.True(road.Walk(_me, "n").Ok);
        Assert.Equal(left - 1, road.TurnsLeft(_me));
        // North of Tirell is room 86,25. "up" is not a way and spends no road turn, so the three
        // walks cost two turns.
        Assert.Equal("86,25", road.OnRoad(_me).RoomId);
        _me.Fight = null;
        road.Walk(_me, "s");
        Assert.Equal("Tirell", road.Here(_me).Name);
        Assert.False(road.Walk(_me, "up").Ok);
        Assert.Equal(left - 2, road.TurnsLeft(_me));
        // An unknown room id resolves to the start, and a town name resolves regardless of case.
        Assert.Equal(Nortazo.Atlas.Start, Nortazo.Atlas.Resolve("99,99"));
        Assert.Equal("Sharinnor", Nortazo.Atlas.Get(Nortazo.Atlas.Resolve("sharinnor")).Name);
    }
}
