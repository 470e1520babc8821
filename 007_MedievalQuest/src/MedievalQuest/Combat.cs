/*
 * Resolves turn-based fights between a Character and a foe whose state lives in a FightState.
 * FromArena, FromStats and FromCharacter build that state, and RollInit decides who acts first.
 * Each round, PlayerStrike and NpcStrike choose a move and hand it to Swing, Dodge, Form, Cast or
 * Drink. Those methods change the Character and the FightState directly and return a log line.
 * Once-per-fight moves are tracked by the Used flags, and pending to-hit modifiers wait in
 * NextYouHitMod and NextFoeHitMod until the next Swing reads them. TickBuffs and TickPlayerRegen
 * run between rounds, and the retainer helpers let allies strike or fall back.
 */
using System;

namespace MedievalQuest
{
    public static class Combat
    {
        /// <summary>
        /// Returns 0 for every level.
        /// </summary>
        public static int NpcInitBoost(int level) { return 0; }

        /// <summary>
        /// Builds the player's attack roll from a stat mix chosen by style: "archery" and "magick"
        /// have their own mixes, and any other string uses the melee mix. For melee with Combat 12,
        /// Strength 10, Agility 9 and weapon power 5, that is 12 + 5 + 3 + 5 = 25, plus any buff,
        /// plus a d10. The buff is read from c.Fight, not from a FightState argument.
        /// </summary>
        public static int Atk(Character c, string style)
        {
            var st = c.Stats;
            // Weapon power plus half the accessory's power, only when the accessory's Buff is
            // "atk". Integer division means an accessory of power 7 adds 3.
            int wp = (c.Gear?.Weapon?.Power ?? 0) + (c.Gear?.Accessory?.Buff == "atk" ? c.Gear.Accessory.Power / 2 : 0);
            int b;
            if (style == "archery") b = st.Archery + st.Agility / 2 + st.Perception / 3 + wp;
            else if (style == "magick") b = st.Magick + st.Intellect / 2 + st.Wisdom / 3 + wp;
            else b = st.Combat + st.Strength / 2 + st.Agility / 3 + wp;
            if (c.Fight != null) b += c.Fight.AtkBuff;
            return b + Dice.D(10);
        }

        /// <summary>
        /// Defence roll: Agility/2 + Constitution/3 + any DefBuff from c.Fight + a d10. Agility 10
        /// and Constitution 9 give a base of 5 + 3 = 8.
        /// </summary>
        public static int Def(Character c)
        {
            int b = c.Stats.Agility / 2 + c.Stats.Constitution / 3;
            if (c.Fight != null) b += c.Fight.DefBuff;
            return b + Dice.D(10);
        }

        /// <summary>
        /// Foe attack roll. It differs from Atk: archery drops the Perception term, melee drops the
        /// Agility term, FoeGear is added flat, and FoeAtkBuff is always applied.
        /// </summary>
        public static int NpcAtk(FightState f, string style)
        {
            var st = f.FoeStats;
            int b;
            if (style == "archery") b = st.Archery + st.Agility / 2 + f.FoeGear;
            else if (style == "magick") b = st.Magick + st.Intellect / 2 + st.Wisdom / 3 + f.FoeGear;
            else b = st.Combat + st.Strength / 2 + f.FoeGear;
            return b + f.FoeAtkBuff + Dice.D(10);
        }

        public static int NpcDef(FightState f)
        {
            return f.FoeStats.Agility / 2 + f.FoeStats.Constitution / 3 + f.FoeDefBuff + Dice.D(10);
        }

        /// <summary>
        /// Sums Strength + Combat + Perception over all retainers and adds StrongholdLevel*10, the
        /// character's Perception and Combat, and two d10. Level 2, one retainer with 4+5+3,
        /// Perception 8 and Combat 10 gives 20 + 12 + 18 = 50 before the dice.
        /// </summary>
        public static int StrongholdDef(Character c)
        {
            int ret = 0;
            if (c.Retainers != null) foreach (var r in c.Retainers) ret += r.Strength + r.Combat + r.Perception;
            return c.StrongholdLevel * 10 + ret + c.Stats.Perception + c.Stats.Combat + Dice.D(10) + Dice.D(10);
        }

        /// <summary>
        /// Copies an arena NPC into a new FightState. Stats are cloned, while the spell list is
        /// assigned as is. Beasts get an empty class. Armor and magic resistance come from the NPC
        /// when positive and are otherwise derived from GearPower. GearPower also becomes the
        /// accuracy modifier. The weapon class defaults to "melee", and the log opens with an entry
        /// line.
        /// </summary>
        public static FightState FromArena(ArenaNpc n)
        {
            return new FightState
            {
                Kind = "arena", FoeName = n.SandName(), FoeClass = n.Beast ? "" : n.ClassName,
                FoeLevel = n.Level, FoeHp = n.Hp, FoeMaxHp = n.MaxHp, FoeMana = n.Mana,
                FoeStats = n.Stats.Clone(), FoeGear = n.GearPower,
                FoeHasPotion = n.HasPotion, FoePotionKind = n.PotionKind, FoePotionPower = n.PotionPower,
                FoeSpells = n.Spells, ArenaId = n.Id,
                FoeArmor = n.ArmorValue > 0 ? n.ArmorValue : Rules.ArmorFromPower(n.GearPower),
                FoeMagRes = n.MagRes > 0 ? n.MagRes : Rules.MagResFromPower(n.GearPower),
                FoeWeaponDmg = 0, FoeAccMod = n.GearPower,
                FoeWclass = string.IsNullOrEmpty(n.WeaponClass) ? "melee" : n.WeaponClass,
                FoeEvaPen = n.EvaPen,
                Log = { n.SandLine() + " enters the sand." }
            };
        }

        /// <summary>
        /// Builds a foe from loose values by filling a generated NPC and passing it through
        /// FromArena, so the armor and resistance derivation is shared. A null st keeps the
        /// generated stats, and hp of 0 or less falls back to WorldGen.HpOf.
        /// </summary>
        public static FightState FromStats(string kind, string name, string cls, int level, Stats st, int hp, int gear)
        {
            bool caster = Catalogs.IsCaster(cls);
            var n = WorldGen.MakeFoe(level, cls, name, true);
            if (st != null) n.Stats = st.Clone();
            n.Hp = hp > 0 ? hp : WorldGen.HpOf(n.Stats, level);
            // MaxHp is set to the starting hp, so the foe always begins at full health.
            n.MaxHp = n.Hp; n.GearPower = gear;
            n.Mana = WorldGen.ManaOf(n.Stats); n.MaxMana = n.Mana;
            if (caster)
            {
                n.WeaponClass = "magic";
                // A caster with no spells gets three spells from random schools. Rank is i +
                // max(1, level)/8, clamped to 1..20, so level 16 gives ranks 3, 4 and 5.
                if (n.Spells == null || n.Spells.Count == 0)
                    n.Spells = Enumerable.Range(1, 3)
                        .Select(i => WorldGen.MakeSpell(Dice.Pick(Catalogs.Schools), Math.Max(1, Math.Min(20, i + Math.Max(1, level) / 8)))).ToList();
            }
            // FromArena sets arena-specific fields. The lines below overwrite the kind, clear
            // ArenaId, restore the given class and replace the "enters the sand" log line.
            var fs = FromArena(n);
            fs.Kind = kind;
            fs.ArenaId = "";
            fs.FoeClass = cls ?? "";
            fs.Log.Clear();
            fs.Log.Add(name + " stands against you.");
            return fs;
        }

        /// <summary>
        /// Turns another character into a foe. Values that FromStats derived are replaced by the
        /// character's real max hp, stats, mana, armor, resistance, accuracy and weapon class.
        /// Spells are copied so that changes during the fight do not touch the character's own list.
        /// </summary>
        public static FightState FromCharacter(string kind, Character t)
        {
            // Weapon plus armor power becomes FoeGear, which NpcAtk adds flat. The armor and
            // resistance FromStats derives from it are replaced below.
            int gearPower = (t.Gear?.Weapon?.Power ?? 0) + (t.Gear?.Armor?.Power ?? 0);
            // If t.Hp is 0 or less, FromStats derives a starting hp; FoeMaxHp is then overwritten
            // with the character's own MaxHp.
            var fs = FromStats(kind, t.Name, t.ClassName, t.Level, t.Stats, t.Hp, gearPower);
            fs.FoeClass = t.ClassName;
            fs.FoeMaxHp = t.MaxHp;
            fs.FoeStats = t.Stats.Clone();
            fs.FoeMana = Math.Max(0, t.Mana);
            fs.FoeArmor = Rules.PlayerArmor(t);
            fs.FoeMagRes = Rules.PlayerMagRes(t);
            fs.FoeAccMod = Rules.WeaponAcc(t.Gear?.Weapon);
            fs.FoeEvaPen = Rules.EvasionPenalty(t.Gear?.Armor);
            fs.FoeWclass = Rules.WeaponClass(t.Gear?.Weapon);
            // Caster classes fight as "magic" unless they hold a ranged weapon.
            if (Catalogs.IsCaster(t.ClassName) && fs.FoeWclass != "ranged") fs.FoeWclass = "magic";
            fs.FoeSpells = t.Spells != null ? t.Spells.Where(s => s != null).Select(CopySpell).ToList() : new List<Spell>();
            // Guarantees a caster at least one spell, so PickFoeSpell has something to choose.
            if (Catalogs.IsCaster(t.ClassName) && fs.FoeSpells.Count == 0) fs.FoeSpells.Add(DefaultBolt(t.Level));
            return fs;
        }

        /// <summary>
        /// Builds a new Spell from the listed fields of s.
        /// </summary>
        private static Spell CopySpell(Spell s)
        {
            return new Spell { Id = s.Id, Name = s.Name, School = s.School, Rank = s.Rank, Mana = s.Mana, Power = s.Power, Kind = s.Kind, Summary = s.Summary };
        }

        private static Spell DefaultBolt(int level)
        {
            // Rank is 1 + max(1, level)/5, clamped to 1..20. Level 12 gives 3, level 0 gives 1,
            // and level 100 gives 21, clamped to 20. Mana and power then come from the rank tables
            // in Rules.
            int r = Math.Max(1, Math.Min(20, 1 + Math.Max(1, level) / 5));
            return new Spell { Name = "Arcane Bolt", School = "Evocation", Rank = r, Kind = "offense", Mana = Rules.SpellMana(r), Power = Rules.SpellPower(r), Summary = "a spoken wound" };
        }

        /// <summary>
        /// All overloads reduce to the integer version below, passing each side's Agility,
        /// Perception, Stealth and Combat.
        /// </summary>
        public static InitRoll RollInit(Stats a, Stats b) { return RollInit(a.Agility, a.Perception, a.Stealth, a.Combat, b.Agility, b.Perception, b.Stealth, b.Combat); }
        public static InitRoll RollInit(Character a, Character b) { return RollInit(a.Stats, b.Stats); }
        public static InitRoll RollInit(Character c, FightState f) { return RollInit(c.Stats.Agility, c.Stats.Perception, c.Stats.Stealth, c.Stats.Combat, f.FoeStats.Agility, f.FoeStats.Perception, f.FoeStats.Stealth, f.FoeStats.Combat); }

        /// <summary>
        /// Each side rolls (Agility + Perception)/2 + d20. On a tie, higher Agility wins, then
        /// higher Combat. Example: both roll 20 and Agility is 12 vs 10, so A goes first and Tied
        /// is false.
        /// </summary>
        public static InitRoll RollInit(int aAgi, int aPer, int aStl, int aCom, int bAgi, int bPer, int bStl, int bCom)
        {
            int ra = (aAgi + aPer) / 2 + Dice.D(20);
            int rb = (bAgi + bPer) / 2 + Dice.D(20);
            bool tied = ra == rb;
            bool aFirst = ra > rb;
            if (tied)
            {
                if (aAgi != bAgi) { aFirst = aAgi > bAgi; tied = false; }
                else if (aCom != bCom) { aFirst = aCom > bCom; tied = false; }
                else
                {
                    int d1, d2;
                    // Rerolls until the d100s differ, so a winner is always chosen.
                    do { d1 = Dice.D(100); d2 = Dice.D(100); } while (d1 == d2);
                    // Tied stays true only when the order came from this final d100 contest.
                    aFirst = d1 > d2; tied = true;
                }
            }
            return new InitRoll { A = ra, B = rb, Tied = tied, AFirst = aFirst };
        }

        /// <summary>
        /// Prefixes the round and dispatches on the move string. Technique, ability or spell moves
        /// with a null object, and any unknown move, end in a plain Swing: "archery" if the move
        /// says so, otherwise "attack".
        /// </summary>
        public static string PlayerStrike(Character c, FightState f, string move, Ability ab, Spell sp, Technique tech = null, string extra = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("R" + f.Round + " You: ");
            if (move == "fallback" || move == "fall back") { sb.Append(FallBack(c, f, extra)); return sb.ToString(); }
            // The potion is checked here because Drink reads the player's potion without a null
            // check.
            if (move == "potion") { if (c.Potion == null) { sb.Append("no vial at your belt."); return sb.ToString(); } Drink(c, f, false, sb); return sb.ToString(); }
            if (move == "dodge") { Dodge(c, f, false, sb); return sb.ToString(); }
            if (move == "charge") { Swing(c, f, "charge", false, sb); return sb.ToString(); }
            if (move == "heavy") { Swing(c, f, "heavy", false, sb); return sb.ToString(); }
            if (move == "technique" && tech != null) { Form(c, f, tech.Name, tech.Combat, tech.Power, tech.Mana, false, sb); return sb.ToString(); }
            if (move == "ability" && ab != null) { Form(c, f, ab.Name, ab.Combat, ab.Power, ab.Mana, false, sb); return sb.ToString(); }
            if (move == "spell" && sp != null) { Cast(c, f, sp, false, sb); return sb.ToString(); }
            Swing(c, f, move == "archery" ? "archery" : "attack", false, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Asks PickNpcMove for a move. A "spell" move falls through to a normal swing when the foe
        /// is not a caster or PickFoeSpell finds nothing affordable. Ranged foes then shoot instead
        /// of striking.
        /// </summary>
        public static string NpcStrike(Character c, FightState f)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("R" + f.Round + " " + f.FoeName + ": ");
            var move = PickNpcMove(c, f);
            if (move == "potion") { Drink(c, f, true, sb); return sb.ToString(); }
            if (move == "dodge") { Dodge(c, f, true, sb); return sb.ToString(); }
            if (move == "charge") { Swing(c, f, "charge", true, sb); return sb.ToString(); }
            if (move == "heavy") { Swing(c, f, "heavy", true, sb); return sb.ToString(); }
            if (move == "spell" && FoeIsCaster(f))
            {
                var sp = PickFoeSpell(f);
                if (sp != null) { Cast(c, f, sp, true, sb); return sb.ToString(); }
            }
            string style = (f.FoeWclass == "ranged") ? "archery" : "attack";
            Swing(c, f, style, true, sb);
            return sb.ToString();
        }

        private static bool IsOffensiveSpell(Spell s)
        {
            string k = (s.Kind ?? "").ToLowerInvariant();
            // Comparison ignores case, and a null or empty Kind counts as offensive.
            return k == "atk" || k == "offense" || k == "attack" || k.Length == 0;
        }

        private static bool FoeIsCaster(FightState f)
        {
            // A foe counts as a caster by class, by a "magic" weapon class, or by holding any
            // spell.
            return Catalogs.IsCaster(f.FoeClass) || f.FoeWclass == "magic" || (f.FoeSpells != null && f.FoeSpells.Count > 0);
        }

        private static int FoeCastCost(FightState f)
        {
            if (f.FoeSpells != null && f.FoeSpells.Count > 0)
            {
                // Cheapest mana among non-null spells, at least 1. If every entry is null,
                // DefaultIfEmpty supplies 4.
                int min = f.FoeSpells.Where(s => s != null).Select(s => s.Mana).DefaultIfEmpty(4).Min();
                return Math.Max(1, min);
            }
            // With no spell list, the cost is the mana of a rank 1 + level/5 spell, matching the
            // rank DefaultBolt would use.
            return Rules.SpellMana(Math.Max(1, 1 + f.FoeLevel / 5));
        }

        private static bool FoeCanCast(FightState f)
        {
            return FoeIsCaster(f) && f.FoeMana >= FoeCastCost(f);
        }

        /// <summary>
        /// Picks a foe spell. With no spells, or none affordable, it offers DefaultBolt only if
        /// mana covers it and otherwise returns null. Below 40% hp it prefers the strongest
        /// affordable heal. Otherwise it takes the strongest offensive spell, then the strongest
        /// affordable spell of any kind.
        /// </summary>
        private static Spell PickFoeSpell(FightState f)
        {
            var all = f.FoeSpells;
            if (all == null || all.Count == 0)
            {
                var boltOnly = DefaultBolt(f.FoeLevel);
                return f.FoeMana >= boltOnly.Mana ? boltOnly : null;
            }
            var affordable = all.Where(s => s != null && s.Mana <= f.FoeMana).ToList();
            if (affordable.Count == 0)
            {
                var boltOnly = DefaultBolt(f.FoeLevel);
                return f.FoeMana >= boltOnly.Mana ? boltOnly : null;
            }
            // Multiplying instead of dividing avoids integer truncation. With max 50 and hp 19,
            // 1900 < 2000 selects the heal path.
            if (f.FoeMaxHp > 0 && f.FoeHp * 100 < f.FoeMaxHp * 40)
            {
                var heal = affordable.Where(s => s.Kind == "heal").OrderByDescending(s => s.Power).FirstOrDefault();
                if (heal != null) return heal;
            }
            var off = affordable.Where(IsOffensiveSpell).OrderByDescending(s => s.Power).FirstOrDefault();
            if (off == null) off = affordable.OrderByDescending(s => s.Power).First();
            return off;
        }

        private static string PickNpcMove(Character c, FightState f)
        {
            // Checks run in a fixed order, and the first match wins. Thresholds use integer
            // division: with max 50, a potion is drunk below 20 hp.
            if (f.FoeHasPotion && f.FoeHp < f.FoeMaxHp * 40 / 100) return "potion";
            // A foe dodges once per fight, only while the player is alive, the foe is under 35% hp
            // and a d100 roll is under 40.
            if (!f.FoeUsedDodge && c.Hp > 0 && f.FoeHp < f.FoeMaxHp * 35 / 100 && Dice.D(100) < 40) return "dodge";
            bool caster = FoeIsCaster(f);
            // Casters never charge or use a heavy blow. A heavy blow also needs the foe above 40%
            // hp.
            if (!caster && !f.FoeUsedCharge && Dice.D(100) < 25) return "charge";
            if (!caster && !f.FoeUsedHeavy && f.FoeHp > f.FoeMaxHp * 40 / 100 && Dice.D(100) < 35) return "heavy";
            // Casting needs enough mana for the cheapest spell and a d100 of 85 or less; otherwise
            // the foe attacks.
            if (FoeCanCast(f) && Dice.D(100) <= 85) return "spell";
            return "attack";
        }

        /// <summary>
        /// An explicit "archery" move wins. A ranged weapon shoots unless the move is heavy, a
        /// magic weapon maps to "magick", and anything else is melee.
        /// </summary>
        private static string StyleOf(string move, MarketItem wpn)
        {
            if (move == "archery") return "archery";
            string cls = Rules.WeaponClass(wpn);
            if (move != "heavy" && cls == "ranged") return "archery";
            if (cls == "magic") return "magick";
            return "melee";
        }

        /// <summary>
        /// Resolves one physical blow in either direction. The steps are: one-shot checks, hit
        /// chance with any pending modifier, damage with multipliers and crit, applying the hit,
        /// then knockback for charges.
        /// </summary>
        private static void Swing(Character c, FightState f, string move, bool fromFoe, System.Text.StringBuilder sb)
        {
            // The foe's style depends only on the move or on FoeWclass being "ranged". The
            // player's style comes from StyleOf and the wielded weapon.
            string style = fromFoe ? (( move == "archery" || f.FoeWclass == "ranged") ? "archery" : "melee") : StyleOf(move, c.Gear?.Weapon);
            // Swings never use the magick mix; a magic weapon strikes with melee stats.
            if (style == "magick") style = "melee";
            bool heavy = move == "heavy";
            bool charge = move == "charge";

            // Heavy and charge flags are set before the hit roll, so a miss still uses up the
            // move.
            if (heavy)
            {
                if (fromFoe) { if (f.FoeUsedHeavy) { sb.Append("the heavy blow is already spent."); return; } f.FoeUsedHeavy = true; }
                else { if (f.UsedHeavy) { sb.Append("your heavy blow is already spent."); return; } f.UsedHeavy = true; }
            }
            if (charge)
            {
                if (fromFoe) { if (f.FoeUsedCharge) { sb.Append("already charged."); return; } f.FoeUsedCharge = true; }
                else { if (f.UsedCharge) { sb.Append("you already charged."); return; } f.UsedCharge = true; }
                // A charge is always melee, even with a ranged weapon.
                style = "melee";
            }

            // a is the attacker and d the defender. Defensive values come from the player's gear
            // when the foe swings, and from the FightState when the player swings.
            var a = fromFoe ? f.FoeStats : c.Stats;
            var d = fromFoe ? c.Stats : f.FoeStats;
            int acc = fromFoe ? f.FoeAccMod : Rules.WeaponAcc(c.Gear?.Weapon);
            int armor = fromFoe ? Rules.PlayerArmor(c) : f.FoeArmor;
            int magRes = fromFoe ? Rules.PlayerMagRes(c) : f.FoeMagRes;
            int evaPen = fromFoe ? Rules.EvasionPenalty(c.Gear?.Armor) : f.FoeEvaPen;

            double hit = style == "archery" ? Rules.ArcheryAcc(a, acc) : Rules.MeleeAcc(a, acc);
            // A heavy blow adds a third of the attacker's Combat + Agility to accuracy.
            if (heavy) hit += (a.Combat + a.Agility) / 3d;

            double ev = Rules.Evasion(d, evaPen, false);
            double chance = Rules.HitChance(hit, ev);

            // The modifier aimed at this attacker is added and then reset to 0, so a dodge or
            // knockback affects only the next swing. For example, a chance of 70 after a held
            // dodge becomes 45.
            if (fromFoe) chance += f.NextYouHitMod; else chance += f.NextFoeHitMod;

            if (fromFoe) f.NextYouHitMod = 0; else f.NextFoeHitMod = 0;

            // Clamped to 15..90 after the modifier, so no swing is certain to hit or to miss.
            if (chance < 15) chance = 15;
            if (chance > 90) chance = 90;
            if (Dice.D(100) > chance)
            {
                sb.Append(heavy ? "heavy swing misses (" : (charge ? "charge misses (" : "misses ("));
                sb.Append(((int)Math.Round(chance)) + "%). " + CombatFlavor.Enemy());
                return;
            }

            // Damage is the attack roll minus half the defender's defence roll, at least 1. Atk 30
            // against NpcDef 18 gives 30 - 9 = 21.
            int dmg = fromFoe
                ? Math.Max(1, NpcAtk(f, style) - Def(c) / 2)
                : Math.Max(1, Atk(c, style) - NpcDef(f) / 2);
            // Heavy multiplies by 1.4 and charge by 1.15. A natural 20 on a d20 multiplies by a
            // further 1.5, so a heavy crit is 2.1.
            double mult = heavy ? 1.4 : (charge ? 1.15 : 1.0);
            bool crit = Dice.D(20) == 20;
            if (crit) mult *= 1.5;

            int maxHp = fromFoe ? c.MaxHp : f.FoeMaxHp;
            int hp = fromFoe ? c.Hp : f.FoeHp;
            // Flags a target under 30% of max hp for ApplyDamage: max 40 with hp 11 gives 1100 <
            // 1200, so the flag is true.
            bool lowHp = maxHp > 0 && hp * 100 < maxHp * 30;
            int final = Rules.ApplyDamage(dmg, dmg, mult, false, armor, magRes, 0, lowHp, maxHp);
            if (fromFoe)
            {
                // While a summon has hp it takes the whole foe blow, and damage beyond its
                // remaining hp does not reach the player.
                if (f.SummonHp > 0)
                {
                    f.SummonHp -= final;
                    sb.Append("strikes the summon for " + final + ".");
                    if (f.SummonHp <= 0) { f.SummonName = ""; sb.Append(" The summon falls."); }
                }
                else
                {
                    c.Hp -= final;
                    sb.Append((style == "archery" ? "looses" : (heavy ? "heavy blow" : (charge ? "charges" : "strikes"))) + " for " + final + (crit ? " (crit)" : "") + ".");
                }
            }
            else
            {
                // Foe hp is not clamped here and can go below 0.
                f.FoeHp -= final;
                sb.Append((style == "archery" ? "arrow" : (heavy ? "heavy steel" : (charge ? "charge" : "steel"))) + " for " + final + (crit ? " (crit)" : "") + ".");
                sb.Append(" " + (style == "archery" ? CombatFlavor.Bow(final) : CombatFlavor.Melee(final)));
            }

            if (charge)
            {
                // Knockback happens only on a hit. Its chance is 30 + (Strength + Constitution)/4,
                // clamped to 15..90, so Strength 14 and Constitution 10 give 36.
                int kb = 30 + (a.Strength + a.Constitution) / 4;
                if (kb < 15) kb = 15;
                if (kb > 90) kb = 90;
                if (Dice.D(100) <= kb)
                {
                    // The penalty goes to the opponent's next Swing; the player's knockback lowers
                    // NextYouHitMod.
                    if (fromFoe) f.NextFoeHitMod -= 20; else f.NextYouHitMod -= 20;
                    sb.Append(" Knockback (" + kb + "%). Next blow from the foe is -20 to hit.");
                }
                else
                {
                    sb.Append(" Knockback fails (" + kb + "%).");
                }
            }
        }

        /// <summary>
        /// Each side may dodge once per fight. The roll is Agility + d20 against 18 + opponent
        /// level/5. Agility 8 against a level 10 foe needs 20, so a d20 of 12 holds. Success gives
        /// -25 to the opponent's next swing and failure gives +10. Both add to any pending modifier
        /// and are used only by Swing.
        /// </summary>
        private static void Dodge(Character c, FightState f, bool fromFoe, System.Text.StringBuilder sb)
        {
            if (fromFoe) { if (f.FoeUsedDodge) { sb.Append("already dodged."); return; } f.FoeUsedDodge = true; }
            else { if (f.UsedDodge) { sb.Append("you already dodged."); return; } f.UsedDodge = true; }
            int agi = fromFoe ? f.FoeStats.Agility : c.Stats.Agility;
            int tn = 18 + (fromFoe ? c.Level : f.FoeLevel) / 5;
            int roll = agi + Dice.D(20);
            if (roll >= tn)
            {
                if (fromFoe) f.NextFoeHitMod -= 25; else f.NextYouHitMod -= 25;
                sb.Append("dodge holds (" + roll + " vs " + tn + "). Next hit against them is -25. " + CombatFlavor.Technique());
            }
            else
            {
                if (fromFoe) f.NextFoeHitMod += 10; else f.NextYouHitMod += 10;
                sb.Append("dodge fails (" + roll + " vs " + tn + "). Next hit against them is +10. " + CombatFlavor.Technique());
            }
        }

        /// <summary>
        /// Runs a player technique or ability; every call here passes fromFoe as false. Mana is
        /// checked and spent only for the player, and the Kind string picks heal, guard or damage.
        /// </summary>
        private static void Form(Character c, FightState f, string name, string kind, int power, int manaCost, bool fromFoe, System.Text.StringBuilder sb)
        {
            if (c.Mana < manaCost && !fromFoe) { sb.Append("not enough mana for " + name + "."); return; }
            if (!fromFoe) c.Mana -= manaCost;
            if (kind == "heal")
            {
                // Heals power + d6, scaled by Rules.HealAmount with the number of heals already
                // taken. The count is then raised, and the result is capped at MaxHp.
                int h = Rules.HealAmount(power + Dice.D(6), c.Stats, f.HealCount);
                f.HealCount++;
                c.Hp = Math.Min(c.MaxHp, c.Hp + h);
                sb.Append(name + " knits you for " + h + ". " + CombatFlavor.Technique());
                return;
            }
            // "def" adds the full power to DefBuff; "buff" also adds half of it to AtkBuff.
            if (kind == "def" || kind == "buff")
            {
                f.DefBuff += power;
                f.AtkBuff += kind == "buff" ? power / 2 : 0;
                sb.Append(name + " steels you. " + CombatFlavor.Technique());
                return;
            }
            // Any other kind deals damage: power + d10 + Combat/4 - NpcDef/3, at least 1. Power 8,
            // a d10 of 5, Combat 12 and NpcDef 15 give 8 + 5 + 3 - 5 = 11.
            int raw = Math.Max(1, power + Dice.D(10) + c.Stats.Combat / 4 - NpcDef(f) / 3);
            int d = Rules.ApplyDamage(raw, raw, 1.0, false, f.FoeArmor, f.FoeMagRes, 0, f.FoeHp * 100 < f.FoeMaxHp * 30, f.FoeMaxHp);
            f.FoeHp -= d;
            sb.Append(name + " lands for " + d + ". " + CombatFlavor.Technique());
        }

        /// <summary>
        /// Casts for either side. The cost comes from the spell, or from its rank when Mana is not
        /// positive. Without enough mana the cast fails and nothing is spent. Mana is spent before
        /// the effect, so a missed spell still costs. The Kind string picks heal, ward, summon,
        /// info or damage.
        /// </summary>
        private static void Cast(Character c, FightState f, Spell sp, bool fromFoe, System.Text.StringBuilder sb)
        {
            if (sp == null) { sb.Append("no word."); return; }
            sb.Append(sp.Name + " — ");
            int cost = sp.Mana > 0 ? sp.Mana : Rules.SpellMana(sp.Rank);
            if (fromFoe)
            {
                if (f.FoeMana < cost) { sb.Append("the word dies."); return; }
                f.FoeMana -= cost;
            }
            else
            {
                if (c.Mana < cost) { sb.Append("the word dies on the tongue. No mana."); return; }
                c.Mana -= cost;
            }
            var a = fromFoe ? f.FoeStats : c.Stats;
            // Heals power + d8 using the caster's stats and heal count, capped at the caster's max
            // hp.
            if (sp.Kind == "heal")
            {
                int h = Rules.HealAmount(sp.Power + Dice.D(8), a, fromFoe ? f.FoeHealCount : f.HealCount);
                if (fromFoe) { f.FoeHealCount++; f.FoeHp = Math.Min(f.FoeMaxHp, f.FoeHp + h); } else { f.HealCount++; c.Hp = Math.Min(c.MaxHp, c.Hp + h); }
                sb.Append("mends " + (fromFoe ? "them" : "you") + " " + h + ". " + CombatFlavor.Spell());
                return;
            }
            if (sp.Kind == "defense" || sp.Kind == "buff")
            {
                // A ward adds half the power to defence; "buff" also adds a third to attack.
                if (fromFoe) { f.FoeDefBuff += sp.Power / 2; f.FoeAtkBuff += sp.Kind == "buff" ? sp.Power / 3 : 0; }
                else { f.DefBuff += sp.Power / 2; f.AtkBuff += sp.Kind == "buff" ? sp.Power / 3 : 0; }
                sb.Append("wards " + (fromFoe ? "them" : "you") + ". " + CombatFlavor.Spell());
                return;
            }
            if (sp.Kind == "summon")
            {
                // A foe's summon only adds a third of the power to its defence. A player's summon
                // becomes an ally with 8 + power hp for 3 + rank/5 rounds: power 6 and rank 7 give
                // 14 hp for 4 rounds.
                if (fromFoe) { sb.Append("a shade stands with them. " + CombatFlavor.Spell()); f.FoeDefBuff += sp.Power / 3; return; }
                f.SummonName = "Called ally"; f.SummonHp = 8 + sp.Power; f.SummonRounds = 3 + sp.Rank / 5;
                sb.Append("something answers (" + f.SummonHp + " hp). " + CombatFlavor.Spell());
                return;
            }
            if (sp.Kind == "info")
            {
                // Adds a quarter of the power to the caster's attack buff.
                if (fromFoe) f.FoeAtkBuff += sp.Power / 4; else f.AtkBuff += sp.Power / 4;
                sb.Append("an opening. " + CombatFlavor.Spell());
                return;
            }
            // Damage spells use spell accuracy against evasion with no armor penalty. Unlike
            // Swing, there is no 15..90 clamp and no pending hit modifier.
            var acc = Rules.SpellAcc(a, 0);
            double d2 = Rules.Evasion(fromFoe ? c.Stats : f.FoeStats, 0, false);
            double chance = Rules.HitChance(acc, d2);
            if (Dice.D(100) > chance) { sb.Append("the working misses (" + (int)Math.Round(chance) + "%). " + CombatFlavor.Spell()); return; }
            // Raw damage is base power + d8 + Magick/4 - a third of the target's defence roll, at
            // least 1. ApplyDamage then runs with the magic flag set.
            int baseP = sp.Power > 0 ? sp.Power : Rules.SpellPower(sp.Rank);
            int raw = fromFoe
                ? Math.Max(1, baseP + Dice.D(8) + a.Magick / 4 - Def(c) / 3)
                : Math.Max(1, baseP + Dice.D(8) + a.Magick / 4 - NpcDef(f) / 3);
            int armor = fromFoe ? Rules.PlayerArmor(c) : f.FoeArmor;
            int magRes = fromFoe ? Rules.PlayerMagRes(c) : f.FoeMagRes;
            int maxHp = fromFoe ? c.MaxHp : f.FoeMaxHp;
            int hp = fromFoe ? c.Hp : f.FoeHp;
            int dmg = Rules.ApplyDamage(raw, raw, 1.0, true, armor, magRes, 0, hp * 100 < maxHp * 30, maxHp);
            // A spell crit multiplies by 1.5 but is capped at 35% of the target's max hp, and never
            // lowers the damage. With max 40 and base 10, that gives min(14, 15) = 14.
            if (Dice.D(20) == 20) dmg = Math.Max(dmg, Math.Min((int)Math.Round(maxHp * 0.35), Math.Max(1, (int)Math.Round(dmg * 1.5))));
            // Foe spells hit the player directly; only Swing checks for a summon.
            if (fromFoe) { c.Hp -= dmg; sb.Append("burns you for " + dmg + ". " + CombatFlavor.Spell()); return; }
            f.FoeHp -= dmg;
            sb.Append("burns them for " + dmg + ". " + CombatFlavor.Spell());
        }

        private static void Drink(Character c, FightState f, bool fromFoe, System.Text.StringBuilder sb)
        {
            // The foe's potion is used up whatever its kind. A heal restores an amount based on
            // the foe's gear rank and max hp. "atk" adds half the potion's power to FoeAtkBuff,
            // and any other kind adds it to FoeDefBuff.
            if (fromFoe)
            {
                f.FoeHasPotion = false;
                if (f.FoePotionKind == "heal")
                {
                    int h = Rules.PotionHeal(WorldGen.GearRank(f.FoeLevel), f.FoeMaxHp);
                    f.FoeHp = Math.Min(f.FoeMaxHp, f.FoeHp + h);
                    sb.Append("drinks and mends " + h + ". " + CombatFlavor.Drink());
                    return;
                }
                if (f.FoePotionKind == "atk") { f.FoeAtkBuff += f.FoePotionPower / 2; sb.Append("drinks fire. " + CombatFlavor.Drink()); return; }
                f.FoeDefBuff += f.FoePotionPower / 2; sb.Append("drinks iron. " + CombatFlavor.Drink());
                return;
            }
            // The player's potion is removed before use, and the same kind mapping applies using
            // the potion's own Rank and Power.
            var p = c.Potion;
            c.Potion = null;
            if (p.Kind == "heal")
            {
                int h = Rules.PotionHeal(p.Rank, c.MaxHp);
                c.Hp = Math.Min(c.MaxHp, c.Hp + h);
                sb.Append("you drink " + p.Name + " and mend " + h + ". " + CombatFlavor.Drink());
                return;
            }
            if (p.Kind == "atk") { f.AtkBuff += p.Power / 2; sb.Append("you drink " + p.Name + ". " + CombatFlavor.Drink()); return; }
            f.DefBuff += p.Power / 2; sb.Append("you drink " + p.Name + ". " + CombatFlavor.Drink());
        }

        /// <summary>
        /// Fills each retainer and clears Fled, so those who fell back in the last fight can act
        /// again.
        /// </summary>
        public static void PrepareRetainers(Character c)
        {
            if (c?.Retainers == null) return;
            foreach (var r in c.Retainers) { Catalogs.FillRetainer(r); r.Fled = false; }
        }

        public static string RetainerSheet(Retainer r)
        {
            if (r == null) return "";
            Catalogs.FillRetainer(r);
            // The HP part is left out when MaxHp is 0 or less, and the shown hp never goes below
            // 0.
            string hp = r.MaxHp <= 0 ? "" : " · HP " + Math.Max(0, r.Hp) + "/" + r.MaxHp;
            string fled = r.Fled ? " · fallen back" : "";
            return r.Name + " the " + r.Role + hp + " · STR " + r.Strength + " CBT " + r.Combat + " PER " + r.Perception + fled;
        }

        /// <summary>
        /// Sends one retainer out of the fight for a Quest turn. The named retainer is used if it
        /// can still act; otherwise the first one that can is used. The turn is spent once a
        /// retainer is found, win or lose.
        /// </summary>
        public static string FallBack(Character c, FightState f, string retainerId)
        {
            if (c.Turns < 1) return "no Quest turns remain. They cannot fall back.";
            if (c.Retainers == null || c.Retainers.Count == 0) return "no one stands with you.";
            foreach (var each in c.Retainers) Catalogs.FillRetainer(each);
            var ret = c.Retainers.FirstOrDefault(x => x.Id == retainerId && !x.Fled && x.Hp > 0)
                     ?? c.Retainers.FirstOrDefault(x => !x.Fled && x.Hp > 0);
            if (ret == null) return "no one left to fall back.";
            c.Turns--;
            int dr = Dice.D(20), df = Dice.D(20);
            // Retainer d20 + Combat + Perception/2 against foe d20 + Combat + Agility/2; ties go
            // to the retainer. Combat 6 and Perception 5 give a bonus of 8.
            int r = dr + ret.Combat + ret.Perception / 2;
            int ff = df + (f.FoeStats?.Combat ?? 0) + (f.FoeStats?.Agility ?? 0) / 2;
            if (r >= ff)
            {
                ret.Fled = true;
                return ret.Name + " falls back (1d20+" + (ret.Combat + ret.Perception / 2) + " = " + r + " vs " + ff + "). They are out until the next fight. This costs your blow and 1 Quest turn (" + c.Turns + " left).";
            }
            // A failed retreat costs d8 + foe Combat/4 hp, at least 1. A retainer brought to 0 is
            // removed from the character's list.
            int dmg = Math.Max(1, Dice.D(8) + Math.Max(0, f.FoeStats?.Combat ?? 0) / 4);
            ret.Hp = Math.Max(0, ret.Hp - dmg);
            if (ret.Hp <= 0)
            {
                c.Retainers.Remove(ret);
                return ret.Name + " tries to fall back and fails (" + r + " vs " + ff + "). The foe cuts them down. Quest turns " + c.Turns + ".";
            }
            return ret.Name + " tries to fall back and fails (" + r + " vs " + ff + "). They take " + dmg + " (" + ret.Hp + "/" + ret.MaxHp + "). Quest turns " + c.Turns + ".";
        }

        /// <summary>
        /// Lets one retainer strike, or returns null when none can act. Attackers rotate by round:
        /// with three able retainers, rounds 1 and 4 both pick the first.
        /// </summary>
        public static string RetainerBlow(Character c, FightState f)
        {
            if (c.Retainers == null || c.Retainers.Count == 0) return null;
            foreach (var r in c.Retainers) Catalogs.FillRetainer(r);
            var warm = c.Retainers.Where(x => !x.Fled && x.Hp > 0).ToList();
            if (warm.Count == 0) return null;
            var ret = warm[(Math.Max(1, f.Round) - 1) % warm.Count];
            // Combat + Strength/2 + d8 - NpcDef/3, at least 1, then physical damage at 0.85.
            int part = Math.Max(1, ret.Combat + ret.Strength / 2 + Dice.D(8) - NpcDef(f) / 3);
            int dmg = Rules.ApplyDamage(part, part, 0.85, false, f.FoeArmor, f.FoeMagRes, 0, f.FoeHp * 100 < f.FoeMaxHp * 30, f.FoeMaxHp);
            f.FoeHp -= dmg;
            var s = ret.Name + " the " + ret.Role + " strikes for " + dmg + ". " + CombatFlavor.Ally();
            // If the foe survives and Dice.NextDouble() is under 0.06, it hits back for d6 +
            // Combat/5. A retainer killed this way is removed.
            if (f.FoeHp > 0 && Dice.NextDouble() < 0.06)
            {
                int rec = Math.Max(1, Dice.D(6) + Math.Max(0, f.FoeStats?.Combat ?? 0) / 5);
                ret.Hp = Math.Max(0, ret.Hp - rec);
                if (ret.Hp <= 0) { c.Retainers.Remove(ret); s += " The return blow kills " + ret.Name + "."; }
                else s += " A return blow wounds " + ret.Name + " (" + ret.Hp + "/" + ret.MaxHp + ").";
            }
            return s;
        }

        /// <summary>
        /// Runs between rounds. Each positive buff drops by 1 toward 0. Summon rounds count down
        /// and clear the summon at 0. Foe mana regains 5% of ManaOf(FoeStats), at least 1, capped
        /// at that value, and only while FoeMana is above 0. A max of 40 regains 2.
        /// </summary>
        public static void TickBuffs(FightState f)
        {
            if (f.AtkBuff > 0) f.AtkBuff = Math.Max(0, f.AtkBuff - 1);
            if (f.DefBuff > 0) f.DefBuff = Math.Max(0, f.DefBuff - 1);
            if (f.FoeAtkBuff > 0) f.FoeAtkBuff = Math.Max(0, f.FoeAtkBuff - 1);
            if (f.FoeDefBuff > 0) f.FoeDefBuff = Math.Max(0, f.FoeDefBuff - 1);
            if (f.SummonRounds > 0)
            {
                f.SummonRounds--;
                if (f.SummonRounds <= 0) { f.SummonName = ""; f.SummonHp = 0; }
            }
            if (f.FoeMana > 0)
            {
                int max = WorldGen.ManaOf(f.FoeStats);
                f.FoeMana = Math.Min(max, f.FoeMana + Math.Max(1, max * 5 / 100));
            }
        }

        public static void TickPlayerRegen(Character c)
        {
            if (c == null) return;
            // Regains 5% of MaxMana, at least 1, capped at MaxMana; MaxMana 30 gives 1.
            c.Mana = Math.Min(c.MaxMana, c.Mana + Math.Max(1, c.MaxMana * 5 / 100));
        }

        /// <summary>
        /// Returns a move name PlayerStrike understands. Casters with an affordable spell cast,
        /// ranged weapons shoot, and everything else attacks, including a character with null
        /// stats. AutoSpell supplies the spell for a "spell" move.
        /// </summary>
        public static string AutoMove(Character c)
        {
            if (c?.Stats == null) return "attack";
            if (Catalogs.IsCaster(c.ClassName) && AutoSpell(c) != null) return "spell";
            if (Rules.WeaponClass(c.Gear?.Weapon) == "ranged") return "archery";
            return "attack";
        }

        /// <summary>
        /// Follows PickFoeSpell's order for the player: a heal below 40% hp, then the strongest
        /// offensive spell, then the strongest of any kind. It has no DefaultBolt fallback and
        /// returns null when nothing is affordable.
        /// </summary>
        public static Spell AutoSpell(Character c)
        {
            if (c?.Spells == null || c.Spells.Count == 0) return null;
            var affordable = c.Spells.Where(s => s != null && s.Mana <= c.Mana).ToList();
            if (affordable.Count == 0) return null;
            if (c.MaxHp > 0 && c.Hp * 100 < c.MaxHp * 40)
            {
                var heal = affordable.Where(s => s.Kind == "heal").OrderByDescending(s => s.Power).FirstOrDefault();
                if (heal != null) return heal;
            }
            var off = affordable.Where(IsOffensiveSpell).OrderByDescending(s => s.Power).FirstOrDefault();
            if (off == null) off = affordable.OrderByDescending(s => s.Power).First();
            return off;
        }
    }
}
