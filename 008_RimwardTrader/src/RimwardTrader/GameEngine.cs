/*
 * Runs one shared galaxy game on top of a store. Every read and write goes through the store's
 * current GameState, and every change is persisted with `_store.Save`. Most player actions call
 * `GalaxyTick` first. It replays any calendar days that passed since the last visit, up to seven,
 * through `ResolveDay`, then checks whether the time-limited chronicle has a winner. Each action
 * then checks its own rules, changes captains, sectors, ports, planets or sieges, and returns an
 * `ActionResult`. `Note` writes to a captain's inbox and reports, and `PushNews` writes to the
 * shared news feed. Both feed the nightly digest and the size trimming done at each dawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RimwardTrader
{
    public sealed class GameEngine
    {
        private readonly GameStore _store;
        /// <summary>
        /// A property, so it reads `_store.State` on each access. If the store swaps in a new
        /// state, for example after `ResetGame`, the engine sees it at once.
        /// </summary>
        public GameState G { get { return _store.State; } }

        public GameEngine(GameStore store) { _store = store; }

        /// <summary>
        /// Dead captains and NPCs are skipped, even when they carry this `UserId`. `Create` uses
        /// this to refuse a second hull only while the user still has a living player captain.
        /// </summary>
        public Captain GetByUser(int userId)
        {
            return G.Captains.FirstOrDefault(c => c.UserId == userId && c.Alive && !c.IsNpc);
        }

        public Captain Get(int id) { return G.Captains.FirstOrDefault(c => c.Id == id); }
        /// <summary>
        /// Sector ids are 1-based and map straight to list positions (id 1 is `Sectors[0]`). This
        /// relies on the list being ordered by id with no gaps. Ids outside 1..Count return null
        /// instead of throwing.
        /// </summary>
        public Sector GetSector(int id)
        {
            if (id < 1 || id > G.Sectors.Count) return null;
            return G.Sectors[id - 1];
        }
        public Planet GetPlanet(int id) { return G.Planets.FirstOrDefault(p => p.Id == id); }
        /// <summary>
        /// Returns the first planet in the sector. `FoundPlanet` reuses an existing planet there
        /// instead of adding a second one.
        /// </summary>
        public Planet PlanetAt(int sectorId) { return G.Planets.FirstOrDefault(p => p.SectorId == sectorId); }

        public IEnumerable<Captain> Players() { return G.Captains.Where(c => !c.IsNpc); }

        /// <summary>
        /// A `WinnerId` of zero is read as "no winner yet". `Crown` is the only place here that
        /// sets it.
        /// </summary>
        public bool ChronicleClosed { get { return G.WinnerId != 0; } }

        public bool ChronicleTimedOut
        {
            // A `ChronicleDays` of zero or less means the chronicle has no time limit, so it never
            // times out.
            get { return G.ChronicleDays > 0 && ElapsedDays() >= G.ChronicleDays; }
        }

        public int ElapsedDays()
        {
            // A start time before 2020, such as a default DateTime, is treated as "not started"
            // and counts zero days.
            if (G.StartedUtc.Year < 2020) return 0;
            // Whole days are truncated, so 1.9 days counts as 1. A start time in the future gives
            // a negative value, which is clamped to 0 below.
            var d = (int)(DateTime.UtcNow - G.StartedUtc).TotalDays;
            return d < 0 ? 0 : d;
        }

        public int DaysLeft
        {
            get
            {
                // Returns -1 for an open-ended chronicle. Otherwise it gives the days remaining,
                // floored at 0 (90 days with 95 elapsed gives 0).
                if (G.ChronicleDays <= 0) return -1;
                return Math.Max(0, G.ChronicleDays - ElapsedDays());
            }
        }

        /// <summary>
        /// Catches the galaxy up, stamps the captain's last-seen time, and saves every time, even
        /// when `c` is null.
        /// </summary>
        public void Touch(Captain c)
        {
            GalaxyTick();
            if (c != null) c.LastSeenUtc = DateTime.UtcNow;
            _store.Save();
        }

        public void GalaxyTick()
        {
            // Ensure runs before any day logic, so the lists that `ResolveDay` touches are never
            // null.
            Ensure();
            // Day boundaries use local time, while `ElapsedDays` counts in UTC.
            var today = DateTime.Now.Date;
            bool dirty = false;
            // On the very first tick the date is only stamped. No day is resolved.
            if (G.LastGalaxyDate.Year < 2020)
            {
                G.LastGalaxyDate = today;
                dirty = true;
            }
            else if (G.LastGalaxyDate.Date != today)
            {
                // Catch-up is capped at seven days. If the last tick was 10 days ago, `ResolveDay`
                // runs 7 times and the date jumps to today, so the other 3 days are never
                // replayed. If the stored date is later than today, the day count is negative and
                // is raised to one resolved day.
                int days = Math.Min(7, (today - G.LastGalaxyDate.Date).Days);
                if (days < 1) days = 1;
                for (int i = 0; i < days; i++) ResolveDay();
                G.LastGalaxyDate = today;
                dirty = true;
            }
            // `WinnerId` is compared before and after so that a crowning with no day change is
            // still saved.
            int before = G.WinnerId;
            CheckVictory();
            if (dirty || G.WinnerId != before) _store.Save();
        }

        /// <summary>
        /// Fills in any null list on the state and on each captain, and repairs out-of-range
        /// settings, so later code can use them without null checks. `ChronicleDays` below zero
        /// becomes 90, but zero (no limit) is kept. `GalaxySize` under 100 becomes 500.
        /// `TurnsPerDay` under 1 becomes 15.
        /// </summary>
        private void Ensure()
        {
            if (G.Hails == null) G.Hails = new List<HailLine>();
            if (G.News == null) G.News = new List<NewsItem>();
            if (G.Sieges == null) G.Sieges = new List<Siege>();
            if (G.ChronicleDays < 0) G.ChronicleDays = 90;
            if (G.GalaxySize < 100) G.GalaxySize = 500;
            if (G.TurnsPerDay < 1) G.TurnsPerDay = 15;
            foreach (var c in G.Captains)
            {
                if (c.Inbox == null) c.Inbox = new List<InboxNote>();
                if (c.Reports == null) c.Reports = new List<InboxNote>();
                if (c.Charted == null) c.Charted = new List<int>();
                if (c.Avoid == null) c.Avoid = new List<int>();
                if (c.TradedToday == null) c.TradedToday = new List<int>();
                if (c.Tagged == null) c.Tagged = new List<int>();
                if (c.Cargo == null) c.Cargo = new Goods();
                if (c.Gear == null) c.Gear = new Hardware();
            }
            if (G.CorsairDue == null) G.CorsairDue = new List<int>();
        }

        /// <summary>
        /// One dawn, in a fixed order. Watches and daily port locks reset first. Next come port
        /// restock and recovery, planet growth, sieges, corsair moves and corsair respawns. Titles
        /// and digests come after all night events so the digest reports them. Trimming and the
        /// victory check run last.
        /// </summary>
        private void ResolveDay()
        {
            foreach (var c in G.Captains.Where(x => x.Alive).ToList())
            {
                // Watches are set back to the full daily amount, not added to, so unused watches
                // do not carry over.
                c.Watches = G.TurnsPerDay;
                c.TradedToday.Clear();
                c.DockTradeSector = 0;
            }
            // Ports in recovery still restock here. Their countdown only blocks trading.
            RestockAll();
            foreach (var s in G.Sectors.Where(x => x.Port != null && x.Port.RecoverDays > 0))
                s.Port.RecoverDays--;
            GrowPlanets();
            ResolveSieges();
            WanderCorsairs();
            TickCorsairDue();
            foreach (var c in G.Captains.Where(x => x.Alive && !x.IsNpc).ToList())
            {
                HonorTitle(c);
                WriteNightDigest(c);
            }
            TrimLists();
            CheckVictory();
        }

        /// <summary>
        /// Each good below its cap rises by the larger of 8 or one twentieth of the cap, never past
        /// the cap. For example, cap 300 and qty 250 gives +15, ending at 265. Cap 100 and qty 95
        /// gives +8, clipped to 100.
        /// </summary>
        private void RestockAll()
        {
            foreach (var s in G.Sectors.Where(x => x.Port != null))
            {
                var p = s.Port;
                foreach (var g in Catalogs.Goods)
                {
                    int cap = p.Cap(g);
                    int q = p.Qty(g);
                    if (q < cap) p.SetQty(g, Math.Min(cap, q + Math.Max(8, cap / 20)));
                }
            }
        }

        /// <summary>
        /// Only owned worlds produce. Each colonist pool adds one twentieth of itself (integer
        /// division) to the vault, then grows by one fiftieth. For example, 100 ore colonists give
        /// +5 ore and the pool becomes 102. A pool under 20 yields nothing, and one under 50 never
        /// grows.
        /// </summary>
        private void GrowPlanets()
        {
            foreach (var p in G.Planets.Where(x => x.OwnerId.HasValue))
            {
                p.Vault.Add("ore", p.ColonistsOre / 20);
                p.Vault.Add("org", p.ColonistsOrg / 20);
                p.Vault.Add("kit", p.ColonistsKit / 20);
                p.ColonistsOre += p.ColonistsOre / 50;
                p.ColonistsOrg += p.ColonistsOrg / 50;
                p.ColonistsKit += p.ColonistsKit / 50;
            }
        }

        private void ResolveSieges()
        {
            // Iterates over a copy, so removing finished sieges inside the loop is allowed.
            foreach (var siege in G.Sieges.ToList())
            {
                siege.NightsLeft--;
                var p = GetPlanet(siege.PlanetId);
                var att = Get(siege.AttackerId);
                // The siege lapses if the planet or attacker is gone, the attacker has died, or
                // the attacker has left the sector where the siege was laid.
                if (p == null || att == null || !att.Alive || att.SectorId != siege.SectorId)
                {
                    G.Sieges.Remove(siege);
                    continue;
                }
                int guns = Combat.PlanetGuns(p);
                // Each night the committed fighters plus a d20 roll must beat the planet's guns. A
                // roll equal to the guns also breaks the siege, and the committed fighters are not
                // returned.
                int roll = siege.Fighters + Dice.D(20);
                if (roll <= guns)
                {
                    Note(att, "Siege broken", p.Name + " guns hold. Fighters scatter.");
                    G.Sieges.Remove(siege);
                    continue;
                }
                // `StartSiege` sets two nights, so the roll must be won on both nights (2 becomes
                // 1, then 0) before the sack happens.
                if (siege.NightsLeft <= 0)
                {
                    var oldOwner = p.OwnerId.HasValue ? Get(p.OwnerId.Value) : null;
                    // Loot is the vault's credits plus 8 per stored unit. For example, 1000
                    // credits and 50 goods give 1400.
                    int loot = p.VaultCredits + p.Vault.Total * 8;
                    att.Credits += loot;
                    att.Sacks++;
                    p.Vault = new Goods();
                    p.VaultCredits = 0;
                    p.OwnerId = att.Id;
                    // The attacker's `PlanetId` now points at the sacked world, replacing any
                    // world it pointed to before.
                    att.PlanetId = p.Id;
                    // This guard stops a captain from being sent a "sacked" note about their own
                    // world.
                    if (oldOwner != null && oldOwner.Id != att.Id)
                    {
                        oldOwner.PlanetId = null;
                        Note(oldOwner, "World sacked", att.Name + " emptied " + p.Name + ".");
                    }
                    PushNews(att.Name + " sacks " + p.Name + ".");
                    if (!att.IsNpc)
                        LedgerInk.Write(G, "sack", att.UserId, att.Name, oldOwner != null ? oldOwner.UserId : 0, "p" + p.Id, p.Name);
                    G.Sieges.Remove(siege);
                }
            }
        }

        private void WanderCorsairs()
        {
            // Each living corsair takes one random warp per night. `ToList` copies the set,
            // because `Fight` can remove captains while the loop runs.
            foreach (var c in G.Captains.Where(x => x.Alive && x.NpcKind == "corsair").ToList())
            {
                var s = GetSector(c.SectorId);
                if (s == null || s.Warps.Count == 0) continue;
                int next = Dice.Pick(s.Warps);
                // A move into Fedspace is refused and the corsair stays put for the night.
                if (GetSector(next) != null && GetSector(next).Fed) continue;
                c.SectorId = next;
                // Only the first living player in the new sector is considered as a target.
                var target = G.Captains.FirstOrDefault(x => x.Alive && !x.IsNpc && x.SectorId == next && x.Id != c.Id);
                var sect = GetSector(next);
                // The ambush needs an exposed target carrying at least 200 in base-price cargo,
                // and then succeeds on a 35% chance.
                if (target != null && sect != null && !SectorCovered(target, sect)
                    && CargoValue(target) >= 200 && Dice.NextDouble() < 0.35)
                    Fight(c, target, true);
            }
        }

        /// <summary>
        /// Each entry is a countdown in nights. `WreckCorsair` queues 2, so the replacement corsair
        /// is seeded on the second dawn after a wreck. The loop runs backwards so `RemoveAt` does
        /// not skip the next entry.
        /// </summary>
        private void TickCorsairDue()
        {
            if (G.CorsairDue == null) return;
            for (int i = G.CorsairDue.Count - 1; i >= 0; i--)
            {
                G.CorsairDue[i]--;
                if (G.CorsairDue[i] <= 0)
                {
                    G.CorsairDue.RemoveAt(i);
                    WorldGen.SeedCorsair(G);
                    PushNews("A Rim Corsair lights a new hull on the rim.");
                }
            }
        }

        /// <summary>
        /// A captain is safe from corsair ambush in three cases: in a Fed sector, when at least 5
        /// of their own fighters are stacked there, or when they own the sector's planet at citadel
        /// level 3 or higher.
        /// </summary>
        public bool SectorCovered(Captain c, Sector s)
        {
            if (c == null || s == null) return false;
            if (s.Fed) return true;
            if (s.FighterOwnerId == c.Id && s.Fighters >= 5) return true;
            var p = PlanetAt(s.Id);
            if (p != null && p.OwnerId == c.Id && p.Citadel >= 3) return true;
            return false;
        }

        /// <summary>
        /// Tests the same three cases in the same order as `SectorCovered`, so the text names the
        /// first one that applies. The 5 and 3 in the messages must change together with the
        /// thresholds there.
        /// </summary>
        public string CoverLine(Captain c, Sector s)
        {
            if (SectorCovered(c, s))
            {
                if (s != null && s.Fed) return "Covered — Fedspace.";
                if (s != null && s.FighterOwnerId == c.Id && s.Fighters >= 5)
                    return "Covered — " + s.Fighters + " of your fighters stacked here.";
                return "Covered — citadel guns hold this sector.";
            }
            return "Exposed — dock Fed, stack " + 5 + " of your fighters here, or sleep on citadel " + 3 + ".";
        }

        /// <summary>
        /// Builds the text a player sees after dawn. It reads `Watches` after the reset and
        /// includes the owned world's vault.
        /// </summary>
        private void WriteNightDigest(Captain c)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Watches reset to " + c.Watches + ".");
            var s = GetSector(c.SectorId);
            sb.AppendLine(CoverLine(c, s));
            if (s != null && !SectorCovered(c, s))
                sb.AppendLine("Corsairs only hit the sector they walk — dock Fed or stack " + 5 + " of yours here.");
            var plan = c.PlanetId.HasValue ? GetPlanet(c.PlanetId.Value) : null;
            if (plan != null)
                sb.AppendLine(plan.Name + " vault " + plan.Vault.Ore + " ore / " + plan.Vault.Org + " org / " + plan.Vault.Kit + " kit, " + Catalogs.Vx(plan.VaultCredits) + ".");
            // Includes at most five reports from the last 26 hours, in list order. `Note` inserts
            // at the front, so these are the newest. Only the first line of each body is shown.
            var cutoff = DateTime.UtcNow.AddHours(-26);
            foreach (var rep in (c.Reports ?? new List<InboxNote>()).Where(x => x.When >= cutoff).Take(5))
                sb.AppendLine(rep.Title + ": " + (rep.Body ?? "").Replace("\r", "").Split('\n')[0]);
            c.NightDigest = sb.ToString().Trim();
        }

        /// <summary>
        /// Lists are capped at 40 inbox notes, 24 reports, 80 news items and 80 hails. New entries
        /// go to index 0, so `Take` keeps the newest. Trimming happens only at dawn, so lists can
        /// run over their caps during a day.
        /// </summary>
        private void TrimLists()
        {
            foreach (var c in G.Captains)
            {
                if (c.Inbox != null && c.Inbox.Count > 40) c.Inbox = c.Inbox.Take(40).ToList();
                if (c.Reports != null && c.Reports.Count > 24) c.Reports = c.Reports.Take(24).ToList();
            }
            if (G.News != null && G.News.Count > 80) G.News = G.News.Take(80).ToList();
            if (G.Hails != null && G.Hails.Count > 80) G.Hails = G.Hails.Take(80).ToList();
        }

        /// <summary>
        /// Net worth is the sum of: credits; a quarter of the hull's catalog cost; cargo at base
        /// prices; the tracked world's vault credits plus 6 per vault unit plus 500 per citadel
        /// level; 20 per kill; 80 per sack; and 2 per charted sector. For example, 5000 credits, a
        /// hull costing 8000, 3 kills and 10 charted sectors give 5000 + 2000 + 60 + 20 = 7080.
        /// </summary>
        public int Score(Captain c)
        {
            if (c == null) return 0;
            int hull = Catalogs.Spec(c.HullClass).Cost / 4;
            int cargo = CargoValue(c);
            var plan = c.PlanetId.HasValue ? GetPlanet(c.PlanetId.Value) : null;
            // Only the world referenced by `PlanetId` counts toward the score.
            int planets = plan == null ? 0 : plan.VaultCredits + plan.Vault.Total * 6 + (plan.Citadel * 500);
            return c.Credits + hull + cargo + planets + (c.Kills * 20) + (c.Sacks * 80) + ((c.Charted == null ? 0 : c.Charted.Count) * 2);
        }

        /// <summary>
        /// `TitleMark` keeps the highest title index ever reached, so a falling score never demotes
        /// a player or repeats an announcement. Saves on each promotion.
        /// </summary>
        public void HonorTitle(Captain c)
        {
            if (c == null || c.IsNpc) return;
            int idx = Catalogs.TitleIndex(Score(c));
            if (idx <= c.TitleMark) return;
            c.TitleMark = idx;
            string name = Catalogs.TitleNames[idx];
            Note(c, "Title", "The Holonet names you " + name + ".");
            PushNews(c.Name + " is named " + name + ".");
            _store.Save();
        }

        /// <summary>
        /// Valued at catalog base prices, not at any port's current price.
        /// </summary>
        private int CargoValue(Captain c)
        {
            if (c == null || c.Cargo == null) return 0;
            return c.Cargo.Ore * Catalogs.BasePrice("ore") + c.Cargo.Org * Catalogs.BasePrice("org") + c.Cargo.Kit * Catalogs.BasePrice("kit");
        }

        /// <summary>
        /// Runs only while there is no winner, the chronicle has a limit, and that limit has
        /// passed. With no living players it stays open and is retried on every tick.
        /// </summary>
        private void CheckVictory()
        {
            if (G.WinnerId != 0) return;
            if (G.ChronicleDays <= 0) return;
            if (ElapsedDays() < G.ChronicleDays) return;
            var alive = Players().Where(x => x.Alive).ToList();
            if (alive.Count == 0) return;
            // The highest score wins. Ties go to the name that sorts first, ignoring case.
            var best = alive.OrderByDescending(Score).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).First();
            Crown(best, best.Name + " holds the chronicle by net worth after " + G.ChronicleDays + " days.");
        }

        private void Crown(Captain c, string text)
        {
            G.WinnerId = c.Id;
            G.WinText = text;
            PushNews(text);
        }

        /// <summary>
        /// Returns null when the name is acceptable, or a ready-made failure that callers return
        /// unchanged. Callers trim the name first.
        /// </summary>
        private static ActionResult GateName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length < 3 || name.Length > 25)
                return ActionResult.Fail("A name is 3 to 25 characters.");
            return null;
        }

        /// <summary>
        /// Living captains and all planets share one namespace, and two names are reserved. Names
        /// of removed captains become free again.
        /// </summary>
        private bool NameTaken(string name)
        {
            return G.Captains.Any(c => c.Alive && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                || G.Planets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                || string.Equals(name, "Stardock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Terra", StringComparison.OrdinalIgnoreCase);
        }

        public ActionResult Create(int userId, string userName, string shipName)
        {
            // The tick runs first, so a chronicle that has just run out closes before a new
            // captain can join.
            GalaxyTick();
            if (ChronicleClosed)
                return ActionResult.Fail("This chronicle is closed. Wait for a new rim.");
            if (GetByUser(userId) != null)
                return ActionResult.Fail("You already fly a hull on this rim.");
            shipName = (shipName ?? "").Trim();
            var gate = GateName(shipName);
            if (gate != null) return gate;
            if (NameTaken(shipName)) return ActionResult.Fail("That name is already spoken on the rim.");
            // New captains start in a Junker at Stardock with 2000 credits, a full day of watches,
            // half the Junker's fighters and full shields. The sectors within two hops are
            // revealed.
            var spec = Catalogs.Spec("Junker");
            var c = new Captain
            {
                Id = G.NextCaptainId++,
                UserId = userId,
                UserName = userName ?? "",
                Name = shipName,
                SectorId = G.StardockId,
                HullClass = spec.ClassName,
                Credits = 2000,
                Watches = G.TurnsPerDay,
                Fighters = spec.Fighters / 2,
                Shields = spec.Shields,
                LastResetDate = DateTime.Now.Date,
                LastSeenUtc = DateTime.UtcNow,
                HintLane = true
            };
            WorldGen.RevealAround(c, G, c.SectorId, 2);
            G.Captains.Add(c);
            PushNews(c.Name + " undocks from Stardock.");
            _store.Save();
            return ActionResult.Win("Undocked", c.Name + " is a Junker at Stardock with " + Catalogs.Vx(c.Credits) + " and " + c.Watches + " watches. Walk the Lane while it is marked.", "");
        }

        /// <summary>
        /// Does not tick or check watches. `Unmake` removes the captain outright, so `GetByUser`
        /// returns null afterwards and `Create` can be called again.
        /// </summary>
        public ActionResult Restart(Captain c)
        {
            if (c == null) return ActionResult.Fail("No hull to strike.");
            if (ChronicleClosed) return ActionResult.Fail("This chronicle is closed. Wait for a new rim.");
            Unmake(c);
            PushNews(c.Name + " strikes the registry and starts over.");
            _store.Save();
            return ActionResult.Win("Struck", c.Name + " is off the plot. Name a new hull. A new captain starts with a full day's watches.", "");
        }

        /// <summary>
        /// Releases everything the captain controls. Owned worlds stay in the galaxy but are
        /// unowned and wiped of citadel, vault and colonists. Fighter stacks and minefields are
        /// cleared, and sieges the captain leads are dropped. Finally the captain record is
        /// removed.
        /// </summary>
        private void Unmake(Captain c)
        {
            foreach (var p in G.Planets.Where(x => x.OwnerId == c.Id))
            {
                p.OwnerId = null;
                p.Citadel = 0;
                p.Vault = new Goods();
                p.VaultCredits = 0;
                p.ColonistsOre = p.ColonistsOrg = p.ColonistsKit = 0;
            }
            foreach (var s in G.Sectors.Where(x => x.FighterOwnerId == c.Id))
            {
                s.Fighters = 0;
                s.FighterOwnerId = 0;
            }
            foreach (var s in G.Sectors.Where(x => x.MineOwnerId == c.Id))
            {
                s.Mines = 0;
                s.MineOwnerId = 0;
            }
            G.Sieges.RemoveAll(z => z.AttackerId == c.Id);
            G.Captains.RemoveAll(x => x.Id == c.Id);
        }

        public ActionResult Warp(Captain c, int destId)
        {
            GalaxyTick();
            if (c == null || !c.Alive) return ActionResult.Fail("No hull.");
            var here = GetSector(c.SectorId);
            var dest = GetSector(destId);
            if (here == null || dest == null) return ActionResult.Fail("No such sector.");
            // A non-adjacent destination is walked as a shortest-path course. Bfs includes the
            // start sector, hence `RemoveAt(0)`, and fewer than two entries means there is no
            // route.
            if (!here.Warps.Contains(destId))
            {
                var path = WorldGen.Bfs(G, c.SectorId, destId);
                if (path.Count < 2) return ActionResult.Fail("No warp lane to " + destId + ".");
                path.RemoveAt(0);
                int moves = 0;
                var msg = new System.Text.StringBuilder();
                // The course stops when watches run out, when the next hop is on the avoid list,
                // or when a hop fails. A hop that fails still counts as a move, so its text is
                // returned inside a successful "Course" result.
                foreach (int hop in path)
                {
                    if (c.Watches < 1) { msg.AppendLine("No watches left."); break; }
                    if (c.Avoid.Contains(hop))
                    {
                        msg.AppendLine("Avoid list stops you short of " + hop + ".");
                        break;
                    }
                    var one = WarpOne(c, hop);
                    moves++;
                    msg.AppendLine(one.Text);
                    if (!one.Ok) break;
                }
                _store.Save();
                if (moves == 0) return ActionResult.Fail(msg.ToString());
                return ActionResult.Win("Course", msg.ToString().Trim(), "");
            }
            // A single adjacent hop onto an avoided sector is refused outright, whereas a
            // multi-hop course stops just short of one.
            if (c.Avoid.Contains(destId)) return ActionResult.Fail("That hop is on your avoid list.");
            var w = WarpOne(c, destId);
            _store.Save();
            return w;
        }

        /// <summary>
        /// One hop. It first closes any trading visit at the sector being left, then spends a
        /// watch, moves, charts the sector, and reveals around it at one less than the scan range.
        /// Foreign mines and fighters outside Fedspace are resolved next.
        /// </summary>
        private ActionResult WarpOne(Captain c, int destId)
        {
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            var dest = GetSector(destId);
            if (dest == null) return ActionResult.Fail("No such sector.");
            ClosePortVisit(c, c.SectorId);
            c.Watches--;
            c.SectorId = destId;
            if (!c.Charted.Contains(destId)) c.Charted.Add(destId);
            WorldGen.RevealAround(c, G, destId, Catalogs.ScanRange(c) - 1);
            int tax = 0;
            if (dest.Mines > 0 && dest.MineOwnerId != c.Id && !dest.Fed)
            {
                // The mine tax is half the mine count with a minimum of 5, but never more than the
                // captain holds. For example, 30 mines charge 15 and 4 mines charge 5. The tax
                // goes to the mine owner if that captain still exists.
                tax = Math.Min(c.Credits, Math.Max(5, dest.Mines / 2));
                c.Credits -= tax;
                var o = Get(dest.MineOwnerId);
                if (o != null) o.Credits += tax;
            }
            string hits = "";
            if (dest.Fighters > 0 && dest.FighterOwnerId != c.Id && !dest.Fed)
            {
                var o = Get(dest.FighterOwnerId);
                // The fighter toll is a fifth of the stack with a minimum of 10. For example, a
                // stack of 40 costs 10 and a stack of 100 costs 20.
                int toll = Math.Max(10, dest.Fighters / 5);
                if (c.Credits >= toll)
                {
                    c.Credits -= toll;
                    if (o != null) o.Credits += toll;
                    hits = " You pay " + Catalogs.Vx(toll) + " to pass stacked fighters.";
                }
                else
                {
                    // A captain who cannot pay loses a quarter of the stack plus a d6 in fighters,
                    // capped at what they carry. The stack loses half of that loss.
                    int lose = Math.Min(c.Fighters, (dest.Fighters / 4) + Dice.D(6));
                    c.Fighters -= lose;
                    dest.Fighters = Math.Max(0, dest.Fighters - lose / 2);
                    hits = " Fighters rake you. −" + lose + " fighters.";
                    // Same destruction rule as `HullBroken`: no fighters and shields under 10
                    // sends the captain to the escape pod.
                    if (c.Fighters <= 0 && c.Shields < 10)
                        return Pod(c, "Sector fighters gut the hull.");
                }
            }
            // Names only the first other living captain present, NPCs included.
            var rival = G.Captains.FirstOrDefault(x => x.Alive && x.Id != c.Id && x.SectorId == destId);
            string rivalText = rival == null ? "" : " " + rival.Name + " is here.";
            string portText = dest.Port == null ? "" : " Port " + dest.Port.Name + " [" + dest.Port.Code + "].";
            string lane = dest.Lane ? " Lane marker." : "";
            string taxLine = tax > 0 ? " Mine tax " + Catalogs.Vx(tax) + "." : "";
            return ActionResult.Win("Warp", "Sector " + destId + "." + portText + lane + taxLine + hits + rivalText, "");
        }

        /// <summary>
        /// `DockTradeSector` marks the port traded at during the current stay. Leaving that sector
        /// adds it to `TradedToday`, which `Trade` checks to block a return visit until dawn clears
        /// the list. Leaving a sector without having traded there locks nothing.
        /// </summary>
        private void ClosePortVisit(Captain c, int fromId)
        {
            if (c == null || c.DockTradeSector != fromId) return;
            if (c.TradedToday == null) c.TradedToday = new List<int>();
            if (!c.TradedToday.Contains(fromId)) c.TradedToday.Add(fromId);
            c.DockTradeSector = 0;
        }

        public ActionResult Trade(Captain c, string good, bool buy, int qty)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null || s.Port == null) return ActionResult.Fail("No port here.");
            if (s.Port.RecoverDays > 0)
                return ActionResult.Fail("This port is dark for " + s.Port.RecoverDays + " more dawns.");
            good = (good ?? "").ToLowerInvariant();
            if (Array.IndexOf(Catalogs.Goods, good) < 0) return ActionResult.Fail("Ore, organics, or kit.");
            // Several trades in one stay are allowed. The lock applies only after the captain has
            // left the port and come back.
            if (c.TradedToday.Contains(s.Id))
                return ActionResult.Fail("You already left this port today. Come back at dawn.");
            string mode = s.Port.Mode(good);
            // Quantities below 1 are treated as 1.
            qty = Math.Max(1, qty);
            if (buy)
            {
                if (mode != "S") return ActionResult.Fail("This port does not sell " + Catalogs.GoodLabel(good) + ".");
                int room = Catalogs.HoldCap(c) - UsedHolds(c);
                // A purchase is cut to the smaller of free holds and port stock, and fails if that
                // leaves nothing.
                qty = Math.Min(qty, Math.Min(room, s.Port.Qty(good)));
                if (qty < 1) return ActionResult.Fail("No room, or the crib is empty.");
                int price = Catalogs.Price(s.Port, good, true) * qty;
                if (c.Credits < price) return ActionResult.Fail("Need " + Catalogs.Vx(price) + ".");
                c.Credits -= price;
                c.Cargo.Add(good, qty);
                s.Port.SetQty(good, s.Port.Qty(good) - qty);
            }
            else
            {
                if (mode != "B") return ActionResult.Fail("This port does not buy " + Catalogs.GoodLabel(good) + ".");
                qty = Math.Min(qty, c.Cargo.Get(good));
                if (qty < 1) return ActionResult.Fail("You hold none.");
                // A sale is cut to the cargo held and to the port's free space, but with a minimum
                // of one unit.
                int free = s.Port.Cap(good) - s.Port.Qty(good);
                qty = Math.Min(qty, Math.Max(1, free));
                int take = Catalogs.Price(s.Port, good, false) * qty;
                c.Credits += take;
                c.Cargo.Add(good, -qty);
                s.Port.SetQty(good, s.Port.Qty(good) + qty);
            }
            // Marks this port as visited, so the next `WarpOne` out of this sector locks it until
            // dawn.
            c.DockTradeSector = s.Id;
            c.Trades++;
            s.Port.LastTrader = c.Name;
            s.Port.LastTradeUtc = DateTime.UtcNow;
            RecalcHolds(c);
            // Combined port stock below 30 after the trade "busts" the port. It goes dark for
            // three dawns, and the bust is credited to this trader.
            if (s.Port.Qty("ore") + s.Port.Qty("org") + s.Port.Qty("kit") < 30)
            {
                s.Port.RecoverDays = 3;
                c.Busts++;
                if (!c.IsNpc) LedgerInk.Write(G, "bust", c.UserId, c.Name, 0, "s" + s.Id, s.Port.Name);
                PushNews(c.Name + " busts " + s.Port.Name + ".");
            }
            _store.Save();
            return ActionResult.Win("Trade", (buy ? "Bought " : "Sold ") + qty + " " + Catalogs.GoodLabel(good) + ". Purse " + Catalogs.Vx(c.Credits) + ".", "");
        }

        /// <summary>
        /// Cargo and colonists share the same holds. `RecalcHolds` caches the total in `HoldsUsed`
        /// and is called after every change to either.
        /// </summary>
        private int UsedHolds(Captain c) { return (c.Cargo == null ? 0 : c.Cargo.Total) + c.Colonists; }
        private void RecalcHolds(Captain c) { c.HoldsUsed = UsedHolds(c); }

        public ActionResult DropFighters(Captain c, int n)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null) return ActionResult.Fail("Lost.");
            if (s.Fed) return ActionResult.Fail("Fedspace will not hold private fighters.");
            if (c.Fighters < 1) return ActionResult.Fail("No fighters aboard.");
            // The count is clamped to between 1 and the fighters aboard. Only one owner may hold a
            // sector's stack, and adding to your own stack is allowed.
            n = Dice.Clamp(n, 1, c.Fighters);
            if (s.Fighters > 0 && s.FighterOwnerId != c.Id) return ActionResult.Fail("Foreign fighters already stack here.");
            c.Fighters -= n;
            s.Fighters += n;
            s.FighterOwnerId = c.Id;
            _store.Save();
            return ActionResult.Win("Stacked", n + " fighters left in " + s.Id + ". Stack " + s.Fighters + ".", "");
        }

        public ActionResult PickFighters(Captain c)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null || s.FighterOwnerId != c.Id) return ActionResult.Fail("Those are not your fighters.");
            int room = Catalogs.FighterCap(c) - c.Fighters;
            // Pickup is limited by bay room. Emptying the stack also releases the sector's
            // ownership.
            int pick = Math.Min(room, s.Fighters);
            if (pick < 1) return ActionResult.Fail("Bays full.");
            c.Fighters += pick;
            s.Fighters -= pick;
            if (s.Fighters <= 0)
            {
                s.Fighters = 0;
                s.FighterOwnerId = 0;
            }
            _store.Save();
            return ActionResult.Win("Picked", "Took " + pick + " fighters aboard.", "");
        }

        public ActionResult DropMines(Captain c, int n)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null || s.Fed) return ActionResult.Fail("Not here.");
            if (c.Gear.Mines < 1) return ActionResult.Fail("No mines aboard.");
            // The count is clamped to between 1 and the mines aboard. As with fighters, only one
            // captain's mines may sit in a sector.
            n = Dice.Clamp(n, 1, c.Gear.Mines);
            if (s.Mines > 0 && s.MineOwnerId != c.Id) return ActionResult.Fail("Foreign mines already sit here.");
            c.Gear.Mines -= n;
            s.Mines += n;
            s.MineOwnerId = c.Id;
            _store.Save();
            return ActionResult.Win("Mines", n + " tax mines in " + s.Id + ".", "");
        }

        public ActionResult Attack(Captain c, int targetId)
        {
            GalaxyTick();
            // The watch is spent before the fight, whatever the outcome. Fedspace forbids attacks.
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            var d = Get(targetId);
            if (d == null || !d.Alive || d.Id == c.Id) return ActionResult.Fail("No such hull.");
            if (d.SectorId != c.SectorId) return ActionResult.Fail("Not in this sector.");
            var s = GetSector(c.SectorId);
            if (s != null && s.Fed) return ActionResult.Fail("Fedspace. The cops would end you.");
            c.Watches--;
            var result = Fight(c, d, false);
            _store.Save();
            return result;
        }

        /// <summary>
        /// The one rule for destruction: no fighters and shields below 10.
        /// </summary>
        private static bool HullBroken(Captain c)
        {
            return c != null && c.Fighters <= 0 && c.Shields < 10;
        }

        /// <summary>
        /// `Duel`'s `Ok` decides the winner, atk if true and def otherwise. If the loser can still
        /// fly, it is only a skirmish and the result keeps the duel's success flag. A destroyed
        /// loser gives a kill to the winner (and -8 alignment for player winners), loses cargo and
        /// credits to the winner, and produces news. A corsair loser is wrecked; a player loser is
        /// podded.
        /// </summary>
        private ActionResult Fight(Captain atk, Captain def, bool night)
        {
            var r = Combat.Duel(atk, def);
            var win = r.Ok ? atk : def;
            var lose = r.Ok ? def : atk;
            if (!HullBroken(lose))
            {
                string text = (r.Text ?? "").Trim() + " Both hulls still fly.";
                // When the attacker loses a skirmish, a failure titled "Skirmish" is returned
                // rather than the duel's own result.
                if (!r.Ok) return new ActionResult { Ok = false, Title = "Skirmish", Text = text };
                return ActionResult.Win("Skirmish", text, "");
            }
            win.Kills++;
            if (!win.IsNpc) win.Alignment = Dice.Clamp(win.Alignment - 8, -100, 100);
            StealCargo(win, lose);
            if (!win.IsNpc)
                LedgerInk.Write(G, "kill", win.UserId, win.Name, lose.UserId, "u" + lose.UserId, lose.Name);
            PushNews(win.Name + " kills " + lose.Name + (night ? " in the dark." : "."));
            if (lose.IsNpc)
            {
                WreckCorsair(lose);
                Note(win, "Wrecked", r.Text);
            }
            else
            {
                Pod(lose, win.Name + " burned the hull.");
                Note(lose, "Destroyed", r.Text);
            }
            if (r.Ok) return r;
            return ActionResult.Fail(r.Text);
        }

        /// <summary>
        /// Removes the corsair with its fighter stacks and sieges, and queues a replacement in two
        /// nights via `CorsairDue`.
        /// </summary>
        private void WreckCorsair(Captain c)
        {
            if (c == null) return;
            foreach (var s in G.Sectors.Where(x => x.FighterOwnerId == c.Id))
            {
                s.Fighters = 0;
                s.FighterOwnerId = 0;
            }
            G.Sieges.RemoveAll(z => z.AttackerId == c.Id);
            G.Captains.RemoveAll(x => x.Id == c.Id);
            if (G.CorsairDue == null) G.CorsairDue = new List<int>();
            G.CorsairDue.Add(2);
        }

        /// <summary>
        /// The loser gives up half of each good, rounded down, regardless of the winner's space.
        /// The winner receives only what fits in free holds, and the rest is lost. For example,
        /// with 25 ore and 5 free holds the loser drops 12 and the winner gains 5. A fifth of the
        /// loser's credits also move across.
        /// </summary>
        private void StealCargo(Captain win, Captain lose)
        {
            foreach (var g in Catalogs.Goods)
            {
                int take = lose.Cargo.Get(g) / 2;
                lose.Cargo.Add(g, -take);
                int room = Catalogs.HoldCap(win) - UsedHolds(win);
                int put = Math.Min(take, Math.Max(0, room));
                win.Cargo.Add(g, put);
            }
            int money = lose.Credits / 5;
            lose.Credits -= money;
            win.Credits += money;
            RecalcHolds(win);
            RecalcHolds(lose);
        }

        /// <summary>
        /// Resets the ship to a Junker at Stardock with a quarter of its fighters, half its
        /// shields, and fresh gear holding only an escape pod and a level 1 scanner. Credits,
        /// kills, world and charts are kept. It always returns a failure, so callers can return it
        /// directly.
        /// </summary>
        private ActionResult Pod(Captain c, string why)
        {
            c.Deaths++;
            c.HullClass = "Junker";
            var j = Catalogs.Spec("Junker");
            c.Cargo = new Goods();
            c.Colonists = 0;
            c.Fighters = j.Fighters / 4;
            c.Shields = j.Shields / 2;
            c.Gear = new Hardware { EscapePod = true, Scanner = 1 };
            c.SectorId = G.StardockId;
            c.HoldsUsed = 0;
            c.DockTradeSector = 0;
            WorldGen.RevealAround(c, G, c.SectorId, 1);
            Note(c, "Escape pod", why + " You wake at Stardock in a Junker.");
            return ActionResult.Fail(why + " Escape pod docks you at Stardock in a Junker.");
        }

        public ActionResult LoadColonists(Captain c)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            // Colonists board only at Terra, up to 50 per watch, limited by free holds.
            if (s == null || !s.Terra) return ActionResult.Fail("Colonists board at Terra.");
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            int room = Catalogs.HoldCap(c) - UsedHolds(c);
            if (room < 1) return ActionResult.Fail("No holds left.");
            int add = Math.Min(room, 50);
            c.Watches--;
            c.Colonists += add;
            RecalcHolds(c);
            _store.Save();
            return ActionResult.Win("Colonists", "Loaded " + add + " colonists. Hold " + UsedHolds(c) + "/" + Catalogs.HoldCap(c) + ".", "");
        }

        /// <summary>
        /// Claims the unowned world in this sector if one exists, keeping its name and adding to
        /// its colonist pools. Otherwise it creates a new world. At least 25 colonists must be
        /// aboard.
        /// </summary>
        public ActionResult FoundPlanet(Captain c, string name)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null || s.Fed) return ActionResult.Fail("Not in Fedspace.");
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            var existing = PlanetAt(c.SectorId);
            if (existing != null && existing.OwnerId.HasValue) return ActionResult.Fail("This world is claimed.");
            if (c.Colonists < 25) return ActionResult.Fail("Need " + 25 + " colonists aboard.");
            name = (name ?? "").Trim();
            Planet p = existing;
            if (p == null)
            {
                // An empty name is checked as "World" for length, but the name stored is the one
                // given.
                var gate = GateName(string.IsNullOrEmpty(name) ? "World" : name);
                if (gate != null) return gate;
                if (NameTaken(name)) return ActionResult.Fail("That world name is taken.");
                p = new Planet
                {
                    Id = G.NextPlanetId++,
                    SectorId = s.Id,
                    Name = name
                };
                G.Planets.Add(p);
                s.PlanetId = p.Id;
            }
            c.Watches--;
            p.OwnerId = c.Id;
            // The colonists split into thirds, with the remainder going to kit. For example, 50
            // colonists become 16 ore, 16 org and 18 kit.
            p.ColonistsOre += c.Colonists / 3;
            p.ColonistsOrg += c.Colonists / 3;
            p.ColonistsKit += c.Colonists - 2 * (c.Colonists / 3);
            c.Colonists = 0;
            c.PlanetId = p.Id;
            RecalcHolds(c);
            PushNews(c.Name + " founds " + p.Name + " in " + s.Id + ".");
            _store.Save();
            return ActionResult.Win("Founded", p.Name + " is your camp. Build a vault when you can pay.", "");
        }

        public ActionResult BuildCitadel(Captain c)
        {
            GalaxyTick();
            var p = PlanetAt(c.SectorId);
            if (p == null || p.OwnerId != c.Id) return ActionResult.Fail("Not your world.");
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            // Citadel levels run from 1 to 5, and each step costs its catalog price plus a watch.
            if (p.Citadel >= 5) return ActionResult.Fail("Q-cannon is the top.");
            int lvl = p.Citadel + 1;
            int cost = Catalogs.CitadelCost(lvl);
            if (c.Credits < cost) return ActionResult.Fail("Need " + Catalogs.Vx(cost) + ".");
            c.Credits -= cost;
            c.Watches--;
            p.Citadel = lvl;
            // Level 3 also adds 40 guns, which count in siege defense. By `SectorCovered`, it also
            // shelters the owner from corsairs.
            if (lvl == 3) p.Guns += 40;
            if (lvl == 5 && !c.IsNpc)
                LedgerInk.Write(G, "citadel", c.UserId, c.Name, 0, "p" + p.Id, p.Name);
            _store.Save();
            return ActionResult.Win("Citadel", p.Name + " now has a " + Catalogs.CitadelName(lvl) + ".", "");
        }

        /// <summary>
        /// Needs citadel level 1. All cargo goes into the vault, while colonists stay aboard. At
        /// level 2 or higher a quarter of the purse is banked too (integer division, so 10 credits
        /// bank 2).
        /// </summary>
        public ActionResult Land(Captain c)
        {
            GalaxyTick();
            var p = PlanetAt(c.SectorId);
            if (p == null || p.OwnerId != c.Id) return ActionResult.Fail("No vault of yours here.");
            if (p.Citadel < 1) return ActionResult.Fail("Need a vault (citadel 1).");
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            c.Watches--;
            p.Vault.Ore += c.Cargo.Ore;
            p.Vault.Org += c.Cargo.Org;
            p.Vault.Kit += c.Cargo.Kit;
            c.Cargo = new Goods();
            if (p.Citadel >= 2)
            {
                int put = c.Credits / 4;
                p.VaultCredits += put;
                c.Credits -= put;
            }
            RecalcHolds(c);
            _store.Save();
            return ActionResult.Win("Landed", p.Citadel >= 2 ? "Cargo and a quarter of your purse sit in the vault." : "Cargo sits in the vault.", "");
        }

        public ActionResult LiftVault(Captain c, string good, int qty)
        {
            GalaxyTick();
            var p = PlanetAt(c.SectorId);
            if (p == null || p.OwnerId != c.Id) return ActionResult.Fail("Not your vault.");
            if (p.Citadel < 1) return ActionResult.Fail("Need a vault (citadel 1).");
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            good = (good ?? "").ToLowerInvariant();
            // Quantities below 1 are treated as 1. The lift is cut to free holds and the vault's
            // stock of that good.
            qty = Math.Max(1, qty);
            int room = Catalogs.HoldCap(c) - UsedHolds(c);
            qty = Math.Min(qty, Math.Min(room, p.Vault.Get(good)));
            if (qty < 1) return ActionResult.Fail("Nothing to lift, or no holds.");
            c.Watches--;
            p.Vault.Add(good, -qty);
            c.Cargo.Add(good, qty);
            RecalcHolds(c);
            _store.Save();
            return ActionResult.Win("Lifted", qty + " " + Catalogs.GoodLabel(good) + " from the vault.", "");
        }

        public ActionResult StartSiege(Captain c)
        {
            GalaxyTick();
            var p = PlanetAt(c.SectorId);
            if (p == null || !p.OwnerId.HasValue || p.OwnerId == c.Id)
                return ActionResult.Fail("No foreign citadel here.");
            if (c.Watches < 1) return ActionResult.Fail("No watches left.");
            // Only one siege may run against a world at a time.
            if (G.Sieges.Any(z => z.PlanetId == p.Id)) return ActionResult.Fail("Already under siege.");
            c.Watches--;
            // Half the fighters aboard are sent, at least 5, but never more than are aboard.
            int send = Math.Min(c.Fighters, Math.Max(5, c.Fighters / 2));
            c.Fighters -= send;
            G.Sieges.Add(new Siege
            {
                AttackerId = c.Id,
                PlanetId = p.Id,
                SectorId = c.SectorId,
                NightsLeft = 2,
                Fighters = send
            });
            // The committed fighters now belong to the siege record until it is resolved at dawn.
            PushNews(c.Name + " lays siege to " + p.Name + ".");
            _store.Save();
            return ActionResult.Win("Siege", "Guns fire at midnight. Stay in this sector two nights.", "");
        }

        public ActionResult BuyHull(Captain c, string cls)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null || !s.Stardock) return ActionResult.Fail("Shipyard is Stardock only.");
            var spec = Catalogs.Spec(cls);
            // A class with a cost of zero or less is refused unless it is the Junker.
            if (spec.Cost <= 0 && spec.ClassName != "Junker") return ActionResult.Fail("Unknown class.");
            if (c.Credits < spec.Cost) return ActionResult.Fail("Need " + Catalogs.Vx(spec.Cost) + ".");
            // Cargo and colonists must fit the new hull's holds plus any extra holds fitted. The
            // old hull is not traded in.
            if (UsedHolds(c) > spec.Holds + c.Gear.ExtraHolds) return ActionResult.Fail("Dump cargo first. This hull is smaller.");
            c.Credits -= spec.Cost;
            c.HullClass = spec.ClassName;
            // Fighters are trimmed to the new bay cap, and shields are refilled to the new cap.
            c.Fighters = Math.Min(c.Fighters, Catalogs.FighterCap(c));
            c.Shields = Catalogs.ShieldCap(c);
            _store.Save();
            return ActionResult.Win("Yard", "You fly a " + spec.ClassName + ".", "");
        }

        public ActionResult BuyGear(Captain c, string kind)
        {
            GalaxyTick();
            var s = GetSector(c.SectorId);
            if (s == null || !s.Stardock) return ActionResult.Fail("Hardware is Stardock only.");
            kind = (kind ?? "").ToLowerInvariant();
            int cost;
            // `apply` is a deferred change that runs only after the price is paid. Mines and
            // limpets stop at 20 each, and scan2 never lowers an existing scan3.
            Action apply;
            switch (kind)
            {
                case "scan2":
                    cost = 2000;
                    apply = () => c.Gear.Scanner = Math.Max(c.Gear.Scanner, 2);
                    break;
                case "scan3":
                    cost = 8000;
                    apply = () => c.Gear.Scanner = 3;
                    break;
                case "mine":
                    if (c.Gear.Mines >= 20) return ActionResult.Fail("Racks full.");
                    cost = 400; apply = () => { c.Gear.Mines = Math.Min(20, c.Gear.Mines + 1); };
                    break;
                case "limpet":
                    if (c.Gear.Limpets >= 20) return ActionResult.Fail("Racks full.");
                    cost = 250; apply = () => { c.Gear.Limpets = Math.Min(20, c.Gear.Limpets + 1); };
                    break;
                case "holds":
                    cost = 3000; apply = () => { c.Gear.ExtraHolds += 25; };
                    break;
                case "bays":
                    cost = 4000; apply = () => { c.Gear.ExtraFighters += 50; };
                    break;
                case "shields":
                    cost = 5000; apply = () => { c.Gear.ExtraShields += 100; c.Shields = Catalogs.ShieldCap(c); };
                    break;
                case "pscan":
                    cost = 2500; apply = () => c.Gear.PlanetScan = true;
                    break;
                case "fighters":
                    cost = 20;
                    apply = () =>
                    {
                        int n = Math.Min(10, Catalogs.FighterCap(c) - c.Fighters);
                        c.Fighters += Math.Max(0, n);
                        cost = 20 * Math.Max(1, n);
                    };
                    break;
                default:
                    return ActionResult.Fail("Unknown hardware.");
            }
            // Fighters take their own path. Up to 10 are bought at 20 each, limited by bay room,
            // and the `apply` set above is not used.
            if (kind == "fighters")
            {
                int n = Math.Min(10, Catalogs.FighterCap(c) - c.Fighters);
                if (n < 1) return ActionResult.Fail("Bays full.");
                cost = 20 * n;
                if (c.Credits < cost) return ActionResult.Fail("Need " + Catalogs.Vx(cost) + ".");
                c.Credits -= cost;
                c.Fighters += n;
                _store.Save();
                return ActionResult.Win("Fighters", "Bought " + n + " fighters.", "");
            }
            if (c.Credits < cost) return ActionResult.Fail("Need " + Catalogs.Vx(cost) + ".");
            c.Credits -= cost;
            apply();
            _store.Save();
            return ActionResult.Win("Hardware", kind + " fitted. Purse " + Catalogs.Vx(c.Credits) + ".", "");
        }

        /// <summary>
        /// Does not tick. Text is trimmed and cut to 200 characters. A `toId` of 0 is a broadcast.
        /// An unknown id still records the line with that `ToId`, but no inbox note is sent.
        /// </summary>
        public ActionResult Hail(Captain c, int toId, string text)
        {
            text = (text ?? "").Trim();
            if (text.Length < 1) return ActionResult.Fail("Type a hail.");
            if (text.Length > 200) text = text.Substring(0, 200);
            var to = toId == 0 ? null : Get(toId);
            G.Hails.Insert(0, new HailLine { FromId = c.Id, From = c.Name, ToId = toId, Text = text });
            if (to != null) Note(to, "Hail from " + c.Name, text);
            _store.Save();
            return ActionResult.Win("Hailed", to == null ? "Broadcast." : "Sent to " + to.Name + ".", "");
        }

        public ActionResult ToggleAvoid(Captain c, int sectorId)
        {
            // Toggling a listed sector removes it. Adding is refused once the list holds 12
            // sectors.
            if (GetSector(sectorId) == null) return ActionResult.Fail("No such sector.");
            if (c.Avoid.Contains(sectorId))
            {
                c.Avoid.Remove(sectorId);
                _store.Save();
                return ActionResult.Win("Avoid", sectorId + " is clear again.", "");
            }
            if (c.Avoid.Count >= 12) return ActionResult.Fail("Avoid list is twelve hops. Drop one.");
            c.Avoid.Add(sectorId);
            _store.Save();
            return ActionResult.Win("Avoid", "Will not auto-course through " + sectorId + ".", "");
        }

        public ActionResult ToggleLaneHint(Captain c)
        {
            c.HintLane = !c.HintLane;
            _store.Save();
            return ActionResult.Win("Lane", c.HintLane ? "Lane hints on." : "Lane hints off.", "");
        }

        /// <summary>
        /// Separate note objects go to `Inbox` and `Reports`, so trimming or editing one list
        /// leaves the other untouched. `Reports` feed the night digest.
        /// </summary>
        private void Note(Captain c, string title, string body)
        {
            if (c == null) return;
            var n = new InboxNote { Title = title, Body = body };
            c.Inbox.Insert(0, n);
            c.Reports.Insert(0, new InboxNote { Title = title, Body = body });
        }

        private void PushNews(string text)
        {
            // Newest first, which matches `TrimLists` keeping the head of the list.
            G.News.Insert(0, new NewsItem { Text = text });
        }

        /// <summary>
        /// Clamped to 8..24. It takes effect at the next dawn, when `ResolveDay` resets watches.
        /// </summary>
        public void AdminTurns(int n) { G.TurnsPerDay = Dice.Clamp(n, 8, 24); _store.Save(); }
        public void AdminClock(int days)
        {
            // Only 0 (no limit), 30, 60, 90 or 180 are accepted. Any other value becomes 90.
            G.ChronicleDays = days == 0 || days == 30 || days == 60 || days == 90 || days == 180 ? days : 90;
            _store.Save();
        }
        public void AdminReset(int turns, int galaxySize, int chronicleDays, int corsairDensity)
        {
            // The store rebuilds the state, and `G` reads the new one from then on.
            _store.ResetGame(turns, galaxySize, chronicleDays, corsairDensity);
        }
        /// <summary>
        /// Same removal as `Restart`, but with no news item and no check on a closed chronicle.
        /// </summary>
        public void AdminDelete(int id)
        {
            var c = Get(id);
            if (c == null) return;
            Unmake(c);
            _store.Save();
        }

        /// <summary>
        /// Applies pipe-separated key=value pairs in order. Pairs without "=", unknown keys and
        /// unparseable numbers are skipped. Credits are floored at 0, watches clamped to 0..24 and
        /// alignment to -100..100.
        /// </summary>
        public ActionResult AdminApply(int id, string box)
        {
            var c = Get(id);
            if (c == null) return ActionResult.Fail("No such captain.");
            box = (box ?? "").Trim();
            if (box.Length == 0) return ActionResult.Fail("Use vects=5000|watches=15|name=Iron Wake|hull=Hauler|align=-20");
            foreach (var part in box.Split('|'))
            {
                var kv = part.Trim();
                if (kv.Length == 0) continue;
                int i = kv.IndexOf('=');
                if (i < 0) continue;
                string key = kv.Substring(0, i).Trim().ToLowerInvariant();
                string val = kv.Substring(i + 1).Trim();
                if (key == "vects" || key == "vx" || key == "credits" || key == "cr")
                {
                    int n;
                    if (int.TryParse(val, out n)) c.Credits = Math.Max(0, n);
                }
                else if (key == "watches")
                {
                    int n;
                    if (int.TryParse(val, out n)) c.Watches = Dice.Clamp(n, 0, 24);
                }
                else if (key == "align")
                {
                    int n;
                    if (int.TryParse(val, out n)) c.Alignment = Dice.Clamp(n, -100, 100);
                }
                else if (key == "hull")
                {
                    // Hull goes through `Catalogs.Spec`, so the stored class is whatever name the
                    // catalog returns. Fighters and shields are not adjusted to it.
                    c.HullClass = Catalogs.Spec(val).ClassName;
                }
                else if (key == "name")
                {
                    // A rejected name returns at once, without saving. Pairs before it stay
                    // changed in memory.
                    var gate = GateName(val);
                    if (gate != null) return gate;
                    if (NameTaken(val) && !string.Equals(c.Name, val, StringComparison.OrdinalIgnoreCase))
                        return ActionResult.Fail("Name taken.");
                    c.Name = val;
                }
            }
            _store.Save();
            return ActionResult.Win("Edited", c.Name + " · " + c.HullClass + " · " + Catalogs.Vx(c.Credits), "");
        }
    }
}
