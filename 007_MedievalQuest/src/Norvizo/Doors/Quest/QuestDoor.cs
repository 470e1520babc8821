/*
 * Runs one user's session of a text role-playing game behind a host door interface, using a hall
 * engine for character play and a road engine for travel. RunAsync creates a character if the user
 * has none, then loops over a hall menu that hands off to arena, market, dungeon, road and fight
 * sub-loops. All sessions in the process share the two static stores, and every engine call runs
 * inside a lock on DoorShell.Gate. The character is looked up again before each screen, and
 * terminal reads and writes happen outside the lock so a waiting player never holds the gate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvizo.Sdk;

namespace Norvizo.Doors.Quest;

public sealed class QuestDoor : IDoorModule
{
    /// <summary>
    /// Fixed metadata exposed through the IDoorModule interface; it is built once per instance and
    /// never changes.
    /// </summary>
    public DoorManifest Manifest { get; } = new()
    {
        Id = "quest", Name = "MEDIEVAL QUEST", Version = "1.0.0", Author = "Oblivion/3",
        Description = "Hall, arena, dungeon, market — and the Nortazo road from Tirell.",
        MinSecurity = 10, MenuKey = 'M'
    };

    // One hall store and one road store for every session in the process, so no session saves a stale copy over another's moves.
    private static MedievalQuest.GameStore? _hall;
    /// <summary>
    /// Both fields are assigned lazily inside RunAsync under the gate and are never reset, so Fresh
    /// can dereference _road with ! because RunAsync always sets it before any road step runs.
    /// </summary>
    private static Nortazo.GameStore? _road;

    /// <summary>
    /// Ends when the player presses Z, when creation fails, when the character can no longer be
    /// found, or when ct is cancelled; only the Z path, or a cancelled loop, reaches the log line.
    /// </summary>
    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t = ctx.Terminal;
        await t.WriteLineAsync("@X08  Opening the chronicle (first run forges kits, spells, and the road)...", ct);
        MedievalQuest.GameEngine hall;
        Nortazo.GameEngine road;
        MedievalQuest.GameStore hallStore;
        Nortazo.GameStore roadStore;
        // Both stores and engines are taken under the shared gate because every session uses the
        // same stores; first-run generation of kits, spells and the road must not race another session.
        lock (DoorShell.Gate)
        {
            hallStore = _hall ??= new MedievalQuest.GameStore(DoorShell.Folder("quest"));
            roadStore = _road ??= new Nortazo.GameStore(DoorShell.Folder("Nortazo"));
            hall = new MedievalQuest.GameEngine(hallStore);
            // Each session gets its own engines over the shared stores, and the road engine also
            // receives the hall store, so both engines work on the same character records.
            road = new Nortazo.GameEngine(roadStore, hallStore);
        }

        MedievalQuest.Character? me;
        lock (DoorShell.Gate) me = hall.GetByUser(ctx.User.Id);

        if (me is null)
        {
            await DoorShell.Banner(t, "MEDIEVAL QUEST", "make a soul", ct);
            var name = await DoorShell.Ask(t, "Name", 25, ct);
            // Names shorter than three characters fall back to the user's handle; a two-letter
            // entry such as "Al" becomes the handle.
            if (name.Length < 3) name = ctx.User.Handle;
            await t.WriteAsync("@X0B  gender [M]ale [F]emale: @X0F", ct);
            var g = await DoorShell.Key(t, ct);
            // Any key other than F, including an unrecognised one, yields Male.
            var gender = g == 'F' ? "Female" : "Male";
            var races = MedievalQuest.Catalogs.RaceMods.Keys.ToList();
            for (var i = 0; i < races.Count; i++)
                await t.WriteLineAsync($"  @X0B{i + 1,2} @X0F{races[i],-16} @X08{MedievalQuest.Catalogs.RaceBlurb(races[i])}", ct);
            // An empty or non-numeric answer gives 1, and out-of-range numbers are clamped to 1;
            // with five races, entering 9 picks races[0].
            var rn = (await DoorShell.AskInt(t, "race #", ct)) ?? 1;
            if (rn < 1 || rn > races.Count) rn = 1;
            for (var i = 0; i < MedievalQuest.Catalogs.Classes.Length; i++)
                await t.WriteLineAsync($"  @X0B{i + 1,2} @X0F{MedievalQuest.Catalogs.Classes[i]}", ct);
            var cn = (await DoorShell.AskInt(t, "class #", ct)) ?? 1;
            if (cn < 1 || cn > MedievalQuest.Catalogs.Classes.Length) cn = 1;
            MedievalQuest.ActionResult made;
            lock (DoorShell.Gate)
                made = hall.Create(ctx.User.Id, ctx.User.Handle, name, gender, races[rn - 1],
                    MedievalQuest.Catalogs.Classes[cn - 1]);
            await Show(t, made, ct);
            // A failed creation has already been shown to the player, so the session simply ends.
            if (!made.Ok) return;
            lock (DoorShell.Gate) me = hall.GetByUser(ctx.User.Id);
        }

        while (!ct.IsCancellationRequested)
        {
            // The record is fetched again on every pass because earlier actions, or other
            // sessions, may have replaced the stored object; Touch runs under the same lock as the
            // lookup.
            lock (DoorShell.Gate) { me = hall.GetByUser(ctx.User.Id); if (me is not null) hall.Touch(me); }
            if (me is null) return;

            // An unfinished fight takes over before the menu is shown, and the hall menu returns
            // only once the fight is cleared.
            if (me.Fight is not null)
            {
                await FightLoop(t, hall, me, ct);
                continue;
            }

            MedievalQuest.ActionResult? outcome = null;

            await DoorShell.Banner(t, "MEDIEVAL QUEST", $"{me.Name}  {me.Race} {me.ClassName}  {me.Title}", ct);
            await t.WriteLineAsync(
                $"@X08  HP @X0C{me.Hp}/{me.MaxHp}  @X08mana @X0B{me.Mana}/{me.MaxMana}  @X08{MedievalQuest.Coin.Format(me.Copper)}  @X08turns @X0A{me.Turns}  @X08XP @X07{me.Xp}  @X08lvl @X0F{me.Level}",
                ct);
            await t.WriteLineAsync("@X0B  [Q]uest  [A]rena  [D]ungeon  [K] market  [T]emple  [I]nn  [S]tronghold  [X]P  [R]oad  [N]ews  [Z]uit", ct);
            await t.WriteAsync("@X07  hall> ", ct);
            var k = await DoorShell.Key(t, ct);
            if (k == 'Z') break;

            // Single-step actions set outcome, which is shown after the if chain; D and R run
            // their own loops and leave outcome null.
            if (k == 'Q') lock (DoorShell.Gate) outcome = hall.Quest(me);
            else if (k == 'A') outcome = await Arena(t, hall, me, ct);
            else if (k == 'D') await DungeonLoop(t, hall, me, ct);
            else if (k == 'K') outcome = await Market(t, hall, me, ct);
            else if (k == 'T') lock (DoorShell.Gate) outcome = hall.TempleHeal(me);
            else if (k == 'I') lock (DoorShell.Gate) outcome = me.StrongholdLevel >= 1 ? hall.Heal(me) : hall.InnRest(me);
            else if (k == 'S') lock (DoorShell.Gate) outcome = hall.BuyStronghold(me);
            else if (k == 'X') lock (DoorShell.Gate) outcome = hall.LevelUp(me);
            else if (k == 'R') await RoadLoop(t, hall, road, me, ct);
            else if (k == 'N')
            {
                List<string> lines;
                // The first twelve news entries, in stored order, are copied under the lock and
                // written out afterwards; each date is local time formatted as month-day.
                lock (DoorShell.Gate)
                    lines = hall.G.News.Take(12)
                        .Select(n => $"{n.When.ToLocalTime():MM-dd}  {n.Text}").ToList();
                foreach (var line in lines) await t.WriteLineAsync("@X08  " + line, ct);
                await t.PauseAsync(ct);
            }

            if (outcome is not null) await Show(t, outcome, ct);
        }

        ctx.Host.Log($"{ctx.User.Handle} left Medieval Quest");
    }

    /// <summary>
    /// me is reassigned on each pass, so the caller's variable is not updated; RunAsync reloads its
    /// own copy when this returns.
    /// </summary>
    private static async Task RoadLoop(
        IDoorTerminal t, MedievalQuest.GameEngine hall, Nortazo.GameEngine road,
        MedievalQuest.Character me, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            lock (DoorShell.Gate)
            {
                // The ! only silences the nullable warning; a missing record still comes back as
                // null and is checked on the next line.
                me = hall.GetByUser(me.UserId)!;
                if (me is not null) Fresh(road).Touch(me);
            }

            if (me is null) break;

            if (me.Fight is not null)
            {
                // Passing road routes the fight's moves through the road engine instead of the
                // hall engine.
                await FightLoop(t, hall, me, ct, road);
                continue;
            }

            Nortazo.Place here;
            string hud;
            lock (DoorShell.Gate)
            {
                // The location and the turns display are read under the lock, and the screen is
                // drawn from these values afterwards.
                here = road.Here(me);
                hud = road.TurnsHud(me);
            }

            await DoorShell.Banner(t, "NORTAZO ROAD", $"{here.Name}  {here.Realm}", ct);
            await t.WriteLineAsync(
                $"@X08  HP @X0C{me.Hp}/{me.MaxHp}  @X08mana @X0B{me.Mana}/{me.MaxMana}  @X08{MedievalQuest.Coin.Format(me.Copper)}  @X08road @X0A{hud}  @X08[{here.Id}]",
                ct);
            await t.WriteLineAsync("@X07  " + here.Flavor, ct);
            // Each exit is shown as an uppercased direction followed by its destination's name,
            // for example "N" and a town name; a place with no exits shows "none".
            var ways = string.Join("  ", Nortazo.Atlas.Compass(here)
                .Select(d => $"{d.ToUpperInvariant()} {Nortazo.Atlas.Get(here.Exit(d)).Name}"));
            await t.WriteLineAsync("@X08  ways @X0F" + (ways.Length == 0 ? "none" : ways), ct);

            // The inn, chapel and stall options are listed only when the current place has that
            // flag set.
            var menu = "";
            if (here.Inn) menu += "  [I]nn";
            if (here.Chapel) menu += "  [C]hapel";
            if (here.Market) menu += "  [K] stall";
            await t.WriteLineAsync(
                "@X0B  [N/E/S/W]  [L]ook  w[A]it" + menu + "  [H]all",
                ct);
            await t.WriteAsync("@X07  road> ", ct);
            var k = await DoorShell.Key(t, ct);
            // H returns to the hall menu in RunAsync.
            if (k == 'H') return;

            MedievalQuest.ActionResult? outcome = null;
            if (k is 'N' or 'E' or 'S' or 'W')
            {
                // The key is passed as a lowercase one-letter string, so N becomes "n".
                lock (DoorShell.Gate)
                    outcome = Fresh(road).Walk(me, char.ToLowerInvariant(k).ToString());
            }
            else if (k == 'L')
            {
                lock (DoorShell.Gate) outcome = Fresh(road).Look(me);
            }
            else if (k == 'A')
            {
                lock (DoorShell.Gate) outcome = Fresh(road).Wait(me);
            }
            else if (k == 'I')
            {
                lock (DoorShell.Gate) outcome = Fresh(road).TownRest(me);
            }
            else if (k == 'C')
            {
                lock (DoorShell.Gate) outcome = Fresh(road).Chapel(me);
            }
            else if (k == 'K')
            {
                outcome = await RoadStall(t, road, me, ct);
            }

            if (outcome is not null) await Show(t, outcome, ct);
        }
    }

    /// <summary>
    /// Any category other than "potion", including an empty answer, goes to BuyItem. A missing rank
    /// returns null, so nothing is shown.
    /// </summary>
    private static async Task<MedievalQuest.ActionResult?> RoadStall(
        IDoorTerminal t, Nortazo.GameEngine road, MedievalQuest.Character me, CancellationToken ct)
    {
        await t.WriteLineAsync("@X08  stall: armor / weapon / accessory / potion", ct);
        var cat = (await DoorShell.Ask(t, "buy", 12, ct)).ToLowerInvariant();
        var rank = await DoorShell.AskInt(t, "rank", ct);
        if (rank is null) return null;
        lock (DoorShell.Gate)
            return cat == "potion" ? Fresh(road).BuyPotion(me, rank.Value) : Fresh(road).BuyItem(me, cat, rank.Value);
    }

    /// <summary>
    /// Enters a new dungeon only when the character has none or sits at a chamber index below 1;
    /// otherwise a synthetic success result is shown and play resumes where it stopped.
    /// </summary>
    private static async Task DungeonLoop(IDoorTerminal t, MedievalQuest.GameEngine hall,
                                          MedievalQuest.Character me, CancellationToken ct)
    {
        MedievalQuest.ActionResult first;
        lock (DoorShell.Gate)
        {
            first = me.Dungeon is null || me.DungeonHere < 1
                ? hall.EnterDungeon(me)
                : MedievalQuest.ActionResult.Win("The dark", "You are still below.", "");
        }

        await Show(t, first, ct);
        // The loop is skipped only when entering failed and the character is still outside a
        // dungeon.
        if (!first.Ok && (me.Dungeon is null || me.DungeonHere < 1)) return;

        while (!ct.IsCancellationRequested)
        {
            // The record is fetched again so that moves or fights made in the last pass are
            // reflected.
            lock (DoorShell.Gate) me = hall.GetByUser(me.UserId)!;
            if (me is null) break;
            if (me.Fight is not null)
            {
                await FightLoop(t, hall, me, ct);
                continue;
            }

            // Ends the loop once an action has cleared the dungeon or reset the chamber index
            // below 1.
            if (me.Dungeon is null || me.DungeonHere < 1) break;
            // The current chamber is the one whose Index equals DungeonHere; if none matches, the
            // ways line is empty and no flavour text is shown.
            var here = me.Dungeon.FirstOrDefault(x => x.Index == me.DungeonHere);
            var ways = here is not null
                ? string.Join(" ", MedievalQuest.GameEngine.VisibleDoors(here).Select(d => d.Dir.ToUpperInvariant()))
                : "";

            await DoorShell.Banner(t, "THE DARK", $"chamber {me.DungeonHere}", ct);
            await t.WriteLineAsync(
                $"@X08  HP @X0C{me.Hp}/{me.MaxHp}  @X08mana @X0B{me.Mana}/{me.MaxMana}  @X08ways @X0F{ways}",
                ct);
            if (here is not null)
            {
                await t.WriteLineAsync("@X07  " + here.Flavor, ct);
                if (!string.IsNullOrEmpty(here.Result))
                    await t.WriteLineAsync("@X07  " + here.Result, ct);
            }

            await t.WriteLineAsync("@X0B  [N/E/S/W]  [I]sten  [R]ummage  [X]it  [H]all", ct);
            await t.WriteAsync("@X07  dark> ", ct);
            var k = await DoorShell.Key(t, ct);
            // Both H and X call LeaveDungeon and end the loop, so the player never returns to the
            // hall while still marked as below.
            if (k is 'H' or 'X')
            {
                MedievalQuest.ActionResult leave;
                lock (DoorShell.Gate) leave = hall.LeaveDungeon(me);
                await Show(t, leave, ct);
                break;
            }

            MedievalQuest.ActionResult? outcome = null;
            if (k is 'N' or 'E' or 'S' or 'W')
            {
                lock (DoorShell.Gate)
                    outcome = hall.DungeonMove(me, char.ToLowerInvariant(k).ToString());
            }
            else if (k == 'I')
            {
                lock (DoorShell.Gate) outcome = hall.DungeonListen(me);
            }
            else if (k == 'R')
            {
                lock (DoorShell.Gate) outcome = hall.DungeonSearch(me);
            }

            if (outcome is not null) await Show(t, outcome, ct);
        }
    }

    /// <summary>
    /// Loops while the character has an active fight. When road is given, every move goes through
    /// the road engine after a reload.
    /// </summary>
    private static async Task FightLoop(IDoorTerminal t, MedievalQuest.GameEngine hall,
                                        MedievalQuest.Character me, CancellationToken ct,
                                        Nortazo.GameEngine? road = null)
    {
        while (me.Fight is not null && !ct.IsCancellationRequested)
        {
            var f = me.Fight;
            await DoorShell.Banner(t, "STEEL", $"{f.FoeName}  lvl {f.FoeLevel}", ct);
            await t.WriteLineAsync(
                $"@X08  you @X0C{me.Hp}/{me.MaxHp}  @X08foe @X0C{f.FoeHp}/{f.FoeMaxHp}  @X08mana @X0B{me.Mana}  @X08round @X07{f.Round}",
                ct);
            if (f.Log is not null && f.Log.Count > 0)
                await t.WriteLineAsync("@X07  " + f.Log[^1], ct);
            await t.WriteLineAsync(
                "@X0B  [A]ttack  [R]anged  [H]eavy  [C]harge  [D]odge  [P]otion  [S]pell  [B]ility",
                ct);
            await t.WriteAsync("@X07  blow> ", ct);
            var k = await DoorShell.Key(t, ct);

            // A and any unlisted key both send a plain attack.
            var move = "attack";
            var extra = "";
            switch (k)
            {
                case 'R':
                    move = "archery";
                    break;
                case 'H':
                    move = "heavy";
                    break;
                case 'C':
                    move = "charge";
                    break;
                case 'D':
                    move = "dodge";
                    break;
                case 'P':
                    move = "potion";
                    break;
                case 'S':
                {
                    move = "spell";
                    // A null spell list is treated as empty. An invalid number leaves extra empty
                    // while the move stays "spell".
                    var spells = me.Spells ?? new List<MedievalQuest.Spell>();
                    for (var i = 0; i < spells.Count; i++)
                        await t.WriteLineAsync($"    @X0B{i + 1,2} @X0F{spells[i].Name} @X08{spells[i].Kind} mana {spells[i].Mana}", ct);
                    var sn = await DoorShell.AskInt(t, "spell #", ct);
                    // With three spells, entering 2 sends spells[1].Name as the extra value.
                    if (sn is not null && sn >= 1 && sn <= spells.Count) extra = spells[sn.Value - 1].Name;
                    break;
                }
                case 'B':
                {
                    move = "ability";
                    var kit = hall.KitOf(me.ClassName);
                    // A class with no kit, or a kit without abilities, lists nothing, and the move
                    // goes out as "ability" with an empty extra value.
                    var abs = kit?.Abilities ?? new List<MedievalQuest.Ability>();
                    for (var i = 0; i < abs.Count; i++)
                        await t.WriteLineAsync($"    @X0B{i + 1,2} @X0F{abs[i].Name} @X08{abs[i].Summary}", ct);
                    var an = await DoorShell.AskInt(t, "ability #", ct);
                    if (an is not null && an >= 1 && an <= abs.Count) extra = abs[an.Value - 1].Name;
                    break;
                }
            }

            MedievalQuest.ActionResult turn;
            lock (DoorShell.Gate)
                turn = road is not null
                    ? Fresh(road).FightMove(me, move, extra)
                    : hall.FightMove(me, move, extra);
            await Show(t, turn, ct);
            // Re-reading picks up the fight state the move left behind; if the lookup returns
            // null, the previous object is kept and its Fight decides whether the loop continues.
            lock (DoorShell.Gate) me = hall.GetByUser(me.UserId) ?? me;
        }
    }

    private static async Task<MedievalQuest.ActionResult?> Arena(IDoorTerminal t, MedievalQuest.GameEngine hall,
                                                                 MedievalQuest.Character me, CancellationToken ct)
    {
        List<MedievalQuest.ArenaNpc> challengers;
        // The challenger list is copied under the lock so that printing it and waiting for input
        // run outside the gate.
        lock (DoorShell.Gate) challengers = (me.Arena ?? new List<MedievalQuest.ArenaNpc>()).ToList();
        if (challengers.Count == 0)
        {
            await t.WriteLineAsync("@X08  The sand is empty until the day turns.", ct);
            await t.PauseAsync(ct);
            return null;
        }

        foreach (var c in challengers)
            await t.WriteLineAsync($"    @X0C{c.Id}  @X0F{c.SandLine()} @X08lvl {c.Level}", ct);

        var id = await DoorShell.Ask(t, "challenger id", 12, ct);
        // An empty id cancels the challenge without calling the engine.
        if (id.Length == 0) return null;
        MedievalQuest.ActionResult r;
        lock (DoorShell.Gate) r = hall.StartArena(me, id);
        return r;
    }

    private static async Task<MedievalQuest.ActionResult?> Market(IDoorTerminal t, MedievalQuest.GameEngine hall,
                                                                  MedievalQuest.Character me, CancellationToken ct)
    {
        List<MedievalQuest.MarketItem> items;
        List<MedievalQuest.Potion> pots;
        lock (DoorShell.Gate)
        {
            // The market and potion lists are copied under the lock, with a null list treated as
            // empty, so the listing below never touches shared state.
            items = (hall.G.Market ?? new List<MedievalQuest.MarketItem>()).ToList();
            pots = (hall.G.Potions ?? new List<MedievalQuest.Potion>()).ToList();
        }

        // Items are sorted by category and then by rank; potions follow in their stored order.
        foreach (var it in items.OrderBy(x => x.Category).ThenBy(x => x.Rank))
            await t.WriteLineAsync($"    @X0F{it.Category,-10} r{it.Rank}  @X0E{MedievalQuest.Coin.Format(it.Cost),-10} @X07{it.Name}", ct);
        foreach (var p in pots)
            await t.WriteLineAsync($"    @X0Dpotion     r{p.Rank}  @X0E{MedievalQuest.Coin.Format(p.Cost),-10} @X07{p.Name} ({p.Kind})", ct);

        var cat = (await DoorShell.Ask(t, "category armor/weapon/accessory/potion", 12, ct)).ToLowerInvariant();
        var rank = await DoorShell.AskInt(t, "rank", ct);
        // A blank category or a missing rank cancels the purchase and returns null, so nothing is
        // shown.
        if (rank is null || cat.Length == 0) return null;
        MedievalQuest.ActionResult r;
        lock (DoorShell.Gate)
            r = cat == "potion" ? hall.BuyPotion(me, rank.Value) : hall.BuyItem(me, cat, rank.Value);
        return r;
    }

    /// <summary>
    /// A collapse in the hall drains the road's turns by writing the road's file behind the shared
    /// road store, so each road step, under the gate, reads that file again first. Road steps save
    /// at once, so nothing of another caller's road is lost by the reload.
    /// </summary>
    private static Nortazo.GameEngine Fresh(Nortazo.GameEngine road) { _road!.Load(); return road; }

    /// <summary>
    /// Passes each part of the result to DoorShell.Result, which every action screen in the loops
    /// uses to report its outcome.
    /// </summary>
    private static Task Show(IDoorTerminal t, MedievalQuest.ActionResult r, CancellationToken ct) =>
        DoorShell.Result(t, r.Ok, r.Title, r.Text, r.Flavor, ct);
}
