/*
 * Runs one caller's session of a grid-based empire game as a door module: it opens a shared game
 * engine, makes sure the caller has an empire, then loops over a one-key menu until the caller
 * quits or the session is cancelled. Every read or change of engine state happens inside
 * DoorShell.Gate, and the needed text is copied into locals there, because a C# lock block cannot
 * contain an await. Terminal output and prompts run outside the lock. Commands that change the
 * game return an ActionResult, which Show prints once the menu switch ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalacticEmpire;
using Norvizo.Sdk;

namespace Norvizo.Doors.GalacticEmpire;

public sealed class EmpireDoor : IDoorModule
{
    public DoorManifest Manifest { get; } = new()
    {
        Id = "galactic", Name = "GALACTIC EMPIRE", Version = "1.0.0", Author = "Oblivion/3",
        Description = "Grid war: raise a flag, burn watches, colonize, take worlds.",
        MinSecurity = 10, MenuKey = 'E',
    };

    // One store for every session in the process, so no session saves a stale copy over another's orders.
    private static GameStore? _store;

    /// <summary>
    /// Session entry point; each pass of the main loop re-reads the empire rather than reusing the
    /// previous pass's object.
    /// </summary>
    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t = ctx.Terminal;
        await t.WriteLineAsync("@X08  Plotting the charter (first run seeds the galaxy)...", ct);
        GameEngine eng;
        // Creating the store with ??= inside the lock means that two sessions starting together
        // still end up sharing a single store instance.
        lock (DoorShell.Gate)
            eng = new GameEngine(_store ??= new GameStore(DoorShell.Folder("galactic")));

        Empire? me;
        lock (DoorShell.Gate)
            me = eng.GetByUser(ctx.User.Id);

        // First visit: with no empire for this user id, the caller founds one before reaching the
        // menu.
        if (me is null)
        {
            await DoorShell.Banner(t, "GALACTIC EMPIRE", "raise a flag", ct);
            var name = await DoorShell.Ask(t, "Empire name", 25, ct);
            // Names under three characters fall back to the handle, and the homeworld then to that
            // name plus " Prime", e.g. "ab" from handle Zed gives empire Zed and world "Zed
            // Prime".
            if (name.Length < 3) name = ctx.User.Handle;
            var world = await DoorShell.Ask(t, "Homeworld name", 25, ct);
            if (world.Length < 3) world = name + " Prime";
            ActionResult found;
            lock (DoorShell.Gate)
                found = eng.Create(ctx.User.Id, ctx.User.Handle, name, world);
            await Show(t, found, ct);
            // A refused founding ends the session once the refusal is shown; on success the empire
            // is fetched again so the loop starts from stored state.
            if (!found.Ok) return;
            lock (DoorShell.Gate)
                me = eng.GetByUser(ctx.User.Id);
        }

        while (!ct.IsCancellationRequested)
        {
            lock (DoorShell.Gate)
            {
                me = eng.GetByUser(ctx.User.Id);
                // If the empire is gone, the session ends here, skipping the departure log written
                // after the loop.
                if (me == null) return;
                eng.Touch(me);
            }
            int worlds, hulls;
            lock (DoorShell.Gate)
            {
                // The counts are taken under the lock so the header reflects one consistent
                // snapshot of planets and ships.
                worlds = eng.G.Planets.Count(p => p.OwnerId == me!.Id);
                hulls = eng.G.Ships.Count(s => s.EmpireId == me!.Id);
            }
            await DoorShell.Banner(t, "GALACTIC EMPIRE", me.Name, ct);
            await t.WriteLineAsync($"@X08  tech @X0B{me.Tech}  @X08credits @X0E{me.Credits}  @X08worlds @X0A{worlds}  @X08hulls @X07{hulls}/{Grid.HullCap}  @X08home @X0F{me.HomeX},{me.HomeY}", ct);
            await t.WriteLineAsync("@X0B  [S]hips  [L]ook  [M]ove  [A]ttack  [P]robe  [C]olonize  [O]rders  [W]orlds  [N]ews  [Q]uit", ct);
            await t.WriteAsync("@X07  > ", ct);
            char key = await DoorShell.Key(t, ct);
            if (key == 'Q') break;
            ActionResult? act = null;
            switch (key)
            {
                case 'S': await ListHulls(t, eng, me, ct); await t.PauseAsync(ct); break;
                case 'L':
                {
                    var coords = await DoorShell.Ask(t, "x y", 12, ct);
                    // Only Look explains bad coordinates and pauses; Move and Attack below just
                    // drop back to the menu.
                    if (!TryXY(coords, out int lx, out int ly)) { await t.WriteLineAsync("@X0C  Need coordinates like 12 44", ct); await t.PauseAsync(ct); break; }
                    await LookCell(t, eng, me, lx, ly, ct);
                    break;
                }
                case 'M' or 'A':
                {
                    var u = await PickUnit(t, eng, me, ct);
                    if (u == null) break;
                    var coords = await DoorShell.Ask(t, "target x y", 12, ct);
                    if (!TryXY(coords, out int tx, out int ty)) break;
                    // The same unit and target feed either a move or an attack, chosen by the key
                    // that led here.
                    lock (DoorShell.Gate)
                        act = key == 'M' ? eng.MoveSelected(me, u.Value.kind, u.Value.id, tx, ty)
                                         : eng.AttackToward(me, u.Value.kind, u.Value.id, tx, ty);
                    break;
                }
                case 'P':
                {
                    var u = await PickUnit(t, eng, me, ct);
                    if (u == null) break;
                    lock (DoorShell.Gate)
                        act = eng.Scan(me, u.Value.kind, u.Value.id);
                    break;
                }
                case 'C':
                {
                    var id = await DoorShell.AskInt(t, "colony ship id", ct);
                    if (id == null) break;
                    lock (DoorShell.Gate)
                        act = eng.Colonize(me, id.Value);
                    break;
                }
                case 'O':
                    // Orders takes the lock itself around the engine call, so none is taken here;
                    // a null result, meaning no planet id was given, shows nothing.
                    act = await Orders(t, eng, me, ct);
                    break;
                case 'W':
                {
                    List<string> mine;
                    lock (DoorShell.Gate)
                        mine = eng.G.Planets.Where(p => p.OwnerId == me!.Id).Select(p => $"#{p.Id} {p.Name} Q{p.Quality} @{p.X},{p.Y} sb{p.Starbase} res {p.Resources}" + (string.IsNullOrEmpty(p.BuildKind) ? "" : $"  building {p.BuildKind} {p.BuildClass} {p.BuildDays}d")).ToList();
                    foreach (string line in mine)
                        await t.WriteLineAsync("@X07  " + line, ct);
                    if (mine.Count == 0) await t.WriteLineAsync("@X08  No worlds.", ct);
                    await t.PauseAsync(ct);
                    break;
                }
                case 'N':
                {
                    List<string> ns;
                    lock (DoorShell.Gate)
                        ns = eng.G.News.Take(12).Select(n => $"{n.When.ToLocalTime():MM-dd}  {n.Text}").ToList();
                    foreach (string n in ns)
                        await t.WriteLineAsync("@X08  " + n, ct);
                    await t.PauseAsync(ct);
                    break;
                }
            }
            // Keys that only display information leave act null, so no result panel follows them.
            if (act != null)
            {
                await Show(t, act, ct);
            }
        }
        ctx.Host.Log($"{ctx.User.Handle} left Galactic Empire");
    }

    /// <summary>
    /// Prints free fleets, then ships outside any fleet, then indented hulls that belong to a
    /// fleet, so each owned ship appears exactly once.
    /// </summary>
    static async Task ListHulls(IDoorTerminal t, GameEngine eng, Empire me, CancellationToken ct)
    {
        List<string> lines;
        lock (DoorShell.Gate)
        {
            var fleets = eng.G.Fleets.Where(f => f.EmpireId == me.Id).ToList();
            var singles = eng.G.Ships.Where(s => s.EmpireId == me.Id && s.FleetId == null).ToList();
            lines = new();
            foreach (Fleet f in fleets)
                lines.Add($"fleet #{f.Id} {f.Name} @{f.X},{f.Y}  ships {f.ShipIds.Count}" + (f.Guard ? " GUARD" : ""));
            foreach (Ship s in singles)
                lines.Add($"ship  #{s.Id} {s.ClassName} {s.Name} @{s.X},{s.Y}  move {s.MoveLeft}  E {s.Endurance}/{s.MaxEndurance}");
            foreach (Ship s in eng.G.Ships.Where(s => s.EmpireId == me.Id && s.FleetId != null))
                lines.Add($"  hull #{s.Id} {s.ClassName} {s.Name} in fleet {s.FleetId}  E {s.Endurance}/{s.MaxEndurance}");
        }
        foreach (string line in lines)
            await t.WriteLineAsync("@X07  " + line, ct);
    }

    /// <summary>
    /// A cell reads as fog unless the empire has charted it or has hulls seeing it; otherwise it
    /// shows the occupant kind plus any world, fleet and hull there.
    /// </summary>
    static async Task LookCell(IDoorTerminal t, GameEngine eng, Empire me, int x, int y, CancellationToken ct)
    {
        string line;
        lock (DoorShell.Gate)
        {
            if (!eng.Charted(me, x, y) && !eng.SeesHulls(me, x, y))
            { line = "Fog. Move a hull here, or probe from a scout."; }
            else
            {
                var o = eng.Occupant(x, y);
                line = $"({x},{y}) {o.Kind}";
                if (o.Planet != null)
                {
                    // World details come from the empire's intel, not the planet itself; without
                    // intel only the bare presence of a world is reported.
                    var peek = eng.PeekIntel(me, o.Planet);
                    if (peek != null)
                        line += $"  world {o.Planet.Name} Q{peek.Quality} sb{o.Planet.Starbase} owner {(peek.OwnerId == null ? "none" : peek.OwnerName == "" ? "#" + peek.OwnerId : peek.OwnerName)}";
                    else
                        line += "  a world (probe to read quality)";
                }
                if (o.Fleet != null) line += $"  fleet {o.Fleet.Name} ({o.Fleet.ShipIds.Count})";
                if (o.Ship != null) line += "  hull " + o.Ship.ClassName + " " + o.Ship.Name;
            }
        }
        await t.WriteLineAsync("@X07  " + line, ct);
        await t.PauseAsync(ct);
    }

    /// <summary>
    /// Lists the caller's hulls as a menu, then reads a kind and an id; both prompts always run,
    /// and a missing id or a kind other than ship or fleet yields null.
    /// </summary>
    static async Task<(string kind, int id)?> PickUnit(IDoorTerminal t, GameEngine eng, Empire me, CancellationToken ct)
    {
        await ListHulls(t, eng, me, ct);
        await t.WriteLineAsync("@X08  kind ship or fleet, then id", ct);
        var kind = (await DoorShell.Ask(t, "kind", 8, ct)).ToLowerInvariant();
        int? id = await DoorShell.AskInt(t, "id", ct);
        if (id == null || (kind != "ship" && kind != "fleet")) return null;
        return (kind, id.Value);
    }

    /// <summary>
    /// Reads a planet id and an order word, lowercased; a hull class is asked only for the ship
    /// order and stays empty otherwise, and checking the order is left to PlanetOrder.
    /// </summary>
    static async Task<ActionResult?> Orders(IDoorTerminal t, GameEngine eng, Empire me, CancellationToken ct)
    {
        int? pid = await DoorShell.AskInt(t, "planet id", ct);
        if (pid == null) return null;
        await t.WriteLineAsync("@X08  order: ship  starbase  quality  tech  trade  citadel", ct);
        var kind = (await DoorShell.Ask(t, "order", 12, ct)).ToLowerInvariant();
        string cls = "";
        if (kind == "ship")
        {
            await t.WriteLineAsync("@X08  " + string.Join("  ", Catalogs.Classes), ct);
            cls = await DoorShell.Ask(t, "hull class", 20, ct);
        }
        lock (DoorShell.Gate)
            return eng.PlanetOrder(me, pid.Value, kind, cls);
    }

    /// <summary>
    /// Accepts two integers split by spaces or commas, e.g. "12,44" becomes "12 44", giving x=12
    /// and y=44; extra tokens are ignored, while null or a single token returns false.
    /// </summary>
    static bool TryXY(string? raw, out int x, out int y)
    {
        x = y = 0;
        var parts = (raw ?? "").Replace(',', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y);
    }

    /// <summary>
    /// Forwards the result's fields unchanged to the shared result display.
    /// </summary>
    static Task Show(IDoorTerminal t, ActionResult r, CancellationToken ct) =>
        DoorShell.Result(t, r.Ok, r.Title, r.Text, r.Flavor, ct);
}
