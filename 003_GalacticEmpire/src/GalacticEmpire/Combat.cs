/*
 * Resolves fleet battles: ShipPower and ShipGuard score one ship from its stats, its tech and a
 * Dice.D(10) roll, and FleetPower and FleetGuard add those scores up. Fight compares attacker
 * power with defender guard and turns their ratio into a loss fraction for each side. ApplyLoss
 * carries each fraction out directly on the GameState, removing ships from g.Ships and from every
 * fleet's ShipIds and damaging the rest. PlanetDefense scores a planet from its Starbase, Citadel
 * and Quality plus the guard of any defending ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalacticEmpire
{
    public static class Combat
    {
        public static int ShipPower(Ship s, int tech)
        {
            if (s == null) return 0;
            // Crew and Endurance count through integer division, so Crew 24 adds 4 and Endurance
            // 30 adds 2; a null ship scores 0 and rolls nothing.
            return s.Weapons + s.Crew / 5 + s.Endurance / 12 + tech / 8 + Dice.D(10);
        }

        public static int ShipGuard(Ship s, int tech)
        {
            if (s == null) return 0;
            return s.Defense + s.Crew / 5 + s.Endurance / 14 + tech / 8 + Dice.D(10);
        }

        public static int FleetPower(IEnumerable<Ship> ships, int tech)
            => ships.Sum(s => ShipPower(s, tech));

        public static int FleetGuard(IEnumerable<Ship> ships, int tech)
            => ships.Sum(s => ShipGuard(s, tech));

        public static ActionResult Fight(GameState g, List<Ship> atk, List<Ship> def,
            int atkTech, int defTech, string atkName, string defName)
        {
            var sb = new StringBuilder();
            int a = FleetPower(atk, atkTech) + Dice.D(10) + Dice.D(10);
            int d = FleetGuard(def, defTech) + Dice.D(10) + Dice.D(10);
            sb.AppendLine(atkName + " " + a + " vs " + defName + " " + d + ".");

            // A defence of zero or less is treated as a ratio of 3.0, which avoids dividing by
            // zero and counts as a crushing attack.
            double ratio = d <= 0 ? 3.0 : (double)a / d;
            bool routed = ratio < 0.55;

            // At ratio 1.2 the defender's raw loss is (1.2 - 0.7) × 80 = 40, giving 0.40 after
            // Dice.Clamp with bounds 15 and 85; any ratio above 1.8 wipes the defender out.
            double defLoss = ratio > 1.8 ? 1.0 : Dice.Clamp((int)Math.Round((ratio - 0.7) * 80), 15, 85) / 100.0;
            double atkLoss = routed ? 1.0 : Dice.Clamp((int)Math.Round((1.3 - ratio) * 80), 10, 80) / 100.0;

            // Ties go to the attacker, so the defender needs strictly more than the attacker to
            // hold.
            if (a >= d)
            {
                ApplyLoss(g, def, defLoss, sb, defName);
                // The winner takes only 60% of its computed loss, capped at 45%; the loser's share
                // on a defeat is halved and capped at 35%.
                ApplyLoss(g, atk, Math.Min(0.45, atkLoss * 0.6), sb, atkName);
                foreach (var s in atk.Where(s => g.Ships.Contains(s)))
                    s.Crew = Math.Min(100, s.Crew + Dice.Range(1, 4));
                sb.AppendLine(atkName + " holds the field.");
                return ActionResult.Win("Victory", sb.ToString(), "");
            }
            ApplyLoss(g, atk, atkLoss, sb, atkName);
            ApplyLoss(g, def, Math.Min(0.35, defLoss * 0.5), sb, defName);
            foreach (var s in def.Where(s => g.Ships.Contains(s)))
                s.Crew = Math.Min(100, s.Crew + Dice.Range(1, 3));
            sb.AppendLine(atkName + " is broken.");
            return new ActionResult { Ok = false, Title = "Defeat", Text = sb.ToString() };
        }

        private static void ApplyLoss(GameState g, List<Ship> ships, double frac, StringBuilder sb, string who)
        {
            // Ships already destroyed are skipped, and the lowest Catalogs.Rank value, then the
            // lowest Endurance, are lost first.
            var list = ships.Where(s => g.Ships.Contains(s))
                .OrderBy(s => Catalogs.Rank(s.ClassName))
                .ThenBy(s => s.Endurance)
                .ToList();
            if (list.Count == 0) return;
            // A fraction of 0.95 or more removes every ship; otherwise the count is rounded, and a
            // fraction above 0.2 still costs at least one ship, so 2 ships at 0.22 round to 0 and
            // are raised to 1.
            int lose = frac >= 0.95 ? list.Count : Math.Max(0, (int)Math.Round(list.Count * frac));
            if (lose == 0 && frac > 0.2 && list.Count > 0) lose = 1;
            for (int i = 0; i < lose && i < list.Count; i++)
            {
                var s = list[i];
                sb.AppendLine(who + " loses " + s.Name + " (" + s.ClassName + ").");
                g.Ships.Remove(s);
                foreach (var f in g.Fleets) f.ShipIds.Remove(s.Id);
            }
            foreach (var s in list.Skip(lose).Where(x => g.Ships.Contains(x)).ToList())
            {
                // Survivors lose a Dice.Range(8, 22) percentage of MaxEndurance, at least 1 point:
                // MaxEndurance 40 with a roll of 15 loses 6. Endurance never falls below 1.
                int dmg = Math.Max(1, s.MaxEndurance * Dice.Range(8, 22) / 100);
                s.Endurance = Math.Max(1, s.Endurance - dmg);
                sb.AppendLine(who + " " + s.Name + " hull −" + dmg + " (now " + s.Endurance + ").");
            }
        }

        public static int PlanetDefense(Planet p, int tech, IEnumerable<Ship> defenders)
        {
            // At tech 20, one starbase adds 12 + 5 = 17, one citadel adds 18 + 6 = 24, and Quality
            // 50 adds 10 + 20 = 30.
            int baseD = p.Starbase * (12 + tech / 4);
            int cit = p.Citadel * (18 + tech / 3);
            int plan = p.Quality / 5 + tech;
            return baseD + cit + plan + FleetGuard(defenders, tech) + Dice.D(10) + Dice.D(10);
        }
    }
}
