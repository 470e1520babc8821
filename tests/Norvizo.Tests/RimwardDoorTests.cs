/*
 * Plays the space trading door through caller sessions and checks its rules directly on the
 * engine. The session tests wipe the door's folder, create captains through the door, then change
 * the saved game on disk and reload the doors to set credits, watches or positions. DoAsync sends
 * one command with its answers, returns the screen text up to the result's pause, and waits for
 * the menu again. After commands, the saved state is loaded again to check what the door wrote.
 */
using RimwardTrader;

namespace Norvizo.Tests;

[Collection("doors")]
public class RimwardDoorTests
{
    /// <summary>
    /// Under the shared door data path, and both session tests delete it first so the galaxy is
    /// new.
    /// </summary>
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "data", "doors", "rimward");
    /// <summary>
    /// The end of the command menu, used to tell that the menu is back.
    /// </summary>
    const string Menu = "[S]can  [Q]uit";

    /// <summary>
    /// Loads the saved game, applies the change and saves it. Callers reload the doors afterwards
    /// so the session sees it.
    /// </summary>
    static void Edit(Action<GameState> change)
    {
        var store = new RimwardTrader.GameStore(Folder);
        change(store.State);
        store.Save();
    }

    /// <summary>
    /// Loads the store anew on each call, so a check sees what the door last saved.
    /// </summary>
    static GameState Read() => new RimwardTrader.GameStore(Folder).State;

    /// <summary>One command with its answers; returns what the result panel said.</summary>
    static async Task<string> DoAsync(Caller c, char key, params string[] answers)
    {
        c.Key(key);
        foreach (var a in answers)
        {
            // A single letter is sent as one key, which answers Y/N and menu choices without
            // Enter. Anything else, including one-digit numbers such as "5", is typed as a line
            // with Enter.
            if (a.Length == 1 && char.IsLetter(a[0])) c.Key(a[0]); else c.Line(a);
        }
        // The text returned up to the pause holds the command's result.
        var said = await c.ExpectAsync("pause");
        c.Key('\r');
        await c.ExpectAsync(Menu);
        return said;
    }

    static async Task<Caller> EnterAsync(Board b, string handle)
    {
        var c = await b.LogonAsync(handle, "pw");
        c.Key('D');
        // D then T enters the trader door, and a new captain is asked for a name next.
        c.Key('T');
        return c;
    }

    [Fact]
    public async Task TradeWarpBuildAndFightAcrossTheRim()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        using var b = new Board();
        b.AddUser("Vega", "pw", 50);
        b.AddUser("Orion", "pw", 50);
        var o = await EnterAsync(b, "Orion");
        // Orion is created first so there is a second captain to attack later.
        o.Line("Orion Star");
        await o.ExpectAsync("Undocked");
        o.Key('\r');
        await o.ExpectAsync(Menu);
        o.Key('Q');
        var c = await EnterAsync(b, "Vega");
        c.Line("Vega Rose");
        await c.ExpectAsync("is a Junker at Stardock");
        c.Key('\r');
        await c.ExpectAsync(Menu);
        c.Key('Q');
        await c.ExpectAsync("Door (Q quits)");

        // A full purse and plenty of watches, and a buying and a selling port for one good.
        var g = Read();
        var good = "ore";
        // Picks an ore-selling port and an ore-buying port, both outside Fed space, whose BFS path
        // from the seller has more than one entry. It also picks an empty sector reachable from
        // sector 2 for the camp.
        var seller = g.Sectors.First(s => s.Port is { OreMode: "S" } && !s.Fed);
        var buyer = g.Sectors.First(s => s.Port is { OreMode: "B" } && !s.Fed && s.Id != seller.Id && WorldGen.Bfs(g, seller.Id, s.Id).Count > 1);
        var open = g.Sectors.First(s => !s.Fed && s.Port == null && s.PlanetId == null && WorldGen.Bfs(g, 2, s.Id).Count > 1);
        // 100,000 credits and 500 watches, so neither money nor time cuts the run short.
        Edit(st => { var me = st.Captains.Single(x => x.Name == "Vega Rose"); me.Credits = 100_000; me.Watches = 500; });
        await b.ReloadDoorsAsync(c);

        c.Key('T');
        await c.ExpectAsync(Menu);
        // An unknown sector is refused. Then a warp to the first lane out of the first listed
        // sector, and on to the seller, are each checked in the saved position.
        Assert.Contains("No such sector", await DoAsync(c, 'W', "99999"));
        var next = g.Sectors[0].Warps[0];
        await DoAsync(c, 'W', next.ToString());
        Assert.Equal(next, Read().Captains.Single(x => x.Name == "Vega Rose").SectorId);
        await DoAsync(c, 'W', seller.Id.ToString());
        Assert.Equal(seller.Id, Read().Captains.Single(x => x.Name == "Vega Rose").SectorId);

        // Asking for 9999 ore buys only what fits, 30 in the holds, so a further 5 finds no room.
        // All of it then sells at the buyer.
        Assert.Contains("Bought", await DoAsync(c, 'T', good, "Y", "9999"));
        Assert.Contains("No room", await DoAsync(c, 'T', good, "Y", "5"));
        var held = Read().Captains.Single(x => x.Name == "Vega Rose").Cargo.Ore;
        Assert.Equal(30, held);
        await DoAsync(c, 'W', buyer.Id.ToString());
        Assert.Contains("Sold", await DoAsync(c, 'T', good, "N", "9999"));

        await DoAsync(c, 'W', "1");
        // At sector 1, B buys a Courier and G buys holds, giving a capacity of 45 plus 25.
        Assert.Contains("You fly a Courier", await DoAsync(c, 'B', "courier"));
        await DoAsync(c, 'G', "holds");
        Assert.Equal(45 + 25, Catalogs.HoldCap(Read().Captains.Single(x => x.Name == "Vega Rose")));
        await DoAsync(c, 'W', "2");
        // Planet actions are answered with one key each: O loads at sector 2, and in the open
        // sector F founds a camp named Vega Prime, C builds a Vault and L follows.
        Assert.Contains("Loaded", await DoAsync(c, 'P', "O"));
        await DoAsync(c, 'W', open.Id.ToString());
        var founded = await DoAsync(c, 'P', "F", "Vega Prime");
        Assert.True(founded.Contains("is your camp"), founded);
        Assert.Contains("now has a Vault", await DoAsync(c, 'P', "C"));
        await DoAsync(c, 'P', "L");

        c.Key('Q');
        await c.ExpectAsync("Door (Q quits)");
        // Moves Orion into the camp's sector on disk so Vega can attack him there.
        Edit(st => st.Captains.Single(x => x.Name == "Orion Star").SectorId = open.Id);
        await b.ReloadDoorsAsync(c);
        c.Key('T');
        await c.ExpectAsync(Menu);
        var orion = Read().Captains.Single(x => x.Name == "Orion Star").Id;
        // A with Orion's captain id starts a skirmish. N then shows the founding in the news, and
        // S the scan with the camp sector's fighters.
        Assert.Contains("Skirmish", await DoAsync(c, 'A', orion.ToString()));
        c.Key('N');
        await c.ExpectAsync("founds Vega Prime");
        c.Key('\r');
        c.Key('S');
        await c.ExpectAsync($"{open.Id} fighters=");
        c.Key('\r');
        c.Key('Q');
        c.Key('Q');
        c.Key('Q');
        await c.EndedAsync();

        // Re-entering shows Vega still flying the Courier.
        c = await EnterAsync(b, "Vega");
        await c.ExpectAsync("Vega Rose  Courier");
    }

    [Fact]
    public async Task TwoCaptainsInTheDoorAtOnceKeepBothMoves()
    {
        // Both captains stay in the door at once and warp to different lanes of the first sector.
        // The save must keep both positions, so one session's save must not undo the other's move.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        using var b = new Board();
        var captains = new List<Caller>();
        foreach (var handle in new[] { "Vega", "Orion" })
        {
            b.AddUser(handle, "pw", 50);
            var c = await EnterAsync(b, handle);
            c.Line(handle + " Star");
            await c.ExpectAsync("Undocked");
            c.Key('\r');
            await c.ExpectAsync(Menu);
            captains.Add(c);
        }
        var warps = Read().Sectors[0].Warps;
        await DoAsync(captains[0], 'W', warps[0].ToString());
        await DoAsync(captains[1], 'W', warps[1].ToString());
        foreach (var c in captains) c.Key('Q');
        var g = Read();
        Assert.Equal(warps[0], g.Captains.Single(x => x.Name == "Vega Star").SectorId);
        Assert.Equal(warps[1], g.Captains.Single(x => x.Name == "Orion Star").SectorId);
    }
}

public class RimwardRuleTests
{
    readonly GameEngine _eng;

    public RimwardRuleTests()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rim-rules-" + Guid.NewGuid().ToString("N"));
        var store = new RimwardTrader.GameStore(dir);
        _eng = new GameEngine(store);
        // Creates captain Test Hull for user 1, and Me looks it up again on each use.
        Assert.True(_eng.Create(1, "t", "Test Hull").Ok);
    }

    Captain Me => _eng.GetByUser(1)!;

    [Fact]
    public void PortsBuyDearerThanTheySellAndTheClampToleratesAnEmptyRange()
    {
        var port = new Port { OreMode = "S", OreCap = 1000, OreQty = 500, OrgMode = "B", OrgCap = 1000, OrgQty = 500 };
        // For the same port, the price with false is higher than with true, and a full stock
        // prices lower with true than a low one. Clamp with a range of 1 to 0 yields 0, and Code
        // joins the modes in ore, org, kit order.
        Assert.True(Catalogs.Price(port, "ore", false) > Catalogs.Price(port, "ore", true));
        port.OreQty = 1000;
        Assert.True(Catalogs.Price(port, "ore", true) < Catalogs.Price(new Port { OreCap = 1000, OreQty = 100 }, "ore", true));
        Assert.Equal(0, Dice.Clamp(5, 1, 0));
        Assert.Equal("-BS", new Port { OreMode = "-", OrgMode = "B", KitMode = "S" }.Code);
    }

    [Fact]
    public void WarpsCostAWatchAHopAndNeedALane()
    {
        var me = Me;
        var watches = me.Watches;
        var here = _eng.GetSector(me.SectorId)!;
        // A neighbouring warp costs one watch. A sector whose path has four entries costs three,
        // 50 to 47, so the cost follows the hops. With no watches, the warp fails.
        Assert.True(_eng.Warp(me, here.Warps[0]).Ok);
        Assert.Equal(watches - 1, me.Watches);
        var far = _eng.G.Sectors.First(s => WorldGen.Bfs(_eng.G, me.SectorId, s.Id).Count == 4);
        me.Watches = 50;
        Assert.True(_eng.Warp(me, far.Id).Ok);
        Assert.Equal((far.Id, 47), (me.SectorId, me.Watches));
        me.Watches = 0;
        Assert.False(_eng.Warp(me, _eng.GetSector(me.SectorId)!.Warps[0]).Ok);
    }

    [Fact]
    public void TradingIsRefusedAgainstThePortModeAndAfterLeaving()
    {
        var me = Me;
        var port = _eng.G.Sectors.First(s => s.Port != null && !s.Fed && s.Port.OreMode == "S");
        me.SectorId = port.Id;
        me.Credits = 50_000;
        // At a port that sells ore, selling to it is refused while buying 5 works. After warping
        // out and being set back the same day, trading there is refused.
        Assert.Contains("does not buy", _eng.Trade(me, "ore", false, 5).Text);
        Assert.True(_eng.Trade(me, "ore", true, 5).Ok);
        Assert.Equal(5, me.Cargo.Ore);
        me.Watches = 10;
        _eng.Warp(me, port.Warps[0]);
        me.SectorId = port.Id;
        Assert.Contains("already left this port today", _eng.Trade(me, "ore", true, 1).Text);
    }

    [Fact]
    public void DropsAndSiegesTakeOnlyWhatIsAboard()
    {
        var me = Me;
        var planet = _eng.G.Planets.First(p => !_eng.GetSector(p.SectorId)!.Fed);
        // The planet is given another owner, 999, and the captain starts with no fighters and no
        // mines.
        planet.OwnerId = 999;
        me.SectorId = planet.SectorId;
        me.Fighters = 0;
        me.Gear.Mines = 0;
        // With nothing aboard, both drops fail and the sector's counts stay 0, while a siege takes
        // all 3 fighters aboard.
        Assert.False(_eng.DropFighters(me, 5).Ok);
        Assert.False(_eng.DropMines(me, 5).Ok);
        Assert.Equal((0, 0), (_eng.GetSector(me.SectorId)!.Fighters, _eng.GetSector(me.SectorId)!.Mines));
        me.Fighters = 3;
        Assert.True(_eng.StartSiege(me).Ok);
        Assert.Equal((0, 3), (me.Fighters, _eng.G.Sieges.Single().Fighters));
    }
}
