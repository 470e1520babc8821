/*
 * Builds a new game world and supplies graph helpers used after creation. NewGame settles the
 * settings into a GameState, then runs BuildGraph, PlacePortsAndPlanets, MarkLane and SeedCorsairs
 * in that order. MarkLane needs the warps and ports made by the two steps before it. Sectors live
 * in g.Sectors at index Id - 1, so every lookup subtracts one. Bfs and RevealAround walk the warp
 * graph breadth-first, and LedgerInk keeps a bounded list of proofs on the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RimwardTrader
{
    public static class WorldGen
    {
        public static GameState NewGame(int turnsPerDay = 15, int galaxySize = 500,
            int chronicleDays = 90, int corsairDensity = 1)
        {
            // Every later step reads g.GalaxySize, so the normalized value, not the caller's,
            // sizes the whole world.
            galaxySize = Catalogs.NormalizeGalaxy(galaxySize);
            // A non-positive turnsPerDay becomes 15 and a negative chronicleDays becomes 90, while
            // zero days is kept and means no clock. Density is clamped to 0..3, and StardockId and
            // TerraId match the flags BuildGraph sets on sectors 1 and 2.
            var g = new GameState
            {
                TurnsPerDay = turnsPerDay > 0 ? turnsPerDay : 15,
                ChronicleDays = chronicleDays < 0 ? 90 : chronicleDays,
                GalaxySize = galaxySize,
                GalaxySeed = Dice.Range(1, int.MaxValue / 4),
                CorsairDensity = Dice.Clamp(corsairDensity, 0, 3),
                StartedUtc = DateTime.UtcNow,
                LastGalaxyDate = DateTime.Now.Date,
                StardockId = 1, TerraId = 2,
            };
            BuildGraph(g);
            PlacePortsAndPlanets(g);
            MarkLane(g);
            SeedCorsairs(g);
            string clock = g.ChronicleDays > 0
                ? g.ChronicleDays + " days on the clock."
                : "No clock — trade until the admiralty plots again.";
            g.News.Add(new NewsItem { Text = "A new " + g.GalaxySize + "-sector rim is plotted. Stardock in sector 1. Terra in sector 2. " + clock });
            return g;
        }

        // connected fed core: each fed sector links to an earlier member; fed-to-fed warps are two-way
        static void BuildGraph(GameState g)
        {
            int n = g.GalaxySize;
            for (int i = 1; i <= n; i++) g.Sectors.Add(new Sector { Id = i });
            int fedCount = Catalogs.FedCount(n);
            for (int i = 1; i <= fedCount; i++) g.Sectors[i - 1].Fed = true;
            g.Sectors[0].Stardock = true;
            g.Sectors[1].Terra = true;
            // Each sector from 2 up asks for a two-way link to a lower-numbered sector. Fed
            // sectors pick uniformly among earlier ones. Other sectors pick from the previous 18
            // with probability 0.55: for i = 100 that range is 82..99. Otherwise they pick from
            // any earlier sector.
            for (int i = 2; i <= n; i++)
            {
                int other;
                if (i <= fedCount) other = Dice.Range(1, i - 1);
                else if (Dice.NextDouble() < 0.55) other = Dice.Range(Math.Max(1, i - 18), i - 1);
                else other = Dice.Range(1, i - 1);
                Link(g, i, other, true);
            }
            // Extra warps add cross links. Fed sectors make 1 to 3 attempts and others 0 to 3.
            // Sixty percent land within 24 of i, clamped to 1..n, and the rest land anywhere.
            // About 12 percent of these links are one-way.
            for (int i = 1; i <= n; i++)
            {
                int extra = i <= fedCount ? Dice.Range(1, 3) : Dice.Range(0, 3);
                for (int k = 0; k < extra; k++)
                {
                    int other;
                    if (Dice.NextDouble() < 0.6) other = Dice.Clamp(i + Dice.Range(-24, 24), 1, n);
                    else other = Dice.Range(1, n);
                    if (other == i) continue;
                    Link(g, i, other, Dice.NextDouble() > 0.12);
                }
            }
            // This keeps each sector at no more than six distinct warps, the same cap that Link
            // enforces.
            foreach (var s in g.Sectors)
                if (s.Warps.Count > 6) s.Warps = s.Warps.Distinct().Take(6).ToList();
            // This asks again for the Stardock–Terra link after all other links are placed,
            // subject to Link's cap.
            Link(g, 1, 2, true);
        }

        static void Link(GameState g, int a, int b, bool twoWay)
        {
            // Self-links are ignored. Each side gets the other only if it lacks it and holds fewer
            // than six warps. With twoWay false, only a gains b.
            if (a == b) return;
            var sa = g.Sectors[a - 1]; var sb = g.Sectors[b - 1];
            if (sa.Warps.Count < 6 && !sa.Warps.Contains(b)) sa.Warps.Add(b);
            if (twoWay && sb.Warps.Count < 6 && !sb.Warps.Contains(a)) sb.Warps.Add(a);
        }

        static void PlacePortsAndPlanets(GameState g)
        {
            // Port and planet names share one case-insensitive set, seeded with the two fixed
            // names so generated names never repeat them. The counter n advances once per port or
            // planet.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Stardock", "Terra" };
            int n = 0;
            foreach (var s in g.Sectors)
            {
                if (s.Stardock || s.Terra) continue;
                // Seventy percent of ordinary sectors get a port. Only non-fed sectors without one
                // can get a planet, with chance 0.22, which is about 6.6 percent of them overall.
                if (Dice.NextDouble() < 0.70)
                    s.Port = MakePort(used, n++);
                else if (!s.Fed && Dice.NextDouble() < 0.22)
                {
                    var p = new Planet { Id = g.NextPlanetId++, SectorId = s.Id, Name = Catalogs.UniqueWorld(used, n++) };
                    g.Planets.Add(p);
                    s.PlanetId = p.Id;
                }
            }
        }

        static Port MakePort(HashSet<string> used, int n)
        {
            // Each good independently buys with probability 0.42, sells with probability 0.42, or
            // is not traded with probability 0.16.
            string mode() { double r = Dice.NextDouble(); return r < 0.42 ? "B" : r < 0.84 ? "S" : "-"; }
            string o = mode(), or = mode(), k = mode();
            // If all three goods came out "-", ore is forced to buy or sell so the port trades at
            // least one good.
            if (o == "-" && or == "-" && k == "-") o = Dice.NextDouble() < 0.5 ? "B" : "S";
            var p = new Port
            {
                Name = Catalogs.UniquePort(used, n),
                OreMode = o, OrgMode = or, KitMode = k,
                OreCap = Dice.Range(600, 1400), OrgCap = Dice.Range(600, 1400), KitCap = Dice.Range(400, 1200),
            };
            // Starting stock is 35–80 percent of capacity, rounded down by integer division. For
            // example, cap 1000 at 57 gives 570.
            p.OreQty = p.OreCap * Dice.Range(35, 80) / 100;
            p.OrgQty = p.OrgCap * Dice.Range(35, 80) / 100;
            p.KitQty = p.KitCap * Dice.Range(35, 80) / 100;
            return p;
        }

        // pick an adjacent unfederated port pair whose opposite quotes make a real run from Terra
        static void MarkLane(GameState g)
        {
            // The first pass scans in Id order and stops at the first non-fed port with a warp to
            // a non-fed port that complements it.
            Sector best = null, other = null;
            foreach (var s in g.Sectors)
            {
                if (s.Port == null || s.Fed) continue;
                foreach (int wp in s.Warps)
                {
                    var t = g.Sectors[wp - 1];
                    if (t.Port != null && !t.Fed && Complement(s.Port, t.Port)) { best = s; other = t; break; }
                }
                if (best != null) break;
            }
            // The fallbacks take the first non-fed port, then any non-fed port among its warps,
            // even one that does not complement it.
            if (best == null) best = g.Sectors.FirstOrDefault(s => s.Port != null && !s.Fed);
            if (best != null && other == null)
                other = g.Sectors.FirstOrDefault(s => s.Port != null && s.Id != best.Id && !s.Fed && best.Warps.Contains(s.Id));
            // With no qualifying pair, no sector is flagged and LanePairA/B stay unset.
            if (best == null || other == null) return;
            g.LanePairA = best.Id; g.LanePairB = other.Id;
            // This flags the route from Terra to the first port, ends included. If Bfs finds no
            // route it returns empty, and only the second port gets flagged.
            foreach (int id in Bfs(g, g.TerraId, best.Id)) g.Sectors[id - 1].Lane = true;
            g.Sectors[other.Id - 1].Lane = true;
        }

        static bool Complement(Port a, Port b)
        {
            int count = 0;
            // This counts goods where one port buys and the other sells. At least two of the goods
            // must oppose for a match.
            foreach (string key in Catalogs.Goods)
            {
                string x = a.Mode(key), y = b.Mode(key);
                if ((x == "B" && y == "S") || (x == "S" && y == "B")) count++;
            }
            return count >= 2;
        }

        public static List<int> Bfs(GameState g, int from, int to)
        {
            var queue = new Queue<int>();
            var prev = new Dictionary<int, int>();
            // prev serves as the visited set, and -1 marks the start as the end of the back-chain.
            queue.Enqueue(from); prev[from] = -1;
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                // The search stops once the target is dequeued. It follows outgoing warps only, so
                // one-way links are respected.
                if (id == to) break;
                foreach (int w in g.Sectors[id - 1].Warps)
                    if (!prev.ContainsKey(w)) { prev[w] = id; queue.Enqueue(w); }
            }
            var path = new List<int>();
            // An unreachable target gives an empty list. Otherwise the path runs from start to
            // target inclusive, and from == to yields one element.
            if (!prev.ContainsKey(to)) return path;
            for (int cur = to; cur != -1; cur = prev[cur]) path.Add(cur);
            path.Reverse();
            return path;
        }

        static void SeedCorsairs(GameState g)
        {
            int count = Catalogs.CorsairCount(g.GalaxySize, g.CorsairDensity);
            for (int i = 0; i < count; i++) SeedCorsair(g);
        }

        public static void SeedCorsair(GameState g)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names already held by captains are reserved so the new corsair's name is unique
            // among them.
            foreach (var c in g.Captains) if (!string.IsNullOrEmpty(c.Name)) used.Add(c.Name);
            string[] hulls = { "Junker", "Courier", "Gunship", "Clipper", "Hauler" };
            int fedCount = Catalogs.FedCount(g.GalaxySize);
            // Corsairs start outside the fed range. With a galaxy no larger than the fed count,
            // start is capped at the last sector.
            int start = Math.Min(g.GalaxySize, fedCount + 1);
            string hull = Dice.Pick(hulls);
            var spec = Catalogs.Spec(hull);
            // Id takes the counter before increment, and the name uses the incremented value plus
            // 11. Fighters are the hull's count scaled to 40–90 percent with a floor of 4: spec 30
            // at 50 gives 15.
            var corsair = new Captain
            {
                Id = g.NextCaptainId++, UserId = 0, Name = Catalogs.UniqueShip(used, g.NextCaptainId + 11),
                NpcKind = "corsair", SectorId = Dice.Range(start, g.GalaxySize), HullClass = hull,
                Credits = Dice.Range(200, 900), Watches = g.TurnsPerDay,
                Alignment = Dice.Range(-80, -20),
                Fighters = Math.Max(4, spec.Fighters * Dice.Range(40, 90) / 100),
                Shields = spec.Shields, LastResetDate = DateTime.Now.Date,
            };
            corsair.Charted.Add(corsair.SectorId);
            g.Captains.Add(corsair);
        }

        // warp-limited charting reveal from a sector
        public static void RevealAround(Captain c, GameState g, int sectorId, int range)
        {
            if (c.Charted == null) c.Charted = new List<int>();
            // seen stops sectors already charted from being added twice, while dist marks queued
            // sectors and their hop count.
            var seen = new HashSet<int>(c.Charted);
            var queue = new Queue<int>();
            queue.Enqueue(sectorId);
            var dist = new Dictionary<int, int> { [sectorId] = 0 };
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                if (seen.Add(id)) c.Charted.Add(id);
                int d = dist[id];
                // Sectors at the range limit are charted but not expanded, so range 0 charts only
                // the starting sector.
                if (d >= range) continue;
                foreach (int w in g.Sectors[id - 1].Warps)
                    if (!dist.ContainsKey(w)) { dist[w] = d + 1; queue.Enqueue(w); }
            }
        }
    }

    /// <summary>Ledger of recorded proofs, newest first, capped at 80 entries.</summary>
    public static class LedgerInk
    {
        public static void Write(GameState g, string kind, int actorUserId, string actorName, int targetUserId, string targetKey, string targetName)
        {
            // A null state is ignored, and null name or key arguments are stored as empty strings.
            if (g == null) return;
            if (g.LedgerProofs == null) g.LedgerProofs = new List<LedgerProof>();
            // New proofs go in at the front, and trimming from the tail removes the oldest
            // entries.
            g.LedgerProofs.Insert(0, new LedgerProof
            {
                Kind = kind,
                ActorUserId = actorUserId,
                ActorName = actorName ?? "",
                TargetUserId = targetUserId,
                TargetKey = targetKey ?? "",
                TargetName = targetName ?? "",
            });
            while (g.LedgerProofs.Count > 80) g.LedgerProofs.RemoveAt(g.LedgerProofs.Count - 1);
        }
    }
}
