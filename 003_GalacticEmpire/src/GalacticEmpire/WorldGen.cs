/*
 * Builds a new galaxy: NewGame sizes the Grid, scatters planets and phenomena over every cell,
 * then calls SeedNpc to place the non-player empires. SeedNpc adds one corsair empire with several
 * roving fleets and a number of minor houses, each settled on a good unowned planet with a guard
 * fleet. The counts grow with Grid.Size. MakeShip creates every ship from its catalog spec and
 * registers it in g.Ships, which later placement picks then avoid. RevealAround adds a square of
 * grid cells to an empire's revealed set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalacticEmpire
{
    public static class WorldGen
    {
        static readonly string[] MinorNames =
        {
            "Kel-Tarn Compact", "Ashen Veil", "Port Rigel Conclave", "Lyra Freehold",
            "Glass March", "Helio Syndicate", "Varn Protectorate", "Cygnus League",
            "Quiet Reach", "Amber Docks"
        };

        public static GameState NewGame(int turnsPerDay = 10, int galaxySize = 50, int chronicleDays = 90)
        {
            // Grid.Use runs first because the loops below and GalaxySize read Grid.Size.
            Grid.Use(galaxySize);
            var g = new GameState
            {
                TurnsPerDay = turnsPerDay > 0 ? turnsPerDay : 10,
                ChronicleDays = chronicleDays < 0 ? 90 : chronicleDays,
                GalaxySize = Grid.Size,
                GalaxySeed = Dice.Range(1, 0x1fffffff),
                StartedUtc = DateTime.UtcNow,
                LastGalaxyDate = DateTime.Now.Date
            };
            // The set of used names is shared across calls so Catalogs.UniquePlanetName can avoid
            // repeats, compared without case.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int counter = 0;
            for (int y = 0; y < Grid.Size; y++)
                for (int x = 0; x < Grid.Size; x++)
                {
                    // Each cell gets a planet 20% of the time; only cells without one roll the 5%
                    // phenomenon chance, so about 4% of all cells get a phenomenon.
                    if (Dice.NextDouble() < 0.2)
                    {
                        g.Planets.Add(new Planet
                        {
                            Id = g.NextPlanetId++,
                            X = x,
                            Y = y,
                            Name = Catalogs.UniquePlanetName(used, counter++),
                            Quality = Dice.D(100)
                        });
                    }
                    else if (Dice.NextDouble() < 0.05)
                    {
                        g.Phenomena.Add(Grid.Pack(x, y));
                    }
                }

            SeedNpc(g);
            g.News.Add(new NewsItem
            {
                Text = "A new " + g.GalaxySize + "×" + g.GalaxySize + " galaxy is plotted. "
                    + g.Planets.Count + " worlds. "
                    + (g.ChronicleDays <= 0 ? "No clock — last flag standing." : g.ChronicleDays + " days on the clock.")
                    + " Corsairs and minor houses already drink the dark."
            });
            return g;
        }

        public static void SeedNpc(GameState g)
        {
            // An existing pirate empire means NPCs are already seeded, so a second call adds
            // nothing.
            if (g.Empires.Any(e => e.NpcKind == "pirate")) return;

            int EmptyPick()
            {
                // EmptyPick tries 80 random cells that hold no planet, ship or fleet, then falls
                // back to any random cell, which may be occupied.
                for (int i = 0; i < 80; i++)
                {
                    int x = Grid.Rand(), y = Grid.Rand();
                    bool busy = g.Planets.Any(p => p.X == x && p.Y == y)
                                || g.Ships.Any(s => s.X == x && s.Y == y)
                                || g.Fleets.Any(f => f.X == x && f.Y == y);
                    if (!busy) return Grid.Pack(x, y);
                }
                return Grid.Pack(Grid.Rand(), Grid.Rand());
            }

            // A size of 50 gives 5 corsair fleets and 5 minor houses, size 75 gives 8 and 10, and
            // sizes above 100 give 14 and 16.
            int pirateFleets = Grid.Size <= 25 ? 3 : Grid.Size <= 50 ? 5 : Grid.Size <= 100 ? 8 : 14;
            int minorHouses = Grid.Size <= 25 ? 3 : Grid.Size <= 50 ? 5 : Grid.Size <= 100 ? 10 : 16;

            int hx, hy;
            Grid.Unpack(EmptyPick(), out hx, out hy);
            var pirate = new Empire
            {
                Id = g.NextEmpireId++,
                UserId = 0,
                Name = "Corsair Clans",
                NpcKind = "pirate",
                Tech = 8,
                HomeX = hx, HomeY = hy,
                Credits = 200,
                LastResetDate = DateTime.Now.Date,
                Alive = true
            };
            g.Empires.Add(pirate);
            for (int i = 0; i < pirateFleets; i++)
            {
                int x, y;
                Grid.Unpack(EmptyPick(), out x, out y);
                var fl = new Fleet
                {
                    Id = g.NextFleetId++,
                    EmpireId = pirate.Id,
                    Name = "Corsair " + (i + 1),
                    X = x, Y = y,
                    Guard = false
                };
                // Ships are added to g.Ships as they are made, so the next EmptyPick already
                // avoids this fleet's cell.
                foreach (var cls in new[]{"Corvette","Scout"})
                {
                    var s = MakeShip(g, pirate.Id, cls, x, y);
                    s.FleetId = fl.Id;
                    fl.ShipIds.Add(s.Id);
                }
                g.Fleets.Add(fl);
            }

            // Unowned planets with Quality 30 or more are shuffled with random sort keys; if fewer
            // qualify than minorHouses, fewer houses are made.
            var picks = g.Planets
                .Where(p => !p.OwnerId.HasValue && p.Quality >= 30)
                .OrderBy(p => Dice.NextDouble())
                .Take(minorHouses)
                .ToList();
            for (int k = 0; k < picks.Count; k++)
            {
                var pl = picks[k];
                var house = new Empire
                {
                    Id = g.NextEmpireId++,
                    UserId = 0,
                    Name = MinorNames[k % MinorNames.Length],
                    NpcKind = "minor",
                    Tech = Dice.Range(6, 14),
                    HomePlanetId = pl.Id,
                    HomeX = pl.X, HomeY = pl.Y,
                    Credits = 180 + pl.Quality,
                    LastResetDate = DateTime.Now.Date,
                    Alive = true
                };
                pl.OwnerId = house.Id;
                // Each house home gets a starbase 40% of the time and starts with Resources of one
                // third of its Quality, so Quality 60 gives 20.
                pl.Starbase = Dice.NextDouble() < 0.4 ? 1 : 0;
                pl.Resources = pl.Quality / 3;
                // A radius of 4 reveals up to a 9 by 9 block, clipped at the galaxy edge.
                RevealAround(house, pl.X, pl.Y, 4);
                var fl = new Fleet
                {
                    Id = g.NextFleetId++,
                    EmpireId = house.Id,
                    Name = house.Name + " Watch",
                    X = pl.X, Y = pl.Y,
                    Guard = true
                };
                foreach (var cls in new[]{"Scout","Corvette"})
                {
                    var s = MakeShip(g, house.Id, cls, pl.X, pl.Y);
                    s.FleetId = fl.Id;
                    fl.ShipIds.Add(s.Id);
                }
                house.HomeFleetId = fl.Id;
                g.Fleets.Add(fl);
                g.Empires.Add(house);
            }
        }

        public static Ship MakeShip(GameState g, int empireId, string cls, int x, int y)
        {
            var sp = Catalogs.Spec(cls);
            // Crew is the sum of two Dice.D(20) rolls, and Endurance, MaxEndurance and RangeLeft
            // all start at the spec's Endurance.
            int crew = Dice.D(20) + Dice.D(20);
            var s = new Ship
            {
                Id = g.NextShipId++,
                EmpireId = empireId,
                ClassName = sp.ClassName,
                Name = sp.ClassName + " " + (g.NextShipId - 1),
                X = x, Y = y,
                Speed = sp.Speed,
                Endurance = sp.Endurance,
                MaxEndurance = sp.Endurance,
                RangeLeft = sp.Endurance,
                Weapons = sp.Weapons,
                Defense = sp.Defense,
                Sensors = sp.Sensors,
                Crew = crew,
                MoveLeft = sp.Speed
            };
            g.Ships.Add(s);
            return s;
        }

        public static void RevealAround(Empire e, int x, int y, int range)
        {
            if (e == null) return;
            // A null Revealed list counts as empty, and the set keeps each cell only once.
            var set = new HashSet<int>(e.Revealed ?? new List<int>());
            for (int dy = -range; dy <= range; dy++)
                for (int dx = -range; dx <= range; dx++)
                {
                    int nx = x + dx, ny = y + dy;
                    if (!Grid.In(nx, ny)) continue;
                    set.Add(Grid.Pack(nx, ny));
                }
            // The whole list is replaced from the set, so the old order of its entries is not
            // kept.
            e.Revealed = set.ToList();
        }
    }
}
