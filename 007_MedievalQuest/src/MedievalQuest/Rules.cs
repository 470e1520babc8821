/*
 * Static game rules with no state beyond the two read-only name tables, in three parts: character
 * growth, gear stats and combat maths. Growth covers the XP curve, the vital refills, the birth
 * stat pool and random spending of points, talents and milestones through Dice. The gear accessors
 * read MarketItem fields and fall back to Rank- or Power-based defaults when a field is unset.
 * Their results feed the player armor and resistance totals and the accuracy, evasion, crit and
 * damage-reduction formulas, which ApplyDamage combines into one hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MedievalQuest
{
    public static class Rules
    {
        /// <summary>
        /// AutoTalent draws from the entries not yet owned, and Has checks membership, so each name
        /// can be gained once.
        /// </summary>
        public static readonly string[] Talents =
        { "Iron Hide", "Keen Eye", "Blooded", "Long Wind", "Adept", "Swift" };
        /// <summary>
        /// Once a character owns all five, AutoMilestone grants +4 Constitution instead of a new
        /// entry.
        /// </summary>
        public static readonly string[] Milestones =
        { "Iron Constitution", "Weapon Mastery", "Warded Mind", "Hardened Plate", "Open Circle" };

        /// <summary>
        /// Levels below 1 are treated as 1, so level 1 needs 180 and level 2 needs 180 * 1.155 =
        /// 207.9, rounded to 208; level 100 and above return 0.
        /// </summary>
        public static int XpToNext(int level)
        {
            if (level >= 100) return 0;
            return (int)Math.Round(180 * Math.Pow(1.155, Math.Max(1, level) - 1));
        }

        /// <summary>
        /// MaxMana can only rise here, and MaxHp is computed only while it is unset (below 1). With
        /// fill false, current Hp and Mana are just clamped to the maxima.
        /// </summary>
        public static void FillVitals(Character c, bool fill = true)
        {
            if (c?.Stats == null) return;
            c.MaxMana = Math.Max(c.MaxMana, WorldGen.ManaOf(c.Stats));
            if (c.MaxHp < 1) c.MaxHp = WorldGen.HpOf(c.Stats, c.Level);
            if (fill) { c.Hp = c.MaxHp; c.Mana = c.MaxMana; }
            else { if (c.Hp > c.MaxHp) c.Hp = c.MaxHp; if (c.Mana > c.MaxMana) c.Mana = c.MaxMana; }
        }

        /// <summary>
        /// Adds one D(10) roll to every stat name in StatNames.All.
        /// </summary>
        public static void BirthPool(Stats st)
        {
            if (st == null) return;
            foreach (string n in StatNames.All) st.Add(n, Dice.D(10));
        }

        /// <summary>
        /// Each attribute point adds 1 to a random attribute from the full list when Dice.D(3)
        /// returns 1, and otherwise to the calling's attributes plus Constitution and Agility.
        /// Skill points work the same way with D(4) and Combat and Archery. Names repeated by
        /// Concat weigh more in the pick.
        /// </summary>
        public static void AutoSpend(Character c, int attrPts, int skillPts)
        {
            if (c?.Stats == null) return;
            string[] calling = Catalogs.CallingAttrs(c.ClassName);
            string[] sKeys = Catalogs.CallingSkills(c.ClassName);
            string[] bAttr = calling.Concat(new[] { "Constitution", "Agility" }).ToArray();
            string[] bSkill = sKeys.Concat(new[] { "Combat", "Archery" }).ToArray();
            for (int i = 0; i < attrPts; i++)
                c.Stats.Add(Dice.D(3) == 1 ? Dice.Pick(StatNames.Attributes) : Dice.Pick(bAttr), 1);
            for (int i = 0; i < skillPts; i++)
                c.Stats.Add(Dice.D(4) == 1 ? Dice.Pick(StatNames.Skills) : Dice.Pick(bSkill), 1);
        }

        public static void AutoTalent(Character c)
        {
            if (c == null) return;
            if (c.Talents == null) c.Talents = new List<string>();
            // Filtering out owned talents avoids duplicates; once all six are owned nothing is
            // added.
            var free = Talents.Where(t => !c.Talents.Contains(t)).ToArray();
            if (free.Length == 0) return;
            c.Talents.Add(Dice.Pick(free));
        }

        public static void AutoMilestone(Character c)
        {
            if (c == null) return;
            if (c.Milestones == null) c.Milestones = new List<string>();
            var free = Milestones.Where(t => !c.Milestones.Contains(t)).ToArray();
            if (free.Length == 0) { c.Stats.Add("Constitution", 4); return; }
            c.Milestones.Add(Dice.Pick(free));
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when the name is in either list; a
        /// null list counts as not containing it.
        /// </summary>
        public static bool Has(Character c, string n)
            => c?.Talents != null && c.Talents.Contains(n) || c?.Milestones != null && c.Milestones.Contains(n);

        // ---------- public player equipment accessors ----------

        /// <summary>Weapon base damage; falls back to rank-based damage when BaseDamage is unset.</summary>
        public static int WeaponDamage(MarketItem it)
        {
            if (it == null) return 8;                 // bare-handed floor
            if (it.BaseDamage > 0) return it.BaseDamage;
            // Rank-based fallback, e.g. Rank 3 gives 10 + 18 = 28.
            return 10 + it.Rank * 6;
        }

        /// <summary>Weapon accuracy; uses Power ("accuracy" item), else Rank as a floor.</summary>
        public static int WeaponAcc(MarketItem it)
            => it == null ? 0 : (it.Power > 0 ? it.Power : it.Rank);

        /// <summary>Weapon crit; uses CritMod, else Rank/5 as a mild default.</summary>
        public static int WeaponCrit(MarketItem it)
            => it == null ? 0 : (it.CritMod != 0 ? it.CritMod : it.Rank / 5);

        /// <summary>Weapon armor-pierce %; uses Pen, else a mild default from Rank (capped 25).</summary>
        public static int WeaponPen(MarketItem it)
            => it == null ? 0 : (it.Pen != 0 ? it.Pen : Math.Min(25, it.Rank));

        /// <summary>Weapon class. Explicit WeaponClass wins; otherwise fall back to the Slot
        /// (ranged -> ranged, magic -> magic, else melee).</summary>
        public static string WeaponClass(MarketItem it)
        {
            if (it == null) return "melee";
            if (!string.IsNullOrEmpty(it.WeaponClass)) return it.WeaponClass;
            if (it.Slot == "ranged") return "ranged";
            if (it.Slot == "magic") return "magic";
            return "melee";
        }

        /// <summary>Armor value (physical armor from a gear piece). Falls back to Power*3.</summary>
        public static int ArmorValue(MarketItem it)
        {
            if (it == null) return 0;
            if (it.ArmorValue > 0) return it.ArmorValue;
            // Power wins when positive, else Rank; e.g. Power 0 and Rank 4 give 12 armor.
            int power = it.Power > 0 ? it.Power : it.Rank;
            return power * 3;
        }

        /// <summary>Magic resistance from a single gear piece. Falls back to a Power-derived value,
        /// higher for cloth/"magick"-buff items.</summary>
        public static int MagRes(MarketItem it)
        {
            if (it == null) return 0;
            if (it.MagRes > 0) return it.MagRes;
            int power = it.Power > 0 ? it.Power : it.Rank;
            // Cloth or magick-buffed pieces triple the base instead of doubling it: Power 5 gives
            // 15 rather than 10.
            bool clothy = it.Slot == "cloth" || it.Buff == "magick";
            return power * (clothy ? 3 : 2);
        }

        /// <summary>Armor/weight class evasion penalty: light -2, medium -5, heavy -8 (as positive
        /// evasion-drag). Cloth/shield/other -> 0.</summary>
        public static int EvasionPenalty(MarketItem armor)
        {
            // The Slot is compared case-insensitively; a null item or Slot becomes "" and so has
            // no penalty.
            switch ((armor?.Slot ?? "").ToLowerInvariant())
            {
                case "light": return 2;
                case "medium": return 5;
                case "heavy": return 8;
                default: return 0;
            }
        }

        /// <summary>Player physical armor from the armor-slot piece.</summary>
        public static int PlayerArmor(Character c) => ArmorValue(c?.Gear?.Armor);

        /// <summary>Total player magic resistance summed over equipped magic-resistant gear
        /// (armor slot + accessory). Accessory counts only if it has a magick/def buff.</summary>
        public static int PlayerMagRes(Character c)
        {
            // MagRes returns 0 for a null armor piece. The accessory is added only with a magick
            // or def buff.
            int mres = MagRes(c?.Gear?.Armor);
            if (c?.Gear?.Accessory != null)
            {
                if (c.Gear.Accessory.Buff == "magick" || c.Gear.Accessory.Buff == "def")
                    mres += MagRes(c.Gear.Accessory);
            }
            return mres;
        }

        /// <summary>Physical armor derived from an enemy/boss stat block Power value.</summary>
        public static int ArmorFromPower(int power) => Math.Max(0, power * 3);

        /// <summary>Magic resistance derived from an enemy/boss stat block Power value.</summary>
        public static int MagResFromPower(int power) => Math.Max(0, power * 2);

        public static double OffensiveMod(string style, Stats s)
        {
            // Styles other than archery and magick use Strength. 50 is neutral and every 5 points
            // shift the result by 1%: 100 gives 1.1 and 0 gives 0.9, with no clamp.
            int att = style == "archery" ? s.Agility : style == "magick" ? s.Intellect : s.Strength;
            return 1.0 + (att - 50) / 500.0;
        }

        public static double SkillMod(string style, Stats s)
        {
            int v = style == "archery" ? s.Archery : style == "magick" ? s.Magick : s.Combat;
            // Skill 0 gives 0.75 and skill 100 gives 1.25, kept within that range.
            double m = 0.75 + v / 200.0;
            if (m > 1.25) m = 1.25;
            if (m < 0.75) m = 0.75;
            return m;
        }

        public static double PhysicalDr(int armor)
        {
            if (armor <= 0) return 0;
            // Diminishing returns: 100 armor halves damage, and the 0.80 cap is reached at 400
            // armor.
            double dr = armor / (armor + 100.0);
            return dr > 0.80 ? 0.80 : dr;
        }

        public static double MagicDr(int mres)
        {
            if (mres <= 0) return 0;
            // Same curve as PhysicalDr with a lower cap, reached at 300 resistance.
            double dr = mres / (mres + 100.0);
            return dr > 0.75 ? 0.75 : dr;
        }

        public static int EffectiveArmor(int armor, int penPct)
        {
            // Pierce is clamped to 0-90%, so some armor always remains while armor is positive;
            // e.g. 200 armor at 25% pierce leaves 150.
            int p = penPct;
            if (p < 0) p = 0;
            if (p > 90) p = 90;
            int eff = (int)Math.Round(armor * (1.0 - p / 100.0));
            return eff < 0 ? 0 : eff;
        }

        /// <summary>
        /// Each accuracy formula starts at 50 and adds weighted stats plus a flat gear bonus, such
        /// as WeaponAcc.
        /// </summary>
        public static double MeleeAcc(Stats s, int gear)
            => 50 + s.Agility * 0.3 + s.Perception * 0.2 + s.Combat * 0.5 + gear;

        public static double ArcheryAcc(Stats s, int gear)
            => 50 + s.Agility * 0.25 + s.Perception * 0.35 + s.Archery * 0.4 + gear;

        public static double SpellAcc(Stats s, int gear)
            => 50 + s.Intellect * 0.25 + s.Wisdom * 0.2 + s.Magick * 0.55 + gear;

        /// <summary>
        /// The penalty is the positive drag from EvasionPenalty; swift adds a flat 8.
        /// </summary>
        public static double Evasion(Stats s, int penalty, bool swift)
            => 25 + s.Agility * 0.5 + s.Perception * 0.15 + s.Stealth * 0.35 - penalty + (swift ? 8 : 0);

        public static double HitChance(double acc, double eva)
        {
            // Each point of accuracy over evasion adds 0.35%: acc 80 against eva 40 gives 64, kept
            // between 15 and 90.
            double c = 50 + (acc - eva) * 0.35;
            if (c < 15) c = 15;
            if (c > 90) c = 90;
            return c;
        }

        public static double CritChance(string style, Stats s, int gearCrit, bool stealth)
        {
            double baseC = 5 + s.Perception / 20.0;
            if (style == "archery") baseC += s.Archery / 25.0;
            else if (style == "magick") baseC += s.Magick / 30.0;
            else baseC += s.Combat / 25.0;
            if (stealth) baseC += s.Stealth / 20.0;
            // The stat-based part is capped at 30 before gear crit is added, so gear can lift the
            // total by at most 10 more, to 40.
            if (baseC > 30) baseC = 30;
            baseC += gearCrit;
            if (baseC > 40) baseC = 40;
            return baseC;
        }

        /// <summary>
        /// Rank 4 costs 3 + 8 + 1 = 12 mana; SpellPower for rank 4 is 14.
        /// </summary>
        public static int SpellMana(int rank) => 3 + rank * 2 + rank / 4;
        public static int SpellPower(int rank) => 2 + rank * 3;

        public static int PotionHeal(int potionLevel, int maxHp)
        {
            int lvl = Math.Max(1, potionLevel);
            // Integer maths heals 3% of max HP per potion level: maxHp 200 at level 2 gives 12,
            // never less than 3 and never more than a positive maxHp.
            int heal = maxHp * lvl * 3 / 100;
            if (heal < 3) heal = 3;
            if (maxHp > 0 && heal > maxHp) heal = maxHp;
            return heal;
        }

        public static int HealAmount(int baseHeal, Stats s, int priorHeals)
        {
            // Each prior heal cuts the yield by 10 points, down to 60% from the fourth on; base 50
            // after two heals gives 40, and the result is never below 1.
            int pct = 100;
            if (priorHeals == 1) pct = 90;
            else if (priorHeals == 2) pct = 80;
            else if (priorHeals == 3) pct = 70;
            else if (priorHeals >= 4) pct = 60;
            return Math.Max(1, (int)Math.Round(baseHeal * pct / 100.0));
        }

        /// <summary>
        /// Order matters: scale by ability, reduce by magic resistance or by pierced armor, raise
        /// to a floor of 5% of weaponBase (at least 1), cut comeback hits by 10% after the floor,
        /// then cap at 35% of the target's max HP. E.g. raw 40, ability 1.0 and 100 physical armor
        /// with no pierce give 20, capped to 14 against a 40 HP target.
        /// </summary>
        public static int ApplyDamage(int raw, int weaponBase, double ability, bool magic, int armor, int mres, int pen, bool comeback, int targetMaxHp)
        {
            double scaled = raw * ability;
            double dr = magic ? MagicDr(mres) : PhysicalDr(EffectiveArmor(armor, pen));
            double final = scaled * (1 - dr);
            double floorMin = Math.Max(1, weaponBase * 0.05);
            if (final < floorMin) final = floorMin;
            if (comeback) final *= 0.90;
            double ceil = Math.Max(1, targetMaxHp * 0.35);
            if (final > ceil) final = ceil;
            return Math.Max(1, (int)Math.Round(final));
        }
    }
}
