/*
 * Applies the game's rules to the state held by a GameStore. Each public action first calls
 * GalaxyTick so a due daily turn lands before the action; it then checks the request, changes G
 * and saves through the store. The daily turn refills hull moves, advances yard orders, pays world
 * income, lets minor houses and corsairs act, and checks the chronicle clock. Orders on hulls
 * resolve a unit through Unit, test the move with CheckReach and land it with Arrive, with
 * AttackToward adding Combat between the check and the landing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalacticEmpire
{
    /// <summary>
    /// The rules over one GameStore. The galaxy turns once a calendar day (GalaxyTick): moves come
    /// back, yards deliver, worlds pay, the computer-run houses and corsairs act, and a chronicle
    /// with a clock ends in a victory.
    /// </summary>
    public sealed class GameEngine
    {
        /// <summary>
        /// State is always read through G, so whatever the store holds at the moment is what the
        /// rules act on.
        /// </summary>
        private readonly GameStore _store;

        public GameEngine(GameStore store)
        {
            _store = store;
            // Grid is static, so this sets the board size for all code in the process; the engine
            // built last decides it.
            Grid.Use(G.GalaxySize);
        }

        public GameState G => _store.State;

        /// <summary>
        /// Only living player houses match, so a user whose house has died may found a new one.
        /// </summary>
        public Empire GetByUser(int userId) => G.Empires.FirstOrDefault(e => e.UserId == userId && !e.IsNpc && e.Alive);

        private Empire GetEmpire(int id) => G.Empires.FirstOrDefault(e => e.Id == id);

        /// <summary>
        /// Chebyshev distance: a diagonal step costs one cell, so (0,0) to (3,5) is 5.
        /// </summary>
        private static int Dist(int x1, int y1, int x2, int y2) => Math.Max(Math.Abs(x1 - x2), Math.Abs(y1 - y2));

        private void PushNews(string text)
        {
            G.News.Insert(0, new NewsItem { Text = text });
            // Keeps only the 100 newest items.
            if (G.News.Count > 100) G.News.RemoveRange(100, G.News.Count - 100);
        }

        // ------------------------------------------------------------------
        //  Founding
        // ------------------------------------------------------------------

        public ActionResult Create(int userId, string userName, string empireName, string worldName)
        {
            // Runs a due turn first, so a victory reached today already closes the chronicle
            // before the WinnerId check.
            GalaxyTick();
            if (G.WinnerId != 0) return ActionResult.Fail("This chronicle is closed. Wait for a new galaxy.");
            if (GetByUser(userId) != null) return ActionResult.Fail("You already fly a flag in this galaxy.");
            empireName = (empireName ?? "").Trim();
            worldName = (worldName ?? "").Trim();
            if (empireName.Length < 3 || empireName.Length > 25 || worldName.Length < 3 || worldName.Length > 25)
                return ActionResult.Fail("Names run 3 to 25 characters.");
            if (G.Empires.Any(e => string.Equals(e.Name, empireName, StringComparison.OrdinalIgnoreCase)))
                return ActionResult.Fail("That flag already flies.");
            if (G.Planets.Any(p => string.Equals(p.Name, worldName, StringComparison.OrdinalIgnoreCase)))
                return ActionResult.Fail("A world already carries that name.");
            // The homeworld is the free world of quality 40 or more that lies farthest from every
            // other flag.
            var home = G.Planets.Where(p => !p.OwnerId.HasValue && p.Quality >= 40)
                .OrderByDescending(p => G.Planets.Where(o => o.OwnerId.HasValue).Select(o => Dist(o.X, o.Y, p.X, p.Y)).DefaultIfEmpty(G.GalaxySize).Min())
                .FirstOrDefault()
                ?? G.Planets.FirstOrDefault(p => !p.OwnerId.HasValue);
            // When no world is owned yet, DefaultIfEmpty gives every candidate the same distance
            // and the first qualifying world in list order wins; when no free world reaches
            // quality 40, any free world is taken, so only a galaxy with no free world at all is
            // refused.
            if (home == null) return ActionResult.Fail("No free world is left in this galaxy.");
            var e = new Empire
            {
                Id = G.NextEmpireId++, UserId = userId, UserName = userName ?? "", Name = empireName,
                Tech = 10, Credits = 600, HomePlanetId = home.Id, HomeX = home.X, HomeY = home.Y,
                LastResetDate = DateTime.Now.Date, Alive = true
            };
            home.Name = worldName;
            home.OwnerId = e.Id;
            // The home is raised to at least Q50, giving Resources of 50 / 3 = 16 for a Q50 world.
            home.Quality = Math.Max(home.Quality, 50);
            home.Starbase = 1;
            home.Resources = home.Quality / 3;
            G.Empires.Add(e);
            var fleet = new Fleet { Id = G.NextFleetId++, EmpireId = e.Id, Name = "Home Fleet", X = home.X, Y = home.Y, Guard = false };
            // Each corvette gets its FleetId and is listed in ShipIds, keeping both sides of the
            // link in step.
            foreach (var cls in new[] { "Corvette", "Corvette" })
            {
                var s = WorldGen.MakeShip(G, e.Id, cls, home.X, home.Y);
                s.FleetId = fleet.Id;
                fleet.ShipIds.Add(s.Id);
            }
            G.Fleets.Add(fleet);
            e.HomeFleetId = fleet.Id;
            // The scout and colony ship are not added to any fleet here, so each is ordered as a
            // loose "ship" unit.
            WorldGen.MakeShip(G, e.Id, "Scout", home.X, home.Y);
            WorldGen.MakeShip(G, e.Id, Catalogs.ColonyShip, home.X, home.Y);
            // The founder starts with every cell within 5 of home charted and the home world read.
            WorldGen.RevealAround(e, home.X, home.Y, 5);
            e.Probed.Add(home.Id);
            PushNews(e.Name + " raises a flag over " + home.Name + ".");
            _store.Save();
            return ActionResult.Win("Charter", e.Name + " rules " + home.Name + " at " + home.X + "," + home.Y + ". A home fleet of two corvettes, a scout and a colony ship await orders.");
        }

        // ------------------------------------------------------------------
        //  The daily turn
        // ------------------------------------------------------------------

        /// <summary>Presence: the galaxy's daily turn runs first if it is due, and the house is stamped as seen today.</summary>
        public void Touch(Empire e)
        {
            GalaxyTick();
            // Saves only on the first visit of a day; repeat calls in the same day change nothing.
            if (e == null || e.LastResetDate.Date == DateTime.Now.Date) return;
            e.LastResetDate = DateTime.Now.Date;
            _store.Save();
        }

        /// <summary>Runs once per calendar day for the whole galaxy; returns whether it ran.</summary>
        public bool GalaxyTick()
        {
            var today = DateTime.Now.Date;
            // Missed days are not replayed: after three idle days a single call runs one turn and
            // stamps today.
            if (G.LastGalaxyDate.Date >= today) return false;
            G.LastGalaxyDate = today;
            foreach (var s in G.Ships)
            {
                s.MoveLeft = s.Speed;
                s.RangeLeft = s.MaxEndurance;
            }
            // Yards come before income, so a trade level finished today already pays, and income
            // comes before the computer houses so minors can spend today's pay.
            AdvanceYards();
            PayIncome();
            MoveComputerHouses();
            CheckVictory();
            _store.Save();
            return true;
        }

        /// <summary>
        /// A yard order of BuildDays 2 is delivered on the second daily turn after it is placed.
        /// </summary>
        private void AdvanceYards()
        {
            foreach (var p in G.Planets.Where(p => p.OwnerId.HasValue && !string.IsNullOrEmpty(p.BuildKind)).ToList())
            {
                if (--p.BuildDays > 0) continue;
                var owner = GetEmpire(p.OwnerId.Value);
                string done;
                switch (p.BuildKind)
                {
                    case "ship":
                        var s = WorldGen.MakeShip(G, p.OwnerId.Value, p.BuildClass, p.X, p.Y);
                        done = "a " + s.ClassName + " (#" + s.Id + ")";
                        break;
                    case "starbase": p.Starbase++; done = "starbase " + p.Starbase; break;
                    case "quality": p.Quality = Math.Min(100, p.Quality + 10); done = "terraforming to Q" + p.Quality; break;
                    // With no owning house found, no tech is gained, and the news line shows an
                    // empty level.
                    case "tech": if (owner != null) owner.Tech++; done = "a research leap (tech " + owner?.Tech + ")"; break;
                    case "trade": p.Trade++; done = "trade routes (level " + p.Trade + ")"; break;
                    // Any kind not listed above is delivered as a citadel.
                    default: p.Citadel++; done = "citadel " + p.Citadel; break;
                }
                // Only player houses get news of finished work.
                if (owner != null && !owner.IsNpc) PushNews(p.Name + " completes " + done + ".");
                p.BuildKind = "";
                p.BuildClass = "";
                p.BuildDays = 0;
            }
        }

        /// <summary>
        /// A Q60 world with Resources 20 and Trade 1 grows to 23 and pays 20 + 23 + 12 + 25 = 80
        /// credits.
        /// </summary>
        private void PayIncome()
        {
            foreach (var p in G.Planets.Where(p => p.OwnerId.HasValue))
            {
                p.Resources = Math.Min(100, p.Resources + p.Quality / 20);
                var owner = GetEmpire(p.OwnerId.Value);
                if (owner != null) owner.Credits += 20 + p.Resources + p.Quality / 5 + p.Trade * 25;
            }
        }

        /// <summary>Minor houses arm their guard fleets; corsair fleets roam and strike what they land on.</summary>
        private void MoveComputerHouses()
        {
            // Each minor buys at most one corvette a day, for 400 credits, while its guard fleet
            // has fewer than six ships.
            foreach (var minor in G.Empires.Where(e => e.NpcKind == "minor" && e.Alive))
            {
                var guard = G.Fleets.FirstOrDefault(f => f.Id == minor.HomeFleetId);
                if (guard == null || minor.Credits < 400 || guard.ShipIds.Count >= 6) continue;
                minor.Credits -= 400;
                var s = WorldGen.MakeShip(G, minor.Id, "Corvette", guard.X, guard.Y);
                s.FleetId = guard.Id;
                guard.ShipIds.Add(s.Id);
            }
            // Only the first pirate house in the list acts.
            var pirates = G.Empires.FirstOrDefault(e => e.NpcKind == "pirate");
            if (pirates == null) return;
            foreach (var f in G.Fleets.Where(f => f.EmpireId == pirates.Id && f.ShipIds.Count > 0).ToList())
            {
                // Each axis moves -2 to +2, clamped to the board, so a corsair fleet may also stay
                // where it is.
                int nx = Dice.Clamp(f.X + Dice.Range(-2, 2), 0, Grid.Size - 1), ny = Dice.Clamp(f.Y + Dice.Range(-2, 2), 0, Grid.Size - 1);
                // Only fleets with ships are prey; loose hulls and worlds in the target cell are
                // passed over.
                var prey = G.Fleets.FirstOrDefault(o => o.X == nx && o.Y == ny && o.EmpireId != pirates.Id && o.ShipIds.Count > 0);
                if (prey != null)
                {
                    var r = Combat.Fight(G, FleetShips(f), FleetShips(prey), pirates.Tech, GetEmpire(prey.EmpireId)?.Tech ?? 0, f.Name, prey.Name);
                    PushNews(f.Name + " strikes " + prey.Name + ": " + r.Title + ".");
                    DropEmptyFleets();
                    // A lost fight leaves the corsairs where they were; a won fight or an empty
                    // cell lets them move in.
                    if (!r.Ok) continue;
                }
                SetFleetPosition(f, nx, ny);
            }
        }

        private void CheckVictory()
        {
            if (G.WinnerId != 0 || G.ChronicleDays <= 0) return;
            // With ChronicleDays 90, a galaxy started 89.5 days ago keeps running.
            if ((DateTime.UtcNow - G.StartedUtc).TotalDays < G.ChronicleDays) return;
            // The highest Score among living players wins; OrderByDescending is stable, so a tie
            // goes to the house listed first.
            var best = G.Empires.Where(e => !e.IsNpc && e.Alive).OrderByDescending(Score).FirstOrDefault();
            if (best == null) return;
            G.WinnerId = best.Id;
            G.WinText = best.Name + " holds the galaxy when the clock runs out, with " + Score(best) + " points.";
            PushNews(G.WinText);
            // Only player houses compete, so the ledger entry names a user.
            LedgerInk.Write(G, "victory", best.UserId, best.Name, 0, "galaxy", "the chronicle");
        }

        /// <summary>Worlds weigh most, then tech, hulls and the treasury.</summary>
        public int Score(Empire e) =>
            G.Planets.Where(p => p.OwnerId == e.Id).Sum(p => 100 + p.Quality) + e.Tech * 20
            + G.Ships.Count(s => s.EmpireId == e.Id) * 30 + e.Credits / 10;

        // ------------------------------------------------------------------
        //  Units
        // ------------------------------------------------------------------

        private List<Ship> FleetShips(Fleet f) => G.Ships.Where(s => f.ShipIds.Contains(s.Id)).ToList();

        /// <summary>The ships a "ship" or "fleet" id stands for, if they are this house's; x, y are where they are.</summary>
        private List<Ship> Unit(Empire me, string kind, int id, out Fleet fleet)
        {
            // Any kind other than "fleet" is read as a loose hull, which must have no FleetId; an
            // unmatched id gives an empty list that callers check.
            fleet = null;
            if (kind == "fleet")
            {
                fleet = G.Fleets.FirstOrDefault(f => f.Id == id && f.EmpireId == me.Id);
                return fleet == null ? new List<Ship>() : FleetShips(fleet);
            }
            var s = G.Ships.FirstOrDefault(x => x.Id == id && x.EmpireId == me.Id && x.FleetId == null);
            return s == null ? new List<Ship>() : new List<Ship> { s };
        }

        /// <summary>
        /// Moves the fleet and each member ship together, keeping their coordinates equal.
        /// </summary>
        private void SetFleetPosition(Fleet f, int x, int y)
        {
            f.X = x;
            f.Y = y;
            foreach (var s in FleetShips(f)) { s.X = x; s.Y = y; }
        }

        /// <summary>
        /// Minor houses' guard fleets survive empty so MoveComputerHouses can refill them.
        /// </summary>
        private void DropEmptyFleets() => G.Fleets.RemoveAll(f => f.ShipIds.Count == 0 && !G.Empires.Any(e => e.HomeFleetId == f.Id && e.NpcKind == "minor"));

        /// <summary>
        /// A cell is hostile if any other house, computer-run included, owns a world there or has
        /// any hull there; free worlds are not hostile.
        /// </summary>
        private bool Hostile(Empire me, int x, int y) =>
            G.Planets.Any(p => p.X == x && p.Y == y && p.OwnerId.HasValue && p.OwnerId != me.Id)
            || G.Ships.Any(s => s.X == x && s.Y == y && s.EmpireId != me.Id);

        /// <summary>Checks a move of the unit to x, y: on the grid, a unit of this house, within the moves left.</summary>
        private ActionResult CheckReach(Empire me, List<Ship> ships, int tx, int ty)
        {
            // Returns null when the move is allowed, otherwise the refusal to hand back.
            if (!Grid.In(tx, ty)) return ActionResult.Fail("Off the grid. The galaxy runs 0 to " + (Grid.Size - 1) + ".");
            if (ships.Count == 0) return ActionResult.Fail("No such hull or fleet of yours.");
            // Distance is measured from the first ship, since a fleet's ships share its cell.
            int dist = Dist(ships[0].X, ships[0].Y, tx, ty);
            if (dist == 0) return ActionResult.Fail("Already there.");
            // A fleet moves at the pace of the ship with the fewest moves left: with 4 and 2 left,
            // a target 3 cells off is refused.
            int left = ships.Min(s => s.MoveLeft);
            if (dist > left) return ActionResult.Fail("Too far: " + dist + " cells, " + left + " moves left today.");
            return null;
        }

        private void Arrive(Empire me, List<Ship> ships, Fleet fleet, int tx, int ty)
        {
            int dist = Dist(ships[0].X, ships[0].Y, tx, ty);
            // Every ship in the unit pays the full distance.
            foreach (var s in ships) s.MoveLeft -= dist;
            if (fleet != null) SetFleetPosition(fleet, tx, ty);
            else { ships[0].X = tx; ships[0].Y = ty; }
            // Charting radius is half the best sensors, at least 1: a Scout's sensors of 4 chart 2
            // cells around the arrival.
            WorldGen.RevealAround(me, tx, ty, Math.Max(1, ships.Max(s => s.Sensors) / 2));
        }

        public ActionResult MoveSelected(Empire me, string kind, int id, int tx, int ty)
        {
            GalaxyTick();
            var ships = Unit(me, kind, id, out var fleet);
            var refused = CheckReach(me, ships, tx, ty);
            if (refused != null) return refused;
            // Plain moves never enter a hostile cell; AttackToward is the way in.
            if (Hostile(me, tx, ty)) return ActionResult.Fail("Something hostile holds " + tx + "," + ty + ". Attack it, or go around.");
            Arrive(me, ships, fleet, tx, ty);
            _store.Save();
            return ActionResult.Win("Under way", (fleet?.Name ?? ships[0].Name) + " reaches " + tx + "," + ty + ". Moves left " + ships.Min(s => s.MoveLeft) + ".");
        }

        public ActionResult AttackToward(Empire me, string kind, int id, int tx, int ty)
        {
            GalaxyTick();
            var ships = Unit(me, kind, id, out var fleet);
            var refused = CheckReach(me, ships, tx, ty);
            if (refused != null) return refused;
            if (!Hostile(me, tx, ty)) return ActionResult.Fail("Nothing hostile at " + tx + "," + ty + ".");
            var name = fleet?.Name ?? ships[0].Name;
            var text = new StringBuilder();
            var defenders = G.Ships.Where(s => s.X == tx && s.Y == ty && s.EmpireId != me.Id).ToList();
            var world = G.Planets.FirstOrDefault(p => p.X == tx && p.Y == ty && p.OwnerId.HasValue && p.OwnerId != me.Id);
            // The defender is the owner of the first foreign hull in the cell, else the world's
            // owner; with neither, the lookup uses id 0.
            var defender = GetEmpire(defenders.FirstOrDefault()?.EmpireId ?? world?.OwnerId ?? 0);
            // Combat.Fight's verdict decides the fight; a won fight that leaves enemy hulls in the cell
            // holds the field where it is, and neither storms the world nor moves in.
            bool won = true, cleared = true;
            if (defenders.Count > 0)
            {
                var r = Combat.Fight(G, ships, defenders, me.Tech, defender?.Tech ?? 0, name, defender?.Name ?? "the defenders");
                text.Append(r.Text);
                won = r.Ok;
                // Counted again after the fight, since enemy hulls may survive even a won battle.
                cleared = G.Ships.Count(s => s.X == tx && s.Y == ty && s.EmpireId != me.Id) == 0;
                DropEmptyFleets();
            }
            // Keeps only attacking ships still in G.Ships after the fight.
            ships = ships.Where(s => G.Ships.Contains(s)).ToList();
            if (won && cleared && world != null && ships.Count > 0)
            {
                // Fleet power plus two d10 rolls (2 to 20) against the world's guns, with no
                // defending ships counted.
                int a = Combat.FleetPower(ships, me.Tech) + Dice.D(10) + Dice.D(10);
                int d = Combat.PlanetDefense(world, defender?.Tech ?? 0, Enumerable.Empty<Ship>());
                text.AppendLine(name + " " + a + " vs the guns of " + world.Name + " " + d + ".");
                if (a >= d)
                {
                    text.AppendLine(world.Name + " falls to " + me.Name + ".");
                    world.OwnerId = me.Id;
                    // The captured world loses a starbase level and its yard order is dropped
                    // without refund.
                    world.Starbase = Math.Max(0, world.Starbase - 1);
                    world.BuildKind = "";
                    world.BuildDays = 0;
                    if (!me.Probed.Contains(world.Id)) me.Probed.Add(world.Id);
                    PushNews(me.Name + " takes " + world.Name + (defender != null ? " from " + defender.Name : "") + ".");
                    if (defender != null && !defender.IsNpc) LedgerInk.Write(G, "conquest", me.UserId, me.Name, defender.UserId, "p" + world.Id, world.Name);
                }
                else
                {
                    won = false;
                    // With MaxEndurance 120 and a roll of 20, a ship loses 24 endurance but never
                    // drops below 1.
                    foreach (var s in ships) s.Endurance = Math.Max(1, s.Endurance - s.MaxEndurance * Dice.Range(10, 25) / 100);
                    text.AppendLine("The world's guns hold. " + name + " pulls back, scorched.");
                }
            }
            ships = ships.Where(s => G.Ships.Contains(s)).ToList();
            if (ships.Count == 0) fleet = null;
            // A winner that cleared the cell moves in and pays the moves; a loser is grounded for
            // the rest of the day.
            if (won && cleared && ships.Count > 0) Arrive(me, ships, fleet, tx, ty);
            else if (!won) foreach (var s in ships) s.MoveLeft = 0;
            // Only fights in open space, with no defended world, make this news line.
            if (defender != null && world == null && defenders.Count > 0) PushNews(name + " of " + me.Name + " engages " + defender.Name + (won ? " and holds the field." : " and is broken."));
            _store.Save();
            return won ? ActionResult.Win("Victory", text.ToString().Trim()) : new ActionResult { Ok = false, Title = "Repulsed", Text = text.ToString().Trim() };
        }

        /// <summary>A probe: charts the cells the unit's sensors reach and reads the worlds there.</summary>
        public ActionResult Scan(Empire me, string kind, int id)
        {
            GalaxyTick();
            var ships = Unit(me, kind, id, out _);
            if (ships.Count == 0) return ActionResult.Fail("No such hull or fleet of yours.");
            // Sweep radius is the best sensors in the unit, at least 1; a scan spends no moves.
            int x = ships[0].X, y = ships[0].Y, range = Math.Max(1, ships.Max(s => s.Sensors));
            WorldGen.RevealAround(me, x, y, range);
            var seen = G.Planets.Where(p => Dist(p.X, p.Y, x, y) <= range).ToList();
            // Every world in range is marked as read, including ones owned by other houses.
            foreach (var p in seen.Where(p => !me.Probed.Contains(p.Id))) me.Probed.Add(p.Id);
            _store.Save();
            var lines = seen.Select(p => p.Name + " @" + p.X + "," + p.Y + " Q" + p.Quality + (p.OwnerId.HasValue ? " (" + (GetEmpire(p.OwnerId.Value)?.Name ?? "?") + ")" : " (free)"));
            return ActionResult.Win("Probe", "Sensors sweep " + range + " cells around " + x + "," + y + ".\n" + (seen.Count == 0 ? "No worlds." : string.Join("\n", lines)));
        }

        public ActionResult Colonize(Empire me, int shipId)
        {
            GalaxyTick();
            var s = G.Ships.FirstOrDefault(x => x.Id == shipId && x.EmpireId == me.Id);
            if (s == null) return ActionResult.Fail("No such hull of yours.");
            // Class is matched ignoring case; a colony ship inside a fleet may still settle.
            if (!string.Equals(s.ClassName, Catalogs.ColonyShip, StringComparison.OrdinalIgnoreCase)) return ActionResult.Fail("Only a colony ship can settle a world.");
            var p = G.Planets.FirstOrDefault(x => x.X == s.X && x.Y == s.Y);
            if (p == null) return ActionResult.Fail("No world in this cell.");
            if (p.OwnerId.HasValue) return ActionResult.Fail(p.Name + " is already claimed.");
            p.OwnerId = me.Id;
            // The new colony starts with Resources of Quality / 4, so a Q40 world starts at 10.
            p.Resources = p.Quality / 4;
            G.Ships.Remove(s);
            // The spent colony ship is taken out of every fleet list as well as G.Ships.
            foreach (var f in G.Fleets) f.ShipIds.Remove(s.Id);
            if (!me.Probed.Contains(p.Id)) me.Probed.Add(p.Id);
            WorldGen.RevealAround(me, p.X, p.Y, 3);
            PushNews(me.Name + " settles " + p.Name + ".");
            _store.Save();
            return ActionResult.Win("Colony", p.Name + " (Q" + p.Quality + ") flies your flag. The colony ship becomes its first city.");
        }

        /// <summary>
        /// Cost in credits and days in the yard for each non-ship order.
        /// </summary>
        private static readonly Dictionary<string, (int Cost, int Days)> Orders = new()
        {
            ["starbase"] = (300, 2), ["quality"] = (200, 2), ["tech"] = (250, 2), ["trade"] = (150, 1), ["citadel"] = (400, 3),
        };

        /// <summary>Queues work in a world's yard: a ship of a class, or starbase, quality, tech, trade or citadel.</summary>
        public ActionResult PlanetOrder(Empire me, int planetId, string kind, string cls)
        {
            GalaxyTick();
            var p = G.Planets.FirstOrDefault(x => x.Id == planetId && x.OwnerId == me.Id);
            if (p == null) return ActionResult.Fail("Not your world.");
            kind = (kind ?? "").Trim().ToLowerInvariant();
            int cost, days;
            if (kind == "ship")
            {
                if (!Catalogs.Known(cls)) return ActionResult.Fail("Unknown hull class. The yards build " + string.Join(", ", Catalogs.Classes) + ".");
                // The cap counts hulls already flying, not ships still queued in yards.
                if (G.Ships.Count(s => s.EmpireId == me.Id) >= Grid.HullCap) return ActionResult.Fail("The admiralty caps you at " + Grid.HullCap + " hulls.");
                var spec = Catalogs.Spec(cls);
                (cost, days, cls) = (spec.Cost, spec.BuildDays, spec.ClassName);
            }
            else if (Orders.TryGetValue(kind, out var o)) (cost, days, cls) = (o.Cost, o.Days, "");
            else return ActionResult.Fail("Orders are ship, starbase, quality, tech, trade or citadel.");
            // One order per world at a time; kind and class are checked before this, credits
            // after.
            if (!string.IsNullOrEmpty(p.BuildKind)) return ActionResult.Fail(p.Name + " is busy: " + p.BuildKind + " " + p.BuildClass + ", " + p.BuildDays + " days.");
            if (me.Credits < cost) return ActionResult.Fail("That costs " + cost + " credits. You hold " + me.Credits + ".");
            // Credits are paid when the order is queued, not on delivery.
            me.Credits -= cost;
            p.BuildKind = kind;
            p.BuildClass = cls;
            p.BuildDays = days;
            _store.Save();
            return ActionResult.Win("Yard", p.Name + " starts " + kind + (cls.Length > 0 ? " " + cls : "") + ": " + days + " day" + (days == 1 ? "" : "s") + ", " + cost + " credits.");
        }

        // ------------------------------------------------------------------
        //  What a house sees
        // ------------------------------------------------------------------

        public bool Charted(Empire me, int x, int y) => Grid.In(x, y) && (me.Revealed?.Contains(Grid.Pack(x, y)) ?? false);

        /// <summary>
        /// A hull sees cells within its sensors, at least 1, so a Scout (4) sees 4 cells around it.
        /// </summary>
        public bool SeesHulls(Empire me, int x, int y) =>
            G.Ships.Any(s => s.EmpireId == me.Id && Dist(s.X, s.Y, x, y) <= Math.Max(1, s.Sensors));

        public Occupancy Occupant(int x, int y)
        {
            // All three slots are filled even when Kind reports only the highest-priority one.
            var o = new Occupancy
            {
                Planet = G.Planets.FirstOrDefault(p => p.X == x && p.Y == y),
                Fleet = G.Fleets.FirstOrDefault(f => f.X == x && f.Y == y && f.ShipIds.Count > 0),
                Ship = G.Ships.FirstOrDefault(s => s.X == x && s.Y == y && s.FleetId == null),
            };
            o.Kind = o.Planet != null ? "world" : o.Fleet != null ? "fleet" : o.Ship != null ? "hull"
                : Grid.In(x, y) && G.Phenomena.Contains(Grid.Pack(x, y)) ? "phenomenon" : "empty";
            return o;
        }

        /// <summary>Null until a probe (or ownership) has read the world.</summary>
        public PlanetIntel PeekIntel(Empire me, Planet p)
        {
            // A house always knows its own worlds; other worlds, free ones included, stay hidden
            // until probed.
            if (p == null || (p.OwnerId != me.Id && !me.Probed.Contains(p.Id))) return null;
            return new PlanetIntel { Quality = p.Quality, OwnerId = p.OwnerId, OwnerName = p.OwnerId.HasValue ? GetEmpire(p.OwnerId.Value)?.Name ?? "" : "" };
        }
    }
}
