/*
 * Runs one player's session of a shared trading game: it finds or creates the caller's captain,
 * then loops drawing a status screen, reading a one-key command and passing it to the game engine.
 * Every engine call sits inside a lock on DoorShell.Gate, while terminal awaits stay outside the
 * locks because C# forbids await inside a lock block. The game store is created once per process
 * and shared by all sessions, and each session builds its own engine over it. Command handlers
 * leave an ActionResult that the loop shows after the command is handled.
 */
using Norvizo.Sdk;
using RimwardTrader;

namespace Norvizo.Doors.RimwardTrader;

public sealed class RimwardDoor : IDoorModule
{
    public DoorManifest Manifest { get; } = new()
    {
        Id = "rimward", Name = "RIMWARD TRADER", Version = "1.1.0",
        Author = "Oblivion/3", MenuKey = 'T', MinSecurity = 10,
        Description = "Warp-graph trade: ore, organics, equipment. Stardock, citadels, corsairs."
    };

    // One store for every session in the process, so no session saves a stale copy over another's moves.
    private static GameStore? _store;

    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t = ctx.Terminal;
        await t.WriteLineAsync("@X08  Charting the rim (first run forges the galaxy)...", ct);
        GameStore store; GameEngine eng; Captain me;
        lock (DoorShell.Gate)
        {
            // The ??= runs under the gate, so two sessions starting together cannot each create
            // their own store.
            store = _store ??= new GameStore(DoorShell.Folder("rimward"));
            // Each session gets its own engine, but every engine wraps the same shared store.
            eng = new GameEngine(store);
        }
        // A null result means this user has no captain yet, which leads into ship creation.
        lock (DoorShell.Gate) me = eng.GetByUser(ctx.User.Id);
        if (me == null)
        {
            await DoorShell.Banner(t, "RIMWARD TRADER", "name your hull", ct);
            string name = await DoorShell.Ask(t, "Ship name", 25, ct);
            // Input shorter than three characters, empty input included, falls back to the user's
            // handle, so "Al" becomes the handle.
            if (name.Length < 3) name = ctx.User.Handle;
            ActionResult made;
            lock (DoorShell.Gate) made = eng.Create(ctx.User.Id, ctx.User.Handle, name);
            await Show(t, made, ct);
            // A failed creation ends the session once its message has been shown.
            if (!made.Ok) return;
            lock (DoorShell.Gate) me = eng.GetByUser(ctx.User.Id);
        }

        while (!ct.IsCancellationRequested)
        {
            // The captain is fetched again on every pass, so the status screen reflects changes
            // other sessions made since the last command.
            lock (DoorShell.Gate)
            {
                me = eng.GetByUser(ctx.User.Id);
                if (me != null) eng.Touch(me);
            }
            // If the captain no longer exists, the session returns at once and skips the closing
            // log line.
            if (me == null) return;
            Sector here; Planet planet;
            lock (DoorShell.Gate)
            {
                here = eng.GetSector(me.SectorId);
                // The pattern match yields a planet only when the sector exists and has a
                // PlanetId. Otherwise planet is null and the world line is not printed.
                planet = here?.PlanetId is int pid ? eng.GetPlanet(pid) : null;
            }

            await DoorShell.Banner(t, "RIMWARD TRADER", me.Name + "  " + me.HullClass, ct);
            await t.WriteLineAsync($"@X08  sector @X0B{me.SectorId}  @X08vx @X0E{Catalogs.Vx(me.Credits)}  @X08watches @X0A{me.Watches}  @X08holds @X07{me.Cargo.Total}/{Catalogs.HoldCap(me)}", ct);
            await t.WriteLineAsync($"@X08  cargo ore @X07{me.Cargo.Ore}  org @X07{me.Cargo.Org}  kit @X07{me.Cargo.Kit}  @X08fighters @X0C{me.Fighters}  @X08shields @X0B{me.Shields}", ct);
            if (here != null)
            {
                string warps = string.Join(" ", here.Warps);
                string extra = "";
                if (here.Stardock) extra += "  @X0ASTARDOCK";
                if (here.Terra) extra += "  @X0BTERRA";
                if (here.Port != null) extra += $"  @X0Dport {here.Port.Name} {here.Port.Code}";
                await t.WriteLineAsync("@X08  warps @X0F" + warps + extra, ct);
                if (planet != null)
                    await t.WriteLineAsync($"@X08  world @X0F{planet.Name} @X08citadel {planet.Citadel}", ct);
            }
            await t.WriteLineAsync("@X0B  [W]arp  [T]rade  [A]ttack  [P]lanet  [B]uy hull  [G]ear  [N]ews  [S]can  [Q]uit", ct);
            await t.WriteAsync("@X07  > ", ct);
            var cmd = await DoorShell.Key(t, ct);
            if (cmd == 'Q') break;

            // r stays null when a number prompt gets no value, when input is empty, or when the
            // key matches no command, and then nothing is shown after the command.
            ActionResult r = null;
            if (cmd == 'W')
            {
                int? s = await DoorShell.AskInt(t, "sector #", ct);
                if (s.HasValue) lock (DoorShell.Gate) r = eng.Warp(me, s.Value);
            }
            else if (cmd == 'T')
            {
                // The good is lowercased before it reaches Trade, so "ORE" and "ore" are passed
                // the same way.
                string good = (await DoorShell.Ask(t, "good ore/org/kit", 8, ct)).ToLowerInvariant();
                bool buy = await t.YesNoAsync("Buy from port", true, ct);
                int? qty = await DoorShell.AskInt(t, "qty", ct);
                if (qty.HasValue) lock (DoorShell.Gate) r = eng.Trade(me, good, buy, qty.Value);
            }
            else if (cmd == 'A')
            {
                // The other hulls are copied into tuples inside the lock, so the list can be
                // printed after the lock is released.
                List<(int Id, string Name, string HullClass, int Fighters)> foes;
                lock (DoorShell.Gate)
                    foes = eng.Players()
                        .Where(x => x.SectorId == me.SectorId && x.Id != me.Id)
                        .Select(o => (o.Id, o.Name, o.HullClass, o.Fighters)).ToList();
                if (foes.Count == 0)
                    await t.WriteLineAsync("@X08  Empty space. No other hulls.", ct);
                else
                    foreach (var f in foes)
                        await t.WriteLineAsync($"    @X0C{f.Id} @X0F{f.Name} @X08{f.HullClass} ftr {f.Fighters}", ct);
                int? tid = await DoorShell.AskInt(t, "target captain id", ct);
                if (tid.HasValue) lock (DoorShell.Gate) r = eng.Attack(me, tid.Value);
                else await t.PauseAsync(ct);
            }
            else if (cmd == 'P')
            {
                // PlanetMenu takes the gate itself around each engine call.
                r = await PlanetMenu(t, eng, me, ct);
            }
            else if (cmd == 'B')
            {
                foreach (var h in Catalogs.Hulls)
                    await t.WriteLineAsync($"    @X0F{h.ClassName,-12} @X0E{Catalogs.Vx(h.Cost),-14} @X08holds {h.Holds} ftr {h.Fighters}", ct);
                string cls = await DoorShell.Ask(t, "class", 20, ct);
                if (cls.Length > 0) lock (DoorShell.Gate) r = eng.BuyHull(me, cls);
            }
            else if (cmd == 'G')
            {
                await t.WriteLineAsync("@X08  scan2  scan3  mine  limpet  holds  bays  shields  pscan  fighters", ct);
                string item = await DoorShell.Ask(t, "gear", 20, ct);
                if (item.Length > 0) lock (DoorShell.Gate) r = eng.BuyGear(me, item);
            }
            else if (cmd == 'N')
            {
                List<string> news;
                lock (DoorShell.Gate)
                    news = eng.G.News.Take(12).Select(n => n.When.ToLocalTime().ToString("MM-dd") + "  " + n.Text).ToList();
                foreach (var n in news) await t.WriteLineAsync("@X08  " + n, ct);
                await t.PauseAsync(ct);
            }
            else if (cmd == 'S')
            {
                // Scan reports the sector read at the top of this pass, not a fresh lookup.
                if (here != null)
                    await t.WriteLineAsync($"@X07  {here.Id} fighters={here.Fighters} mines={here.Mines} fed={here.Fed} lane={here.Lane}", ct);
                await t.PauseAsync(ct);
            }

            if (r != null) await Show(t, r, ct);
        }
        ctx.Host.Log($"{ctx.User.Handle} left Rimward Trader");
    }

    /// <summary>
    /// Returns null for Back, for any key not listed, and for a world name shorter than three
    /// characters, so the caller shows nothing in those cases.
    /// </summary>
    private static async Task<ActionResult> PlanetMenu(IDoorTerminal t, GameEngine eng, Captain me, CancellationToken ct)
    {
        await t.WriteLineAsync("@X0B  [L]and  [F]ound  [C]itadel  [O] colonists  [B]ack", ct);
        await t.WriteAsync("@X07  world> ", ct);
        var c = await DoorShell.Key(t, ct);
        ActionResult r = null;
        if (c == 'L') lock (DoorShell.Gate) r = eng.Land(me);
        else if (c == 'F')
        {
            string worldName = await DoorShell.Ask(t, "world name", 25, ct);
            if (worldName.Length >= 3) lock (DoorShell.Gate) r = eng.FoundPlanet(me, worldName);
        }
        else if (c == 'C') lock (DoorShell.Gate) r = eng.BuildCitadel(me);
        else if (c == 'O') lock (DoorShell.Gate) r = eng.LoadColonists(me);
        return r;
    }

    /// <summary>
    /// Passes the result's fields to the shared result display, which gets the success flag, title,
    /// text and flavor.
    /// </summary>
    private static Task Show(IDoorTerminal t, ActionResult r, CancellationToken ct)
        => DoorShell.Result(t, r.Ok, r.Title, r.Text, r.Flavor, ct);
}
