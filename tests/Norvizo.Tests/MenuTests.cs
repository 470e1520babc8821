using Norvizo.Data;

namespace Norvizo.Tests;

public class MenuTests
{
    [Fact]
    public async Task BulletinsNewsAndListsShowTheBoard()
    {
        using var b = new Board();
        b.Db.AddNews("Grid is up", "Night shift starts at ten.");
        b.AddUser("Other", "pw", 50);
        // add: true creates the user before logging on.
        var c = await b.LogonAsync("Reader", "pw", add: true);
        c.Key('B');
        await c.ExpectAsync("Welcome to Oblivion/3");
        c.Line("1");
        await c.ExpectAsync("First caller becomes SysOp");
        c.Key('\r');
        c.Key('N');
        await c.ExpectAsync("Grid is up");
        c.Line("1");
        await c.ExpectAsync("Night shift starts at ten.");
        c.Key('\r');
        c.Key('W');
        await c.ExpectAsync("Reader");
        c.Key('\r');
        c.Key('U');
        await c.ExpectAsync("Other");
        c.Key('\r');
        c.Key('L');
        await c.ExpectAsync("Reader");
        c.Key('\r');
        c.Key('Y');
        // One call so far, and the level is the one the new user was given.
        await c.ExpectAsync("calls     1");
        await c.ExpectAsync("security  50");
    }

    [Fact]
    public async Task OneLinerWallRefusesEmptyAndShowsTheNewLine()
    {
        using var b = new Board();
        var c = await b.LogonAsync("Wall", "pw", add: true);
        c.Key('O');
        // O then Y adds a line; the empty line must leave the wall unchanged, so only one entry is
        // stored.
        c.Key('Y');
        c.Line("");
        await c.ExpectAsync("An empty line is not added");
        c.Key('\r');
        c.Key('O');
        c.Key('Y');
        c.Line("neon never sleeps");
        await c.ExpectAsync("On the wall");
        c.Key('\r');
        c.Key('O');
        await c.ExpectAsync("neon never sleeps");
        Assert.Single(b.Db.OneLiners());
    }

    [Fact]
    public async Task PollsAndBbsListTakeOneVoteEach()
    {
        using var b = new Board();
        // The closed poll is reached by its own id further down; poll 1 is the open one voted on
        // here.
        var closed = b.Db.AddPoll(new Poll { Question = "Old question?", Options = { "yes", "no" }, CreatedBy = "SysOp" });
        b.Db.ClosePoll(closed);
        var c = await b.LogonAsync("Voter", "pw", add: true);
        c.Key('V');
        c.Line("1");
        c.Line("2");
        await c.ExpectAsync("Vote counted");
        c.Key('\r');
        c.Key('V');
        c.Line("1");
        c.Line("3");
        await c.ExpectAsync("voted in this poll already");
        await c.ExpectAsync("pause");
        c.Key('\r');
        // Four counts for poll 1: option 2 holds the single vote, and the refused second vote for
        // option 3 leaves slot 3 at 0.
        Assert.Equal(new[] { 0, 1, 0, 0 }, b.Db.PollCounts(1, 4));
        c.Key('V');
        c.Line(closed.ToString());
        var shown = await c.ExpectAsync("pause");
        // A closed poll shows its results but never asks for a choice.
        Assert.DoesNotContain("Your choice", shown);
        Assert.Contains("(closed)", shown);
        c.Key('\r');

        c.Key('I');
        c.Key('A');
        c.Line("Rust Belt");
        c.Line("rust.example:23");
        c.Line("Rusty");
        c.Line("Norvizo");
        c.Line("Detroit");
        await c.ExpectAsync("Added");
        c.Key('\r');
        var id = b.Db.BbsList().Single(e => e.Name == "Rust Belt").Id;
        c.Key('V');
        c.Line(id.ToString());
        await c.ExpectAsync("Vote counted");
        c.Key('\r');
        c.Key('V');
        c.Line(id.ToString());
        await c.ExpectAsync("voted for that board already");
        // The second vote was refused, so the count stays at 1.
        Assert.Equal(1, b.Db.GetBbs(id)!.Votes);
    }

    [Fact]
    public async Task TimeBankKeepsMinutesWithinWhatTheCallerHas()
    {
        // Allowance 60 minus 40 used leaves 20, so 21 is refused. After depositing 15 the bank
        // holds 15, so 16 is refused on withdrawal. The minutes used become 40 + 15 = 55.
        using var b = new Board(o => o.DailyMinutes = 60);
        var u = b.AddUser("Saver", "pw", 50);
        u.LastOnDate = DateTime.UtcNow.ToString("yyyy-MM-dd");
        u.MinutesToday = 40;
        b.Db.SaveUser(u);
        var c = await b.LogonAsync("Saver", "pw");
        c.Key('T');
        c.Key('D');
        c.Line("21");
        await c.ExpectAsync("deposit 1 to 20 minutes");
        c.Key('\r');
        c.Key('T');
        c.Key('D');
        c.Line("15");
        await c.ExpectAsync("The bank holds 15m");
        c.Key('\r');
        c.Key('T');
        c.Key('W');
        c.Line("16");
        await c.ExpectAsync("withdraw 1 to 15 minutes");
        c.Key('\r');
        c.Key('Q');
        await c.EndedAsync();
        u = b.Db.FindUser("Saver")!;
        Assert.Equal(15, u.TimeBank);
        Assert.Equal(55, u.MinutesToday);

        // On a later day the banked minutes come on top of the allowance.
        u.LastOnDate = "2000-01-01";
        b.Db.SaveUser(u);
        c = await b.LogonAsync("Saver", "pw");
        c.Key('Y');
        // Next day: allowance 60 plus 15 banked gives 75.
        await c.ExpectAsync("time left 75m");
    }

    [Fact]
    public async Task SettingsThemeHotKeysAndExpertChangeTheMenu()
    {
        using var b = new Board();
        var c = await b.LogonAsync("Styler", "pw", add: true);
        c.Key('S');
        c.Key('T');
        await c.ExpectAsync("Victorian Gothic");
        // Theme 2 is Victorian Gothic. With hot keys turned off by H, every later command needs
        // Enter, hence c.Line.
        c.Line("2");
        c.Key('H');
        c.Line("Q");
        await c.ExpectAsync("THE PARLOUR");
        await c.ExpectAsync("Command");
        c.Line("X");
        await c.ExpectAsync("Expert mode");
        c.Key('\r');
        // Expert mode replaces the menu with this short prompt.
        await c.ExpectAsync("Main (? help)");
        c.Line("K");
        await c.ExpectAsync("Editor");
        c.Type("the lights flicker\u0013");
        await c.ExpectAsync("The sysop will read it");
        var u = b.Db.FindUser("Styler")!;
        Assert.Equal("VictorianGothic", u.Theme);
        Assert.False(u.HotKeys);
        Assert.True(u.Expert);
        Assert.Equal("the lights flicker", Assert.Single(b.Db.FeedbackList()).Body);

        c.Key('\r');
        c.Line("S");
        c.Line("A");
        await c.ExpectAsync("NSI        off");
        // Output length is taken once ANSI is off, so only later output is checked for ESC bytes.
        var plain = c.Pipe.Raw.Length;
        c.Line("Q");
        await c.ExpectAsync("Main (? help)");
        Assert.DoesNotContain('\x1b', c.Pipe.Raw[plain..]);
    }
}
