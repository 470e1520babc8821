/*
 * Defines the rim trading game's data: a GameState holding sectors, planets, captains, news,
 * hails, sieges and other shared lists, plus the record types captains, sectors, ports, planets
 * and cargo are built from. Ports and cargo hold each good in three fixed fields and reach them
 * through the string keys "ore", "org" and "kit"; any other key reads as nothing and is ignored on
 * write. Catalogs holds the static rules the rest of the game reads: hull specs and ship caps,
 * port pricing from fill level, title and citadel ladders, galaxy sizing and corsair counts, money
 * formatting, and a generator for unique two-word names. Dice wraps Random.Shared for rolls and
 * picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RimwardTrader
{
    /// <summary>The whole rim: sectors, ports, planets and every captain, player or corsair.</summary>
    public sealed class GameState
    {
        /// <summary>
        /// Defaults for a new game: 15 turns a day, a 500-sector galaxy, a 90-day chronicle and
        /// corsair density 1.
        /// </summary>
        public int TurnsPerDay { get; set; } = 15;
        public int GalaxySize { get; set; } = 500;
        public int GalaxySeed { get; set; }
        public int ChronicleDays { get; set; } = 90;
        public int CorsairDensity { get; set; } = 1;
        public DateTime StartedUtc { get; set; }
        public DateTime LastGalaxyDate { get; set; }
        /// <summary>
        /// Stardock and Terra default to sector ids 1 and 2.
        /// </summary>
        public int StardockId { get; set; } = 1;
        public int TerraId { get; set; } = 2;
        public int LanePairA { get; set; }
        public int LanePairB { get; set; }
        /// <summary>
        /// Both id counters start at 1.
        /// </summary>
        public int NextCaptainId { get; set; } = 1;
        public int NextPlanetId { get; set; } = 1;
        public int WinnerId { get; set; }
        public string WinText { get; set; } = "";
        public List<Sector> Sectors { get; set; } = new();
        public List<Planet> Planets { get; set; } = new();
        public List<Captain> Captains { get; set; } = new();
        public List<NewsItem> News { get; set; } = new();
        public List<HailLine> Hails { get; set; } = new();
        public List<Siege> Sieges { get; set; } = new();
        public List<int> CorsairDue { get; set; } = new();
        public List<LedgerProof> LedgerProofs { get; set; } = new();
    }

    public sealed class Captain
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>Empty for a player; "corsair" for the rim's raiders.</summary>
        public string NpcKind { get; set; } = "";
        /// <summary>
        /// Any non-empty NpcKind counts as an NPC, not only "corsair".
        /// </summary>
        public bool IsNpc => !string.IsNullOrEmpty(NpcKind);
        public bool Alive { get; set; } = true;
        public int SectorId { get; set; }
        public string HullClass { get; set; } = "Junker";
        public int Credits { get; set; }
        public int Watches { get; set; }
        public int Fighters { get; set; }
        public int Shields { get; set; }
        public int Alignment { get; set; }
        public Goods Cargo { get; set; } = new();
        public int Colonists { get; set; }
        public int HoldsUsed { get; set; }
        public Hardware Gear { get; set; } = new();
        /// <summary>
        /// Null when no planet id is set.
        /// </summary>
        public int? PlanetId { get; set; }
        public List<int> Charted { get; set; } = new();
        public List<int> Avoid { get; set; } = new();
        public List<int> TradedToday { get; set; } = new();
        public List<int> Tagged { get; set; } = new();
        public int DockTradeSector { get; set; }
        public bool HintLane { get; set; }
        public int TitleMark { get; set; }
        public int Trades { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int Sacks { get; set; }
        public int Busts { get; set; }
        public List<InboxNote> Inbox { get; set; } = new();
        public List<InboxNote> Reports { get; set; } = new();
        public string NightDigest { get; set; } = "";
        public DateTime LastResetDate { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    public sealed class Sector
    {
        public int Id { get; set; }
        public List<int> Warps { get; set; } = new();
        public bool Fed { get; set; }
        public bool Stardock { get; set; }
        public bool Terra { get; set; }
        public bool Lane { get; set; }
        /// <summary>
        /// No initializer, so a sector has no port (null) unless one is assigned.
        /// </summary>
        public Port Port { get; set; }
        public int? PlanetId { get; set; }
        public int Fighters { get; set; }
        public int FighterOwnerId { get; set; }
        public int Mines { get; set; }
        public int MineOwnerId { get; set; }
    }

    /// <summary>A trading port. Each good's mode is "B" (buys), "S" (sells) or "-" (neither).</summary>
    public sealed class Port
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Each good starts as "-", so a new port neither buys nor sells anything until its modes
        /// are set.
        /// </summary>
        public string OreMode { get; set; } = "-";
        public string OrgMode { get; set; } = "-";
        public string KitMode { get; set; } = "-";
        public int OreCap { get; set; }
        public int OrgCap { get; set; }
        public int KitCap { get; set; }
        public int OreQty { get; set; }
        public int OrgQty { get; set; }
        public int KitQty { get; set; }
        public int RecoverDays { get; set; }
        public string LastTrader { get; set; } = "";
        public DateTime LastTradeUtc { get; set; }

        /// <summary>The three modes in ore, organics, kit order, e.g. "-BS".</summary>
        public string Code => OreMode + OrgMode + KitMode;

        /// <summary>
        /// Keys are matched exactly and in lowercase: "Ore" or an unknown good gives "-", and Cap
        /// and Qty below give 0 for the same inputs.
        /// </summary>
        public string Mode(string good) => good switch { "ore" => OreMode, "org" => OrgMode, "kit" => KitMode, _ => "-" };
        public int Cap(string good) => good switch { "ore" => OreCap, "org" => OrgCap, "kit" => KitCap, _ => 0 };
        public int Qty(string good) => good switch { "ore" => OreQty, "org" => OrgQty, "kit" => KitQty, _ => 0 };

        /// <summary>
        /// A negative quantity is stored as 0; nothing limits it to the cap, and an unknown good is
        /// ignored without error.
        /// </summary>
        public void SetQty(string good, int qty)
        {
            qty = Math.Max(0, qty);
            switch (good)
            {
                case "ore": OreQty = qty; break;
                case "org": OrgQty = qty; break;
                case "kit": KitQty = qty; break;
            }
        }
    }

    public sealed class Planet
    {
        public int Id { get; set; }
        public int SectorId { get; set; }
        public string Name { get; set; } = "";
        public int? OwnerId { get; set; }
        public int ColonistsOre { get; set; }
        public int ColonistsOrg { get; set; }
        public int ColonistsKit { get; set; }
        /// <summary>
        /// Computed on each read from the three colonist fields, so it is never stored on its own.
        /// </summary>
        public int Colonists => ColonistsOre + ColonistsOrg + ColonistsKit;
        public int Citadel { get; set; }
        public int Guns { get; set; }
        public Goods Vault { get; set; } = new();
        public int VaultCredits { get; set; }
    }

    public sealed class Goods
    {
        public int Ore { get; set; }
        public int Org { get; set; }
        public int Kit { get; set; }
        /// <summary>
        /// Computed on each read; Add keeps every part at 0 or more, so the total cannot go
        /// negative through Add.
        /// </summary>
        public int Total => Ore + Org + Kit;

        public int Get(string good) => good switch { "ore" => Ore, "org" => Org, "kit" => Kit, _ => 0 };

        /// <summary>
        /// A negative n removes goods with a floor of 0: with Ore at 5, Add("ore", -8) leaves Ore
        /// at 0. An unknown good changes nothing.
        /// </summary>
        public void Add(string good, int n)
        {
            switch (good)
            {
                case "ore": Ore = Math.Max(0, Ore + n); break;
                case "org": Org = Math.Max(0, Org + n); break;
                case "kit": Kit = Math.Max(0, Kit + n); break;
            }
        }
    }

    public sealed class Hardware
    {
        /// <summary>
        /// A captain starts with scanner level 1 and every other piece of hardware off or at 0.
        /// </summary>
        public int Scanner { get; set; } = 1;
        public bool EscapePod { get; set; }
        public bool PlanetScan { get; set; }
        public int Mines { get; set; }
        public int Limpets { get; set; }
        public int ExtraHolds { get; set; }
        public int ExtraFighters { get; set; }
        public int ExtraShields { get; set; }
    }

    public sealed class HullSpec
    {
        public string ClassName { get; set; } = "";
        public int Cost { get; set; }
        public int Holds { get; set; }
        public int Fighters { get; set; }
        public int Shields { get; set; }
    }

    public sealed class InboxNote
    {
        /// <summary>
        /// Stamped with the UTC time the note object is created.
        /// </summary>
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
    }

    public sealed class NewsItem
    {
        /// <summary>
        /// Stamped with the UTC time the item is created.
        /// </summary>
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string Text { get; set; } = "";
    }

    /// <summary>A line on the hailing channel, to one captain or (ToId 0) to all.</summary>
    public sealed class HailLine
    {
        /// <summary>
        /// Stamped with the UTC time the line is created.
        /// </summary>
        public DateTime When { get; set; } = DateTime.UtcNow;
        public int FromId { get; set; }
        public string From { get; set; } = "";
        public int ToId { get; set; }
        public string Text { get; set; } = "";
    }

    public sealed class Siege
    {
        public int AttackerId { get; set; }
        public int PlanetId { get; set; }
        public int SectorId { get; set; }
        public int Fighters { get; set; }
        public int NightsLeft { get; set; }
    }

    /// <summary>
    /// Same shape as the other game's result type, except that Flavor defaults to "" instead of
    /// null.
    /// </summary>
    public sealed class ActionResult
    {
        public bool Ok { get; set; }
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Flavor { get; set; } = "";

        public static ActionResult Win(string title, string text, string flavor = "") => new() { Ok = true, Title = title, Text = text, Flavor = flavor };
        public static ActionResult Fail(string text) => new() { Ok = false, Title = "No", Text = text };
    }

    public static class Dice
    {
        /// <summary>
        /// Rolls 1 to sides inclusive; sides below 1 gives 0. Range below returns lo whenever hi is
        /// not above it.
        /// </summary>
        public static int D(int sides) => sides < 1 ? 0 : Random.Shared.Next(1, sides + 1);

        /// <summary>lo to hi, both included.</summary>
        public static int Range(int lo, int hi) => hi <= lo ? lo : Random.Shared.Next(lo, hi + 1);

        public static double NextDouble() => Random.Shared.NextDouble();

        /// <summary>Unlike Math.Clamp this does not throw when lo is above hi: hi wins.</summary>
        public static int Clamp(int v, int lo, int hi) => Math.Min(Math.Max(v, lo), hi);

        /// <summary>
        /// Random.Next(0) returns 0, so an empty list throws ArgumentOutOfRangeException and an
        /// empty array throws IndexOutOfRangeException.
        /// </summary>
        public static T Pick<T>(IList<T> items) => items[Random.Shared.Next(items.Count)];
    }

    public static class Catalogs
    {
        /// <summary>
        /// The only keys that the Port, Goods and price switches recognise.
        /// </summary>
        public static readonly string[] Goods = { "ore", "org", "kit" };

        /// <summary>In rank order: a hull's rank is its place here.</summary>
        public static readonly HullSpec[] Hulls =
        {
            new() { ClassName = "Junker", Cost = 0, Holds = 30, Fighters = 20, Shields = 40 },
            new() { ClassName = "Courier", Cost = 6000, Holds = 45, Fighters = 40, Shields = 80 },
            new() { ClassName = "Gunship", Cost = 15000, Holds = 40, Fighters = 150, Shields = 200 },
            new() { ClassName = "Clipper", Cost = 25000, Holds = 80, Fighters = 100, Shields = 150 },
            new() { ClassName = "Hauler", Cost = 35000, Holds = 150, Fighters = 60, Shields = 120 },
        };

        /// <summary>Never null: an unknown class comes back costing 0 under its own name, with the Junker's numbers.</summary>
        public static HullSpec Spec(string cls) =>
            Hulls.FirstOrDefault(h => string.Equals(h.ClassName, cls?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? new HullSpec { ClassName = cls?.Trim() ?? "", Cost = 0, Holds = Hulls[0].Holds, Fighters = Hulls[0].Fighters, Shields = Hulls[0].Shields };

        /// <summary>
        /// FindIndex gives -1 for an unknown or null class, and Math.Max lifts that to 0, so such a
        /// hull ranks as the Junker. Unlike Spec, the name is not trimmed here, so " Gunship" ranks
        /// 0.
        /// </summary>
        public static int Rank(string cls) => Math.Max(0, Array.FindIndex(Hulls, h => string.Equals(h.ClassName, cls, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Hull value plus bought extras; a null Gear adds 0. For example a Courier with ExtraHolds
        /// 10 has 45 + 10 = 55 holds.
        /// </summary>
        public static int HoldCap(Captain c) => Spec(c.HullClass).Holds + (c.Gear?.ExtraHolds ?? 0);
        public static int FighterCap(Captain c) => Spec(c.HullClass).Fighters + (c.Gear?.ExtraFighters ?? 0);
        public static int ShieldCap(Captain c) => Spec(c.HullClass).Shields + (c.Gear?.ExtraShields ?? 0);

        /// <summary>How many warps out a captain's charts reach when they arrive somewhere.</summary>
        public static int ScanRange(Captain c) => 1 + Math.Max(1, c.Gear?.Scanner ?? 1);

        /// <summary>
        /// Unknown goods price at 0, which Price then raises to 1.
        /// </summary>
        public static int BasePrice(string good) => good switch { "ore" => 20, "org" => 35, "kit" => 60, _ => 0 };

        /// <summary>
        /// Only "org" reads differently from its key; an unknown good echoes back, and null gives
        /// "".
        /// </summary>
        public static string GoodLabel(string good) => good switch { "ore" => "ore", "org" => "organics", "kit" => "kit", _ => good ?? "" };

        /// <summary>
        /// A unit's price at a port: a selling port asks less the fuller it is, a buying port pays
        /// more the emptier it is, and a buying port always pays above base.
        /// </summary>
        public static int Price(Port port, string good, bool buy)
        {
            // A cap of 0 is treated as 1 to avoid dividing by zero.
            var cap = Math.Max(1, port.Cap(good));
            // Stock above the cap still counts as completely full.
            var fill = Math.Min(1.0, port.Qty(good) / (double)cap);
            // With buy true the factor runs from 0.8 (full) to 1.2 (empty); with buy false it runs
            // from 1.1 (full) to 1.5 (empty). For example ore (base 20) at half fill with buy true
            // gives 0.8 + 0.2 = 1.0, so 20; kit (base 60) at 0 stock with buy false gives 1.5, so
            // 90.
            var factor = buy ? 0.8 + 0.4 * (1 - fill) : 1.1 + 0.4 * (1 - fill);
            // Math.Round uses banker's rounding by default, so a price exactly halfway between
            // goes to the even number; the result is never below 1.
            return Math.Max(1, (int)Math.Round(BasePrice(good) * factor));
        }

        /// <summary>
        /// Parallel to TitleScores: the name at index i is earned at the score at the same index.
        /// </summary>
        public static readonly string[] TitleNames = { "Drifter", "Runner", "Trader", "Merchant", "Factor", "Magnate", "Rim Baron" };
        private static readonly int[] TitleScores = { 0, 10_000, 25_000, 60_000, 120_000, 250_000, 500_000 };

        /// <summary>
        /// Moves up while the next threshold is met. A score of 30,000 passes 10,000 and 25,000,
        /// stops at 60,000, and gives index 2 ("Trader"); a negative score gives 0, and 500,000 or
        /// more gives 6.
        /// </summary>
        public static int TitleIndex(int score)
        {
            var i = 0;
            while (i + 1 < TitleScores.Length && score >= TitleScores[i + 1]) i++;
            return i;
        }

        private static readonly string[] Citadels = { "Vault", "Bunker", "Gun Ring", "Shield Dome", "Q-cannon" };

        /// <summary>
        /// The level is clamped to 1..5 before indexing, so 0 gives "Vault" and 9 gives "Q-cannon".
        /// </summary>
        public static string CitadelName(int level) => Citadels[Math.Clamp(level, 1, Citadels.Length) - 1];

        /// <summary>
        /// Doubles each level from 5000: level 1 costs 5000, level 2 costs 10000, level 5 costs
        /// 80000, and any level past 5 stays at 80000.
        /// </summary>
        public static int CitadelCost(int level) => 5000 * (1 << (Math.Clamp(level, 1, Citadels.Length) - 1));

        /// <summary>A galaxy of 100 to 1000 sectors; nothing or less means the standard 500.</summary>
        public static int NormalizeGalaxy(int size) => size <= 0 ? 500 : Math.Clamp(size, 100, 1000);

        /// <summary>The federated core around Stardock.</summary>
        public static int FedCount(int size) => Math.Max(3, size / 50);

        /// <summary>
        /// One corsair per hundred sectors (at least one) for each point of density. Size 500 with
        /// density 1 gives 5, size 50 still gives 1, and a negative density gives 0.
        /// </summary>
        public static int CorsairCount(int size, int density) => Math.Max(0, density) * Math.Max(1, size / 100);

        /// <summary>Money in vects: "2,000 vects".</summary>
        public static string Vx(int amount) => amount.ToString("N0", CultureInfo.InvariantCulture) + " vects";

        /// <summary>
        /// The pair arrays' lengths set how many distinct names Unique can build before it adds
        /// numbers: 12 × 8 = 96 for ports.
        /// </summary>
        private static readonly string[] PortFirst = { "Kessel", "Vanta", "Orrin", "Halcyon", "Dross", "Meridian", "Cinder", "Lumen", "Brack", "Tycho", "Sable", "Aster" };
        private static readonly string[] PortLast = { "Exchange", "Depot", "Yard", "Market", "Relay", "Crib", "Post", "Wharf" };
        private static readonly string[] ShipFirst = { "Red", "Black", "Grim", "Salt", "Iron", "Hollow", "Rust", "Ghost", "Ash", "Cold" };
        private static readonly string[] ShipLast = { "Jackal", "Reaver", "Widow", "Knife", "Gull", "Lantern", "Talon", "Hook", "Mercy", "Wake" };
        private static readonly string[] WorldFirst = { "New", "Far", "Little", "Old", "Upper", "Lost", "Bright", "Dim" };
        private static readonly string[] WorldLast = { "Haven", "Eden", "Ballast", "Cairn", "Tether", "Thule", "Harrow", "Vesper", "Kettle", "Morrow" };

        /// <summary>
        /// Each wrapper both returns a new name and records it in the caller's set, so passing one
        /// shared set across calls keeps names distinct.
        /// </summary>
        public static string UniquePort(HashSet<string> used, int n) => Unique(used, n, PortFirst, PortLast);
        public static string UniqueShip(HashSet<string> used, int n) => Unique(used, n, ShipFirst, ShipLast);
        public static string UniqueWorld(HashSet<string> used, int n) => Unique(used, n, WorldFirst, WorldLast);

        /// <summary>A two-word name from the hint n that the used set does not hold yet; a number is added once the pairs run out.</summary>
        private static string Unique(HashSet<string> used, int n, string[] first, string[] last)
        {
            // The number of distinct two-word pairs; once the attempt count reaches it, a number
            // is added to the name.
            var pairs = first.Length * last.Length;
            // This has no exit except a successful Add, and it always ends, because the numeric
            // suffix keeps producing names the set has not seen.
            for (var i = 0; ; i++)
            {
                // Math.Abs keeps a negative hint from producing a negative array index.
                var k = Math.Abs(n + i);
                // The first word steps with k and the last word moves on each time the first words
                // wrap round. For a port with hint 13, k = 13 gives first[1] "Vanta" and last[13 /
                // 12 % 8 = 1] "Depot", so "Vanta Depot"; if that is taken, k = 14 gives "Orrin
                // Depot". From attempt 96 on, " 2", " 3" and so on are added.
                var name = first[k % first.Length] + " " + last[k / first.Length % last.Length] + (i >= pairs ? " " + (i / pairs + 1) : "");
                // HashSet.Add both checks the name and records it, so the caller's set already
                // holds the name that is returned.
                if (used.Add(name)) return name;
            }
        }
    }
}
