/*
 * Holds the saved galaxy model and the small static helpers the engine builds on. GameState keeps
 * flat lists of worlds, hulls, fleets and houses that point at each other by integer id rather
 * than by reference, with next-id counters kept beside them. Grid fixes the square board size and
 * packs a cell into one integer, Dice wraps the shared random source, and Catalogs holds the hull
 * table in rank order, finds hulls by name and makes unique world names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalacticEmpire
{
    /// <summary>The whole galaxy: worlds, hulls, fleets and every house, player or computer-run.</summary>
    public sealed class GameState
    {
        public int TurnsPerDay { get; set; } = 10;
        /// <summary>
        /// The engine passes this to Grid.Use, which clamps it to 25..200, so a stored 10 plays on
        /// a 25-cell board.
        /// </summary>
        public int GalaxySize { get; set; } = 50;
        /// <summary>
        /// Days after StartedUtc at which CheckVictory names a winner; zero or less turns the clock
        /// off.
        /// </summary>
        public int ChronicleDays { get; set; } = 90;
        public int GalaxySeed { get; set; }
        public DateTime StartedUtc { get; set; }
        /// <summary>
        /// Local calendar date of the last daily turn; GalaxyTick runs again only once today is
        /// later than this.
        /// </summary>
        public DateTime LastGalaxyDate { get; set; }
        /// <summary>
        /// The counters start at 1, so no house, fleet or world created through them carries id 0.
        /// </summary>
        public int NextPlanetId { get; set; } = 1;
        public int NextShipId { get; set; } = 1;
        public int NextFleetId { get; set; } = 1;
        public int NextEmpireId { get; set; } = 1;
        /// <summary>
        /// Zero while the chronicle is open; once CheckVictory sets it, Create refuses new houses.
        /// </summary>
        public int WinnerId { get; set; }
        public string WinText { get; set; } = "";
        public List<Planet> Planets { get; set; } = new();
        public List<Ship> Ships { get; set; } = new();
        public List<Fleet> Fleets { get; set; } = new();
        public List<Empire> Empires { get; set; } = new();
        /// <summary>Newest first.</summary>
        public List<NewsItem> News { get; set; } = new();
        /// <summary>Packed cells (Grid.Pack) of nebulae and storms.</summary>
        public List<int> Phenomena { get; set; } = new();
        public List<LedgerProof> LedgerProofs { get; set; } = new();
    }

    public sealed class Empire
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>Empty for a player; "pirate" or "minor" for the computer-run houses.</summary>
        public string NpcKind { get; set; } = "";
        /// <summary>
        /// Any non-empty NpcKind counts as computer-run, not only "pirate" and "minor".
        /// </summary>
        public bool IsNpc => !string.IsNullOrEmpty(NpcKind);
        public bool Alive { get; set; } = true;
        public int Tech { get; set; }
        public int Credits { get; set; }
        public int HomeX { get; set; }
        public int HomeY { get; set; }
        public int? HomePlanetId { get; set; }
        /// <summary>
        /// For a minor house this is its guard fleet, which DropEmptyFleets keeps even when it has
        /// no ships so it can be rearmed.
        /// </summary>
        public int? HomeFleetId { get; set; }
        /// <summary>
        /// Local date on which Touch last stamped the house.
        /// </summary>
        public DateTime LastResetDate { get; set; }
        /// <summary>Packed cells this house has charted.</summary>
        public List<int> Revealed { get; set; } = new();
        /// <summary>Worlds whose quality a probe has read.</summary>
        public List<int> Probed { get; set; } = new();
    }

    public sealed class Planet
    {
        public int Id { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Settling sets Resources to Quality / 4, founding a home to Quality / 3, and terraforming
        /// adds 10 up to 100.
        /// </summary>
        public int Quality { get; set; }
        public int? OwnerId { get; set; }
        public int Starbase { get; set; }
        public int Citadel { get; set; }
        /// <summary>
        /// Grows by Quality / 20 each daily turn, capped at 100.
        /// </summary>
        public int Resources { get; set; }
        /// <summary>
        /// Each level adds 25 credits to the owner's daily income.
        /// </summary>
        public int Trade { get; set; }
        /// <summary>What the world's yard is building ("" when idle), the hull class for a ship, and days left.</summary>
        public string BuildKind { get; set; } = "";
        public string BuildClass { get; set; } = "";
        /// <summary>
        /// Lowered by one each daily turn; the order is delivered on the turn it reaches zero.
        /// </summary>
        public int BuildDays { get; set; }
    }

    public sealed class Ship
    {
        public int Id { get; set; }
        public int EmpireId { get; set; }
        public int? FleetId { get; set; }
        public string ClassName { get; set; } = "";
        public string Name { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public int Speed { get; set; }
        /// <summary>
        /// Refilled to Speed each daily turn and spent cell by cell as the hull moves.
        /// </summary>
        public int MoveLeft { get; set; }
        /// <summary>
        /// A failed assault takes 10 to 25 percent of MaxEndurance off this, never leaving less
        /// than 1.
        /// </summary>
        public int Endurance { get; set; }
        public int MaxEndurance { get; set; }
        /// <summary>
        /// Refilled to MaxEndurance at each daily turn.
        /// </summary>
        public int RangeLeft { get; set; }
        public int Weapons { get; set; }
        public int Defense { get; set; }
        public int Sensors { get; set; }
        public int Crew { get; set; }
    }

    public sealed class Fleet
    {
        public int Id { get; set; }
        public int EmpireId { get; set; }
        public string Name { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>A guard fleet holds its world and does not roam.</summary>
        public bool Guard { get; set; }
        /// <summary>
        /// Must agree with each listed ship's FleetId: FleetShips reads this list, while Unit and
        /// Occupant read the ship's FleetId.
        /// </summary>
        public List<int> ShipIds { get; set; } = new();
    }

    public sealed class NewsItem
    {
        /// <summary>
        /// Stamped in UTC when the item is built.
        /// </summary>
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string Text { get; set; } = "";
    }

    public sealed class ActionResult
    {
        public bool Ok { get; set; }
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Flavor { get; set; } = "";

        /// <summary>
        /// A null flavor is stored as an empty string.
        /// </summary>
        public static ActionResult Win(string title, string text, string flavor = "") => new() { Ok = true, Title = title, Text = text, Flavor = flavor ?? "" };
        /// <summary>
        /// Every refusal shares the title "No".
        /// </summary>
        public static ActionResult Fail(string text) => new() { Ok = false, Title = "No", Text = text };
    }

    /// <summary>What stands in one cell: a world, a fleet, a loose hull, a phenomenon or nothing.</summary>
    public sealed class Occupancy
    {
        /// <summary>
        /// One of "empty", "world", "fleet", "hull" or "phenomenon"; Occupant picks it in that
        /// priority from world down.
        /// </summary>
        public string Kind { get; set; } = "empty";
        public Planet Planet { get; set; }
        public Fleet Fleet { get; set; }
        public Ship Ship { get; set; }
    }

    /// <summary>What a house knows of a world.</summary>
    public sealed class PlanetIntel
    {
        public int Quality { get; set; }
        public int? OwnerId { get; set; }
        public string OwnerName { get; set; } = "";
    }

    public sealed class HullSpec
    {
        public string ClassName { get; set; } = "";
        public int Speed { get; set; }
        public int Endurance { get; set; }
        public int Weapons { get; set; }
        public int Defense { get; set; }
        public int Sensors { get; set; }
        public int Cost { get; set; }
        public int BuildDays { get; set; }
    }

    /// <summary>The square galaxy: cells 0..Size-1 on each axis, packed as y * Size + x.</summary>
    public static class Grid
    {
        /// <summary>
        /// 50 until Use is called; being static, it is shared by every game in the process.
        /// </summary>
        public static int Size { get; private set; } = 50;

        /// <summary>How many hulls one house may fly.</summary>
        public static int HullCap => Math.Max(20, Size / 2);

        /// <summary>
        /// Out-of-range sizes are pulled in: Use(10) gives 25 and Use(500) gives 200.
        /// </summary>
        public static void Use(int size) => Size = Math.Clamp(size, 25, 200);

        /// <summary>
        /// A coordinate from 0 to Size - 1.
        /// </summary>
        public static int Rand() => Random.Shared.Next(Size);

        /// <summary>
        /// With Size 50, cell (3, 2) packs to 2 * 50 + 3 = 103.
        /// </summary>
        public static int Pack(int x, int y) => y * Size + x;

        public static void Unpack(int cell, out int x, out int y)
        {
            // Reverses Pack: 103 with Size 50 gives x = 3, y = 2.
            x = cell % Size;
            y = cell / Size;
        }

        /// <summary>
        /// True only for cells from 0 to Size - 1 on both axes.
        /// </summary>
        public static bool In(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size;
    }

    public static class Dice
    {
        /// <summary>
        /// A roll from 1 to sides; fewer than one side gives 0 instead of throwing.
        /// </summary>
        public static int D(int sides) => sides < 1 ? 0 : Random.Shared.Next(1, sides + 1);

        /// <summary>lo to hi, both included.</summary>
        public static int Range(int lo, int hi) => hi <= lo ? lo : Random.Shared.Next(lo, hi + 1);

        public static double NextDouble() => Random.Shared.NextDouble();

        /// <summary>
        /// When lo exceeds hi, hi wins: Clamp(5, 10, 3) gives 3.
        /// </summary>
        public static int Clamp(int v, int lo, int hi) => Math.Min(Math.Max(v, lo), hi);
    }

    public static class Catalogs
    {
        /// <summary>In rank order.</summary>
        public static readonly HullSpec[] Hulls =
        {
            new() { ClassName = "Scout", Speed = 6, Endurance = 20, Weapons = 2, Defense = 2, Sensors = 4, Cost = 120, BuildDays = 1 },
            new() { ClassName = "Colony Ship", Speed = 3, Endurance = 30, Weapons = 0, Defense = 3, Sensors = 1, Cost = 300, BuildDays = 2 },
            new() { ClassName = "Corvette", Speed = 4, Endurance = 40, Weapons = 8, Defense = 6, Sensors = 2, Cost = 200, BuildDays = 1 },
            new() { ClassName = "Frigate", Speed = 4, Endurance = 70, Weapons = 14, Defense = 12, Sensors = 2, Cost = 450, BuildDays = 2 },
            new() { ClassName = "Cruiser", Speed = 3, Endurance = 120, Weapons = 24, Defense = 20, Sensors = 3, Cost = 900, BuildDays = 3 },
            new() { ClassName = "Dreadnought", Speed = 2, Endurance = 200, Weapons = 40, Defense = 34, Sensors = 3, Cost = 1800, BuildDays = 5 },
        };

        /// <summary>
        /// Hull names in the same rank order, used to list buildable classes in refusals.
        /// </summary>
        public static readonly string[] Classes = Hulls.Select(h => h.ClassName).ToArray();

        /// <summary>
        /// Matches the second hull's name in the table.
        /// </summary>
        public const string ColonyShip = "Colony Ship";

        /// <summary>Never null: class names match in any case, and an unknown one gives a Scout.</summary>
        public static HullSpec Spec(string cls) =>
            Hulls.FirstOrDefault(h => string.Equals(h.ClassName, cls?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Hulls[0];

        /// <summary>
        /// Same comparison as Spec, but reports whether the name matched instead of falling back to
        /// Scout.
        /// </summary>
        public static bool Known(string cls) => Hulls.Any(h => string.Equals(h.ClassName, cls?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An unknown name gives -1 from FindIndex, which is raised to 0, ranking it with the
        /// Scout.
        /// </summary>
        public static int Rank(string cls) => Math.Max(0, Array.FindIndex(Hulls, h => string.Equals(h.ClassName, cls, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Twelve first parts and ten second parts make 120 distinct pairs.
        /// </summary>
        private static readonly string[] First = { "Vega", "Orin", "Tessal", "Karn", "Lyss", "Dorado", "Myr", "Quell", "Aurel", "Sorn", "Halve", "Ixion" };
        private static readonly string[] Second = { "Prime", "Reach", "Minor", "Deep", "Hollow", "Gate", "Drift", "Crown", "Rest", "Fall" };

        /// <summary>A planet name the used set does not hold yet; a number is added once the pairs run out.</summary>
        public static string UniquePlanetName(HashSet<string> used, int n)
        {
            var pairs = First.Length * Second.Length;
            for (var i = 0; ; i++)
            {
                var k = n + i;
                // k walks the first part fastest: k = 13 gives First[1] with Second[1]; k = 120
                // wraps back to First[0] with Second[0] and adds " 2".
                var name = First[k % First.Length] + " " + Second[k / First.Length % Second.Length] + (k >= pairs ? " " + (k / pairs + 1) : "");
                // HashSet.Add both tests and records the name, so the next call will not hand it
                // out again.
                if (used.Add(name)) return name;
            }
        }
    }
}
