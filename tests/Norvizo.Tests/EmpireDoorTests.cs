using GalacticEmpire;

namespace Norvizo.Tests;

[Collection("doors")]
public class EmpireDoorTests
{
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "data", "doors", "galactic");
    const string Menu = "[N]ews  [Q]uit";

    static GameState Edit(Action<GameState> change)
    {
        var store = new GalacticEmpire.GameStore(Folder);
        change(store.State);
        store.Save();
        return store.State;
    }

    static async Task<string> DoAsync(Caller c, char key, params string[] answers)
    {
        c.Key(key);
        foreach (var a in answers) c.Line(a);
        var said = await c.ExpectAsync("pause");
        c.Key('\r');
        await c.ExpectAsync(Menu);
        return said;
    }

    [Fact]
    public async Task FoundAnEmpireMoveProbeColonizeBuildAndFight()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        using var b = new Board();
        b.AddUser("Admiral", "pw", 50);
        var c = await b.LogonAsync("Admiral", "pw");
        c.Key('D');
        c.Key('E');
        c.Line("Solar Accord");
        c.Line("Aurora");
        await c.ExpectAsync("Solar Accord rules Aurora");
        c.Key('\r');
        await c.ExpectAsync(Menu);

        var g = Edit(_ => { });
        var me = g.Empires.Single(e => e.Name == "Solar Accord");
        var home = g.Planets.Single(p => p.Name == "Aurora");
        var scout = g.Ships.Single(s => s.EmpireId == me.Id && s.ClassName == "Scout");
        var colony = g.Ships.Single(s => s.EmpireId == me.Id && s.ClassName == "Colony Ship");
        var fleet = g.Fleets.Single(f => f.EmpireId == me.Id);
        var listed = await DoAsync(c, 'S');
        Assert.Contains($"fleet #{fleet.Id} Home Fleet", listed);
        Assert.Contains($"ship  #{colony.Id} Colony Ship", listed);

        Assert.Contains("Aurora Q", await DoAsync(c, 'L', $"{home.X} {home.Y}"));
        Assert.Contains("Off the grid", await DoAsync(c, 'M', "ship", scout.Id.ToString(), "-1 -1"));
        int sx = home.X == 0 ? 1 : home.X - 1;
        Assert.Contains("Under way", await DoAsync(c, 'M', "ship", scout.Id.ToString(), $"{sx} {home.Y}"));
        Assert.Contains("Probe", await DoAsync(c, 'P', "ship", scout.Id.ToString()));
        Assert.Contains("Orders are ship", await DoAsync(c, 'O', home.Id.ToString(), "banana"));
        Assert.Contains("Yard", await DoAsync(c, 'O', home.Id.ToString(), "ship", "corvette"));
        c.Key('Q');
        await c.ExpectAsync("Door (Q quits)");

        // Put the colony ship beside a free world and the home fleet beside a minor house's world,
        // and let a day pass.
        var free = g.Planets.First(p => !p.OwnerId.HasValue && p.X > 0);
        var minorWorld = g.Planets.First(p => g.Empires.Any(e => e.NpcKind == "minor" && e.Id == p.OwnerId) && p.X > 0);
        g = Edit(st =>
        {
            var cs = st.Ships.Single(s => s.Id == colony.Id);
            (cs.X, cs.Y) = (free.X - 1, free.Y);
            var hf = st.Fleets.Single(f => f.Id == fleet.Id);
            (hf.X, hf.Y) = (minorWorld.X - 1, minorWorld.Y);
            foreach (var s in st.Ships.Where(s => hf.ShipIds.Contains(s.Id))) { (s.X, s.Y) = (hf.X, hf.Y); s.Weapons = 200; }
            st.LastGalaxyDate = DateTime.Now.Date.AddDays(-1);
        });
        await b.ReloadDoorsAsync(c);
        c.Key('E');
        await c.ExpectAsync(Menu);
        await DoAsync(c, 'S');
        Assert.Single(Edit(_ => { }).Ships.Where(s => s.EmpireId == me.Id && s.ClassName == "Corvette" && s.FleetId == null));

        Assert.Contains("Under way", await DoAsync(c, 'M', "ship", colony.Id.ToString(), $"{free.X} {free.Y}"));
        Assert.Contains("flies your flag", await DoAsync(c, 'C', colony.Id.ToString()));
        var fight = await DoAsync(c, 'A', "fleet", fleet.Id.ToString(), $"{minorWorld.X} {minorWorld.Y}");
        Assert.Contains("Solar Accord", fight);
        var after = Edit(_ => { });
        Assert.Equal(me.Id, after.Planets.Single(p => p.Id == free.Id).OwnerId);
        Assert.Equal(me.Id, after.Planets.Single(p => p.Id == minorWorld.Id).OwnerId);

        c.Key('N');
        await c.ExpectAsync("Solar Accord takes");
        c.Key('\r');
        c.Key('Q');
        c.Key('Q');
        c.Key('Q');
        await c.EndedAsync();
        c = await b.LogonAsync("Admiral", "pw");
        c.Key('D');
        c.Key('E');
        await c.ExpectAsync("worlds 3");
    }
}

public class EmpireRuleTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "empire-rules-" + Guid.NewGuid().ToString("N"));
    readonly GalacticEmpire.GameStore _store;
    readonly GameEngine _eng;
    readonly Empire _me;

    public EmpireRuleTests()
    {
        _store = new GalacticEmpire.GameStore(_dir);
        _eng = new GameEngine(_store);
        Assert.True(_eng.Create(1, "t", "Test Realm", "Testworld").Ok);
        _me = _eng.GetByUser(1)!;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    Ship Mine(string cls) => _eng.G.Ships.First(s => s.EmpireId == _me.Id && s.ClassName == cls);

    [Fact]
    public void MovesAreLimitedBySpeedAndComeBackAtDawn()
    {
        var scout = Mine("Scout");
        int tx = scout.X + (scout.X + 7 < Grid.Size ? 7 : -7);
        Assert.Contains("Too far", _eng.MoveSelected(_me, "ship", scout.Id, tx, scout.Y).Text);
        int step = tx > scout.X ? 1 : -1;
        Assert.True(_eng.MoveSelected(_me, "ship", scout.Id, scout.X + 4 * step, scout.Y).Ok);
        Assert.Equal(2, scout.MoveLeft);
        Assert.Contains("Too far", _eng.MoveSelected(_me, "ship", scout.Id, scout.X + 3 * step, scout.Y).Text);
        var fleet = _eng.G.Fleets.Single(f => f.EmpireId == _me.Id);
        int fx = fleet.X + (fleet.X + 2 < Grid.Size ? 2 : -2);
        Assert.True(_eng.MoveSelected(_me, "fleet", fleet.Id, fx, fleet.Y).Ok);
        Assert.All(_eng.G.Ships.Where(s => fleet.ShipIds.Contains(s.Id)), s => Assert.Equal((fx, 2), (s.X, s.MoveLeft)));
        _eng.G.LastGalaxyDate = DateTime.Now.Date.AddDays(-1);
        _eng.Touch(_me);
        Assert.Equal(scout.Speed, scout.MoveLeft);
    }

    [Fact]
    public void YardsDeliverWhenTheDaysRunOut()
    {
        var home = _eng.G.Planets.Single(p => p.Name == "Testworld");
        var credits = _me.Credits;
        Assert.True(_eng.PlanetOrder(_me, home.Id, "ship", "frigate").Ok);
        Assert.Equal(credits - Catalogs.Spec("Frigate").Cost, _me.Credits);
        Assert.Contains("busy", _eng.PlanetOrder(_me, home.Id, "tech", "").Text);
        for (var day = 1; day <= 2; day++)
        {
            Assert.DoesNotContain(_eng.G.Ships, s => s.EmpireId == _me.Id && s.ClassName == "Frigate");
            _eng.G.LastGalaxyDate = DateTime.Now.Date.AddDays(-1);
            _eng.Touch(_me);
        }
        Assert.Contains(_eng.G.Ships, s => s.EmpireId == _me.Id && s.ClassName == "Frigate" && s.X == home.X);
        Assert.Equal("", home.BuildKind);
    }

    [Fact]
    public void AWonAttackTakesTheWorldAndAnAttackNeedsSomethingHostile()
    {
        var target = _eng.G.Planets.First(p => p.OwnerId != _me.Id && p.OwnerId.HasValue && p.X > 0);
        foreach (var s in _eng.G.Ships.Where(s => s.X == target.X && s.Y == target.Y).ToList()) _eng.G.Ships.Remove(s);
        var corvette = Mine("Corvette");
        var fleet = _eng.G.Fleets.Single(f => f.ShipIds.Contains(corvette.Id));
        foreach (var s in _eng.G.Ships.Where(s => fleet.ShipIds.Contains(s.Id))) { (s.X, s.Y) = (target.X - 1, target.Y); s.Weapons = 500; }
        (fleet.X, fleet.Y) = (target.X - 1, target.Y);
        Assert.True(_eng.AttackToward(_me, "fleet", fleet.Id, target.X, target.Y).Ok);
        Assert.Equal(_me.Id, target.OwnerId);
        Assert.Equal((target.X, target.Y), (fleet.X, fleet.Y));
        (int, int) EmptyNear(int x0, int y0) => (from dx in new[] { -1, 0, 1 } from dy in new[] { -1, 0, 1 }
                                                 let x = x0 + dx let y = y0 + dy
                                                 where (dx, dy) != (0, 0) && Grid.In(x, y) && _eng.Occupant(x, y).Kind == "empty"
                                                 select (x, y)).First();

        // A fight won with enemy hulls left in the cell holds the field where the fleet stands.
        var foe = _eng.G.Empires.First(e => e.Id != _me.Id).Id;
        var (hx, hy) = EmptyNear(fleet.X, fleet.Y);
        for (var i = 0; i < 10; i++) _eng.G.Ships.Add(new Ship { Id = 90_000 + i, EmpireId = foe, ClassName = "Scout", Name = "Picket", X = hx, Y = hy, Defense = 100 });
        var hulls = _eng.G.Ships.Where(s => fleet.ShipIds.Contains(s.Id)).ToList();
        foreach (var s in hulls) { s.Weapons = 1400 / hulls.Count; s.MoveLeft = 9; }
        var held = _eng.AttackToward(_me, "fleet", fleet.Id, hx, hy);
        Assert.Equal(("Victory", (target.X, target.Y)), (held.Title, (fleet.X, fleet.Y)));
        Assert.Contains(_eng.G.Ships, s => (s.X, s.Y, s.EmpireId) == (hx, hy, foe));
        Assert.EndsWith("holds the field.", _eng.G.News[0].Text);
        Assert.All(hulls, s => Assert.Equal(9, s.MoveLeft));

        var scout = Mine("Scout");
        var (ex, ey) = EmptyNear(scout.X, scout.Y);
        Assert.Contains("Nothing hostile", _eng.AttackToward(_me, "ship", scout.Id, ex, ey).Text);
    }
}
