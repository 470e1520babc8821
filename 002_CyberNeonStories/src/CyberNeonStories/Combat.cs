/*
 * Resolves combat for a cyberpunk game with no UI: evasion, damage, armor and hit-bonus formulas,
 * 2d10 initiative, NPC hunt fights and player-versus-player pit duels. NPC fights keep their
 * round-by-round state in a FightState that FightNpc attaches to the character as Fight for the
 * whole fight, because HitMod reads the fight's attack buff through that link. PvP keeps its state
 * in per-character flags such as FightSkip, FightGlitched, FightPowerUsed and FightArmorDrop,
 * which ClearFightBuffs resets when a fight ends. Every attack rolls a Pair of d10s, and a double
 * 10 hits regardless of evasion, ignores armor and forces a mortal check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyberNeonStories
{
    /// <summary>Combat resolution — hunt fights, arena duels, crew blows. No UI.</summary>
    public static class Combat
    {
        /// <summary>
        /// Base evasion is 10 plus Reaction and Awareness plus the defense buff, minus meat strain,
        /// with 4 more taken off when glitched and a floor of 5. Reaction 3, Awareness 2, buff 1,
        /// strain 2 and a glitch give 10+3+2+1-2-4 = 10. Missing stats fall back to a flat 10.
        /// </summary>
        public static int Evasion(Stats s, int defBuff = 0, bool glitched = false, int strain = 0)
        {
            if (s == null) return 10;
            int ev = 10 + s.Reaction + s.Awareness + defBuff - strain;
            if (glitched) ev -= 4;
            return Math.Max(5, ev);
        }

        /// <summary>
        /// Adds the character's standing defense buff to the fight's DefBuff. The character counts
        /// as glitched if either its own flag or the fight's YouGlitched flag is set, and it pays
        /// its current meat strain.
        /// </summary>
        public static int Evasion(Character c, FightState f = null)
        {
            if (c == null) return 10;
            int def = c.CombatDefBuff + (f?.DefBuff ?? 0);
            return Evasion(c.Stats, def, c.FightGlitched || (f != null && f.YouGlitched), WorldGen.MeatStrain(c));
        }

        /// <summary>
        /// NPCs use their own defense buff and glitch flag from the fight state and pay no meat
        /// strain.
        /// </summary>
        public static int NpcEvasion(FightState f)
        {
            if (f?.FoeStats == null) return 10;
            return Evasion(f.FoeStats, f.FoeDefBuff, f.FoeGlitched, 0);
        }

        /// <summary>
        /// Close attacks always use the strike weapon. Ranged attacks use the equipped weapon only
        /// when it is a firearm with positive power, and otherwise fall back to the strike weapon.
        /// The result is never below 1.
        /// </summary>
        public static int WeaponDmg(Character c, bool close = false)
        {
            if (close)
                return Math.Max(1, StrikeWeapon(c).Power);
            var wpn = c?.Gear?.Weapon;
            if (HasGun(c) && wpn != null && wpn.Power > 0)
                return Math.Max(1, wpn.Power);
            return Math.Max(1, StrikeWeapon(c).Power);
        }

        /// <summary>
        /// A weapon counts as melee when its Skill text contains "melee" in any letter case. A null
        /// skill is read as empty.
        /// </summary>
        public static bool IsMeleeWeapon(MarketItem w)
        {
            if (w == null) return false;
            return (w.Skill ?? "").IndexOf("melee", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Falls back to Catalogs.BrassKnuckles() when the character holds no melee weapon with
        /// positive power, so close strikes always have a weapon to read.
        /// </summary>
        public static MarketItem StrikeWeapon(Character c)
        {
            var wpn = c?.Gear?.Weapon;
            if (IsMeleeWeapon(wpn) && wpn.Power > 0) return wpn;
            return Catalogs.BrassKnuckles();
        }

        /// <summary>
        /// Damage reduction is armor power plus defense ware and defense tricks, minus meat strain
        /// and minus the armor drop already inflicted this fight. It is floored at 0, so armor
        /// never adds damage.
        /// </summary>
        public static int ArmorDr(Character c, int drop = 0)
        {
            if (c == null) return 0;
            int dr = (c.Gear?.Armor?.Power ?? 0) + WorldGen.WareBuff(c, "def") + WorldGen.TrickPower(c, "def") - WorldGen.MeatStrain(c) - drop;
            return Math.Max(0, dr);
        }

        /// <summary>
        /// An explicit WeaponPower wins. Otherwise the NPC gets the market weapon for its level's
        /// gear rank plus half its GearPower, using integer division (GearPower 5 adds 2), and at
        /// least 4.
        /// </summary>
        public static int NpcWeapon(HuntNpc n)
        {
            if (n == null) return 6;
            if (n.WeaponPower > 0) return n.WeaponPower;
            return Math.Max(4, WorldGen.MarketWeapon(WorldGen.GearRank(n.Level)) + n.GearPower / 2);
        }

        /// <summary>
        /// Same scheme as NpcWeapon, but with a third of GearPower on top of the market armor for
        /// the gear rank (GearPower 5 adds 1), floored at 0.
        /// </summary>
        public static int NpcArmor(HuntNpc n)
        {
            if (n == null) return 3;
            if (n.ArmorPower > 0) return n.ArmorPower;
            return Math.Max(0, WorldGen.MarketArmor(WorldGen.GearRank(n.Level)) + n.GearPower / 3);
        }

        /// <summary>
        /// Without an explicit WeaponSkill, the NPC fights with its highest of firearms, melee and
        /// unarmed skill. Ties favour firearms first, then melee, so Firearms 4, Melee 4, Unarmed 6
        /// gives unarmed, but 6, 6, 6 gives firearms.
        /// </summary>
        public static string NpcWeaponSkill(HuntNpc n)
        {
            if (n?.Skills == null) return "firearms";
            if (!string.IsNullOrEmpty(n.WeaponSkill)) return n.WeaponSkill;
            int gun = n.Skills.Firearms;
            int melee = n.Skills.MeleeCombat;
            int un = n.Skills.UnarmedCombat;
            if (gun >= melee && gun >= un) return "firearms";
            if (melee >= un) return "melee combat";
            return "unarmed combat";
        }

        /// <summary>
        /// Sums every attack-side modifier for the given skill: attack and reaction ware, skill
        /// ware, hunt buff, standing combat attack buff, attack and hunt tricks, and the current
        /// fight's AtkBuff. The last one counts only while c.Fight is set.
        /// </summary>
        public static int HitMod(Character c, string skill)
        {
            if (c == null) return 0;
            int b = WorldGen.WareBuff(c, "atk") + WorldGen.WareBuff(c, "reaction"), sk = WorldGen.SkillWare(c, skill);
            b += sk;
            b += c.HuntBuff + c.CombatAtkBuff + WorldGen.TrickPower(c, "atk") + WorldGen.TrickPower(c, "hunt");
            if (c.Fight != null) b += c.Fight.AtkBuff;
            return b;
        }

        /// <summary>
        /// Returns the single close-combat skill name that AutoMove, PlayerAct and PcHitPc use for
        /// strikes.
        /// </summary>
        public static string CloseSkill(Character c)
        {
            return "melee combat";
        }

        /// <summary>
        /// True when the equipped weapon's Skill contains "firearm" in any case. A missing
        /// character, gear or weapon gives false.
        /// </summary>
        public static bool HasGun(Character c)
        {
            return (c?.Gear?.Weapon?.Skill ?? "").IndexOf("firearm", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // --- initiative (2d10 + averaged stats) ---

        /// <summary>2d10 plus the average of Reaction and Awareness; ties go to a coin flip.</summary>
        public static InitRoll RollInit(Stats a, Stats b)
        {
            // Missing stats count as 0 on that side.
            return RollInit(a?.Reaction ?? 0, a?.Awareness ?? 0, b?.Reaction ?? 0, b?.Awareness ?? 0);
        }

        public static InitRoll RollInit(Character a, Character b)
        {
            // Passes each character's Stats to the Stats overload.
            return RollInit(a.Stats, b.Stats);
        }

        public static InitRoll RollInit(Character pc, HuntNpc foe)
        {
            // Passes the player's and the NPC's Stats to the Stats overload.
            return RollInit(pc.Stats, foe.Stats);
        }

        public static InitRoll RollInit(Character pc, FightState f)
        {
            // An empty Stats stands in for the foe when the fight holds none, so the foe rolls
            // with no stat bonus.
            return RollInit(pc.Stats, f?.FoeStats ?? new Stats());
        }

        public static InitRoll RollInit(int a1, int a2, int b1, int b2)
        {
            // Each side adds half the sum of its two stats, using integer division. Reaction 5 and
            // Awareness 4 add 4, so a roll of 7+6 scores 17. On a tie, a D(2) result of 1 puts
            // side A first, and Tied is recorded for the round's log line.
            int sa = Pair.Roll().Sum + (a1 + a2) / 2;
            int sb = Pair.Roll().Sum + (b1 + b2) / 2;
            bool tied = sa == sb;
            return new InitRoll
            {
                A = sa,
                B = sb,
                Tied = tied,
                AFirst = tied ? (Dice.D(2) == 1) : (sa > sb)
            };
        }

        // --- NPC Hunt fights: same rolled rounds as pit, both sides ---

        public static FightState FromNpc(HuntNpc n, string kind, string where)
        {
            // A null NPC becomes a default one. Starting HP is current Hp when positive, else
            // MaxHp, and at least 1. FoeMaxHp is raised to at least that value, so a wounded NPC
            // keeps its real maximum.
            n = n ?? new HuntNpc();
            int hp = Math.Max(1, n.Hp > 0 ? n.Hp : n.MaxHp);
            return new FightState
            {
                Kind = kind ?? "",
                Where = where ?? "",
                FoeName = n.Name ?? "Runner",
                FoeHandle = n.Handle ?? "",
                FoeLevel = n.Level,
                FoeHp = hp,
                FoeMaxHp = Math.Max(hp, n.MaxHp),
                FoeStats = n.Stats ?? new Stats(),
                FoeSkills = n.Skills ?? new Skills(),
                FoeWeapon = NpcWeapon(n),
                FoeArmor = NpcArmor(n),
                FoeWeaponSkill = NpcWeaponSkill(n),
                BarrensId = n.Id ?? "",
                Round = 1,
                LastActUtc = DateTime.UtcNow
            };
        }

        /// <summary>Hunt engine starts a fight — mirrors the Underground Arena duel (rolled init, AI turns, NPC answers).</summary>
        public static ActionResult FightNpc(Character pc, HuntNpc foe, string where)
        {
            // The fight is attached to pc.Fight before any round so that HitMod sees stim buffs
            // added to f.AtkBuff. It is detached and all fight buffs are cleared afterwards,
            // whatever the outcome.
            var f = FromNpc(foe, "auto", where);
            string label = string.IsNullOrEmpty(foe.Handle) ? foe.Name : foe.Name + " \"" + foe.Handle + "\"";
            f.Log.Add("You hunt " + label + " (Lvl " + foe.Level + ") through " + where + ".");
            if (pc.CombatAtkBuff > 0 || pc.CombatDefBuff > 0)
                f.Log.Add("Afterglow" + (string.IsNullOrEmpty(pc.CombatBuffFrom) ? "" : " from " + pc.CombatBuffFrom) + " is still in the blood.");
            pc.Fight = f;
            ResolveNpcFight(pc, f, AutoMove(pc));
            pc.Fight = null;
            ClearFightBuffs(pc);
            // Rewards need the foe down and the player still up. When the stale bleed drops both
            // to 0 in the same round, the fight counts as a loss.
            if (f.FoeHp <= 0 && pc.Hp > 0)
            {
                // A level 3 foe gives 28+18 XP plus Dice.Range(4, 18), and 18+15 nuyen plus
                // Dice.Range(0, 24).
                int xp = 28 + foe.Level * 6 + Dice.Range(4, 18);
                int nuy = 18 + foe.Level * 5 + Dice.Range(0, 24);
                pc.Xp += xp;
                pc.Nuyen += nuy;
                pc.PveWins++;
                return ActionResult.Win("Victory", string.Join("\n", f.Log) + "\n" + label + " goes down. +" + xp + " XP, +" + Coin.Format(nuy) + ".", "");
            }
            return ActionResult.Fail(string.Join("\n", f.Log) + "\nYou lose the fight. HP " + pc.Hp + ".");
        }

        /// <summary>
        /// Plays one round. It rolls fresh initiative, lets the winner act, and lets the other side
        /// answer only if both are still standing. Every line goes both to f.Log and to the
        /// returned text for this round. Round advances by one at the end.
        /// </summary>
        public static string PlayRound(Character pc, FightState f, string move)
        {
            var chunks = new StringBuilder();
            // A pending YouSkip consumes the player's whole turn. A crew blow follows the player's
            // action only while the foe still has HP.
            void PlayerSide()
            {
                if (f.YouSkip)
                {
                    f.YouSkip = false;
                    Add(f, chunks, "R" + f.Round + ": You skip. The last blow still has you. " + CombatFlavor.Skip());
                    return;
                }
                string line = PlayerAct(pc, f, move, true);
                Add(f, chunks, line);
                if (f.FoeHp > 0)
                {
                    string extra = CrewBlowNpc(pc, f);
                    if (extra != null) Add(f, chunks, extra);
                }
            }
            // A pending foe skip is consumed only when FoeShouldSkip says its round has come.
            // Acting sets FoeActedThisRound, which later hacks and grenades read to decide whether
            // a skip lands this round or the next.
            void NpcSide()
            {
                if (FoeShouldSkip(f))
                {
                    ClearFoeSkip(f);
                    Add(f, chunks, "R" + f.Round + ": " + f.FoeName + " skips. Chrome or a blast still has them. " + CombatFlavor.Skip());
                    return;
                }
                f.FoeActedThisRound = true;
                Add(f, chunks, NpcAct(pc, f));
            }
            var init = RollInit(pc, f);
            string initLine = init.Line(f.Round, "You", f.FoeName);
            f.Log.Add(initLine);
            chunks.AppendLine(initLine);
            // Reset before either side moves, because ArmFoeSkip relies on this flag to describe
            // the current round only.
            f.FoeActedThisRound = false;
            if (init.AFirst)
            {
                PlayerSide();
                if (pc.Hp > 0 && f.FoeHp > 0) NpcSide();
            }
            else
            {
                NpcSide();
                if (pc.Hp > 0 && f.FoeHp > 0) PlayerSide();
            }
            f.LastActUtc = DateTime.UtcNow;
            f.Round++;
            return chunks.ToString().TrimEnd();
        }

        /// <summary>Picks firearms when a gun is held and shooting rolls at least as well as a close strike, else strike.</summary>
        public static string AutoMove(Character pc)
        {
            // Without a gun the choice is always a strike. With one, Reaction plus Firearms is
            // compared with Strength plus the close skill, and ties go to firearms, so 5+3 against
            // 4+4 shoots.
            if (pc == null) return "strike";
            if (!HasGun(pc)) return "strike";
            int gun = pc.Stats.Reaction + pc.Skills.Firearms;
            int close = pc.Stats.Strength + pc.Skills.Get(CloseSkill(pc));
            return gun >= close ? "firearms" : "strike";
        }

        public static bool IsPowerMove(string move)
        {
            // Trims and lowercases the move, then accepts "power", "powerattack", "power attack"
            // and "chrome" as the one power attack.
            string m = (move ?? "").Trim().ToLowerInvariant();
            return m == "power" || m == "powerattack" || m == "power attack" || m == "chrome";
        }

        /// <summary>Hit bonus for the one power attack — Luck plus Cool, quartered, at least 2.</summary>
        public static int PowerHitBonus(Character c)
        {
            // Luck, Cool, luck and cool ware and cool tricks are summed and quartered with integer
            // division. 6+5+2+0+1 = 14 gives 3, and any total under 8 still gives 2.
            if (c?.Stats == null) return 2;
            int luck = c.Stats.Luck + (c.Skills != null ? c.Skills.Cool : 0);
            luck += WorldGen.WareBuff(c, "luck") + WorldGen.WareBuff(c, "cool") + WorldGen.TrickPower(c, "cool");
            return Math.Max(2, luck / 4);
        }

        /// <summary>Plays rounds until one side falls; past 200 rounds both bleed 1 HP a round.</summary>
        public static void ResolveNpcFight(Character pc, FightState f, string move)
        {
            // Counts rounds. Once 200 have been played, a one-time log line appears and both sides
            // lose 1 HP after every round, so the loop must end even when neither side can land a
            // hit.
            int guard = 0;
            bool stale = false;
            while (pc != null && f != null && pc.Hp > 0 && f.FoeHp > 0)
            {
                PlayRound(pc, f, move ?? "strike");
                guard++;
                if (!stale && guard >= 200)
                {
                    stale = true;
                    f.Log.Add("The rain does not stop. Both of you start to bleed from the wait.");
                }
                if (stale)
                {
                    pc.Hp = Math.Max(0, pc.Hp - 1);
                    f.FoeHp = Math.Max(0, f.FoeHp - 1);
                }
            }
        }

        /// <summary>
        /// Null or empty lines are dropped, so optional results such as a missing crew blow add
        /// nothing.
        /// </summary>
        private static void Add(FightState f, StringBuilder chunks, string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            f.Log.Add(line);
            chunks.AppendLine(line);
        }

        /// <summary>
        /// Resolves one player action against the NPC. Grenade, medical and hack moves branch off
        /// first. Every other move, including unknown text, becomes a firearms shot or a close
        /// strike. The you flag changes only the wording: second person, or the character's name.
        /// </summary>
        public static string PlayerAct(Character pc, FightState f, string move, bool you)
        {
            move = (move ?? "strike").Trim().ToLowerInvariant();
            if (move == "grenade")
                return ThrowGrenade(pc, f, you);
            if (move == "stim" || move == "medkit" || move == "medical")
                return UseMedical(pc, f, you);
            if (move == "hack")
                return CombatHack(pc, f, you);
            bool power = IsPowerMove(move);
            // The power attack is limited to one per fight, tracked on the fight state. It is also
            // marked on the character, which the PvP path checks.
            if (power && f != null && f.PowerUsed)
            {
                if (!you) return "R" + f.Round + ": " + pc.Name + " already spent their power attack.";
                return "R" + f.Round + ": You already spent your power attack this fight.";
            }
            string sk;
            int attr;
            // Shooting happens only for the "firearms" move or for a power attack while holding a
            // gun. Shots use Reaction and strikes use Strength.
            bool shoot = move == "firearms" || (power && HasGun(pc));
            if (shoot)
            {
                sk = "firearms";
                attr = pc.Stats.Reaction;
            }
            else
            {
                sk = CloseSkill(pc);
                attr = pc.Stats.Strength;
            }
            int bonus = power ? PowerHitBonus(pc) : 0;
            if (power && f != null) f.PowerUsed = true;
            if (power) pc.FightPowerUsed = true;
            var roll = Pair.Roll();
            int atk = roll.Sum + attr + pc.Skills.Get(sk) + HitMod(pc, sk) + bonus;
            int eva = NpcEvasion(f);
            // A double 10 hits even when the total is below evasion.
            if (atk < eva && !roll.Crit)
            {
                if (!you) return "R" + f.Round + ": " + pc.Name + " uses " + (power ? "power attack" : move) + " and misses (roll " + atk + " vs " + eva + "). " + CombatFlavor.Miss();
                return "R" + f.Round + ": You " + (power ? "power-attack (+" + bonus + ") and miss" : "miss") + " (roll " + atk + " vs " + eva + "). " + CombatFlavor.Miss();
            }
            int wd = WeaponDmg(pc, !shoot);
            // Foe armor is reduced by any armor drop already inflicted. A critical ignores armor
            // entirely.
            int dr = Math.Max(0, f.FoeArmor - f.FoeArmorDrop);
            bool crit = roll.Crit;
            int dmg = crit ? Math.Max(1, wd) : Math.Max(1, wd - dr);
            f.FoeHp = Math.Max(0, f.FoeHp - dmg);
            string coat = "";
            // The first non-critical hit strips 2 points of foe armor for the rest of the fight.
            // With weapon 8 and armor 5, the first hit deals 3 and the next deals 5.
            if (!crit && f.FoeArmorDrop == 0) { f.FoeArmorDrop = 2; coat = " " + CombatFlavor.Coat(); }
            string hit = power ? CombatFlavor.Power() : CombatFlavor.YourHit(pc, dmg, !shoot);
            string line = you
                ? "R" + f.Round + ": You " + (power ? "power-attack (+" + bonus + ") for " : "hit for ") + dmg + ". " + f.FoeName + " is at " + f.FoeHp + ". " + hit
                : "R" + f.Round + ": " + pc.Name + " uses " + (power ? "power attack" : move) + " for " + dmg + ". " + f.FoeName + " is at " + f.FoeHp + ". " + hit;
            line += coat;
            if (crit)
            {
                line += " Critical — both dice 10. Armor does not count. " + CombatFlavor.CritHit();
                // Only criticals call for a mortal check, which can drop the foe outright.
                string mort = MortalNpc(f, dmg);
                if (!string.IsNullOrEmpty(mort)) line += " " + mort;
            }
            return line;
        }

        private static string MortalNpc(FightState f, int dmg)
        {
            // The foe resists with 2d10 plus Meat against the damage taken. Damage 14 against Meat
            // 3 and a roll of 9 gives 12, which fails and sets FoeHp to 0.
            int meat = f.FoeStats?.Meat ?? 0;
            int chk = Pair.Roll().Sum + meat;
            if (chk >= dmg) return "Mortal check " + chk + " vs " + dmg + ". Chrome holds. " + CombatFlavor.MortalOk();
            f.FoeHp = 0;
            return "Mortal check " + chk + " vs " + dmg + ". Their chrome fries. They drop. " + CombatFlavor.MortalFall();
        }

        public static string NpcAct(Character pc, FightState f)
        {
            // The foe's attribute follows its weapon skill: Reaction for any firearm skill,
            // Strength for anything else. A blank skill is treated as firearms.
            string sk = string.IsNullOrEmpty(f.FoeWeaponSkill) ? "firearms" : f.FoeWeaponSkill;
            int attr = sk.IndexOf("firearm", StringComparison.OrdinalIgnoreCase) >= 0 ? f.FoeStats.Reaction : f.FoeStats.Strength;
            var roll = Pair.Roll();
            int atk = roll.Sum + attr + f.FoeSkills.Get(sk) + f.FoeAtkBuff;
            int eva = Evasion(pc, f);
            if (atk < eva && !roll.Crit) return "R" + f.Round + ": " + f.FoeName + " answers and misses (roll " + atk + " vs " + eva + "). " + CombatFlavor.Miss();
            int wd = Math.Max(1, f.FoeWeapon);
            // Player armor is reduced by the drop the foe has already inflicted. The first
            // non-critical foe hit sets that drop to 2.
            int dr = ArmorDr(pc, f.YourArmorDrop);
            bool crit = roll.Crit;
            int dmg = crit ? wd : Math.Max(1, wd - dr);
            pc.Hp = Math.Max(0, pc.Hp - dmg);
            string coat = "";
            if (!crit && f.YourArmorDrop == 0) { f.YourArmorDrop = 2; coat = " " + CombatFlavor.Coat(); }
            string hit = CombatFlavor.ShotIn(dmg);
            string line = "R" + f.Round + ": " + f.FoeName + " answers for " + dmg + ". You stand at " + pc.Hp + ". " + hit + coat;
            // A foe critical ignores armor and forces the player's mortal check, which can burn
            // out ware or drop the player.
            if (crit)
            {
                line += " Critical — both dice 10. Armor does not count. " + CombatFlavor.CritHit();
                string mort = MortalPc(pc, dmg);
                if (!string.IsNullOrEmpty(mort)) line += " " + mort;
            }
            return line;
        }

        /// <summary>
        /// Shared by NPC and PvP criticals. A check of 2d10 plus Meat at least equal to the damage
        /// holds. On a failure, owned ware takes the loss instead of the character's life: the
        /// piece with the highest MeatCost, then highest Power, is removed. Only with no ware left
        /// does HP go to 0.
        /// </summary>
        public static string MortalPc(Character pc, int dmg)
        {
            int chk = Pair.Roll().Sum + (pc.Stats?.Meat ?? 0);
            if (chk >= dmg) return "Mortal check " + chk + " vs " + dmg + ". You hold. " + CombatFlavor.MortalOk();
            if (pc.Ware != null && pc.Ware.Count > 0)
            {
                var w = pc.Ware.OrderByDescending(x => x.MeatCost).ThenByDescending(x => x.Power).First();
                pc.Ware.Remove(w);
                // Losing ware that buffs "hp" cuts MaxHp by at least 1 point and clamps current HP
                // to the new maximum. MaxHp never falls below 1.
                if (string.Equals(w.Buff, "hp", StringComparison.OrdinalIgnoreCase))
                {
                    int drop = Math.Max(1, w.Power);
                    pc.MaxHp = Math.Max(1, pc.MaxHp - drop);
                    if (pc.Hp > pc.MaxHp) pc.Hp = pc.MaxHp;
                }
                return "Mortal check " + chk + " vs " + dmg + ". " + w.Name + " burns out. " + CombatFlavor.MortalWare();
            }
            pc.Hp = 0;
            return "Mortal check " + chk + " vs " + dmg + ". No spare chrome. You drop. " + CombatFlavor.MortalFall();
        }

        // --- grenade, medical kit and hack ---

        private static string ThrowGrenade(Character pc, FightState f, bool you)
        {
            // The grenade is taken off the belt before the roll, so a miss still uses it up.
            if (pc.Explosive == null)
                return "R" + f.Round + ": " + (you ? "You have no grenade on the belt." : pc.Name + " has no grenade.");

            var g = pc.Explosive;
            pc.Explosive = null;
            var roll = Pair.Roll();
            // Throwing uses Awareness and the Explosives skill plus every attack modifier for
            // "explosives".
            int atk = roll.Sum + pc.Stats.Awareness + pc.Skills.Explosives + HitMod(pc, "explosives");
            int eva = NpcEvasion(f);
            string who = you ? "You" : pc.Name;
            string act = you ? "throw" : "throws";
            if (atk < eva && !roll.Crit)
                return "R" + f.Round + ": " + who + " " + act + " " + g.Name + " and miss" + (you ? "" : "es") + " (roll " + atk + " vs " + eva + "). " + CombatFlavor.GrenadeMiss();

            int dr = Math.Max(0, f.FoeArmor - f.FoeArmorDrop);
            int dmg = roll.Crit ? Math.Max(1, g.Power) : Math.Max(1, g.Power - dr);
            f.FoeHp = Math.Max(0, f.FoeHp - dmg);
            string coat = "";
            if (!roll.Crit && f.FoeArmorDrop == 0) { f.FoeArmorDrop = 2; coat = " " + CombatFlavor.Coat(); }
            string line = "R" + f.Round + ": " + who + " " + act + " " + g.Name + " for " + dmg + ". " + f.FoeName + " is at " + f.FoeHp + ". " + CombatFlavor.Grenade() + coat;
            if (roll.Crit) line += " Critical — both dice 10. Armor does not count. " + CombatFlavor.CritHit();
            // After any hit, the foe makes a Cool check of 2d10 plus Cool and Streetwise against
            // 15. This happens even if the blast already dropped them. A failure arms a skip
            // through ArmFoeSkip.
            int cl = Pair.Roll().Sum + f.FoeSkills.Cool + f.FoeSkills.Streetwise;
            if (cl < 15)
            {
                ArmFoeSkip(f);
                line += " Cool " + cl + " vs 15. They eat the blast and skip the next unused swing. " + CombatFlavor.CoolFail();
            }
            else line += " Cool " + cl + " vs 15. They keep their feet. " + CombatFlavor.CoolHold();
            return line;
        }

        private static string UseMedical(Character pc, FightState f, bool you)
        {
            if (pc.Medical == null)
                return "R" + f.Round + ": " + (you ? "You have no stim or kit on the belt." : pc.Name + " has no kit.");

            // The item is consumed before its effect, so it works once.
            var m = pc.Medical;
            pc.Medical = null;
            string who = you ? "You" : pc.Name;
            // Attack stims add at least 1 to the fight's AtkBuff, which HitMod reads through
            // pc.Fight for the rest of this fight.
            if (string.Equals(m.Buff, "atk", StringComparison.OrdinalIgnoreCase))
            {
                f.AtkBuff += Math.Max(1, m.Power);
                return "R" + f.Round + ": " + who + (you ? " burn " : " burns ") + m.Name + ". Hit +" + m.Power + " for the rest of this fight. " + CombatFlavor.StimHit();
            }
            var roll = Pair.Roll();
            // Healing is Power plus a quarter of Biomed. A biomed roll under 15 halves it, with a
            // minimum of 2. Power 10 and Biomed 8 heal 12, or 6 on a failed roll. HP is capped at
            // MaxHp and the message reports the actual gain.
            int med = roll.Sum + pc.Stats.Intellect + pc.Skills.Biomed + WorldGen.SkillWare(pc, "biomed");
            int heal = m.Power + pc.Skills.Biomed / 4;
            if (med < 15) heal = Math.Max(2, heal / 2);
            int was = pc.Hp;
            pc.Hp = Math.Min(pc.MaxHp, pc.Hp + heal);
            int got = pc.Hp - was;
            return "R" + f.Round + ": " + who + (you ? " spend " : " spends ") + "the pulse on " + m.Name + ". Biomed " + med + " vs 15. +" + got + " HP (" + pc.Hp + "/" + pc.MaxHp + "). " + CombatFlavor.KitHeal();
        }

        private static string CombatHack(Character pc, FightState f, bool you)
        {
            var roll = Pair.Roll();
            // The hacking total adds a quarter of the deck's power when a deck is equipped, at
            // least 1, and subtracts the current DeckHeat. It must reach 10 plus the foe's
            // Intellect and Security.
            int dh = roll.Sum + pc.Stats.Intellect + pc.Skills.Hacking + WorldGen.WareBuff(pc, "hack") + WorldGen.SkillWare(pc, "hacking");
            if (pc.Gear?.Deck != null) dh += Math.Max(1, pc.Gear.Deck.Power / 4);
            dh -= pc.DeckHeat;
            int df = 10 + f.FoeStats.Intellect + f.FoeSkills.Security;
            string who = you ? "You" : pc.Name;
            string aim = you ? "jack at" : "jacks at";
            if (dh < df)
                return "R" + f.Round + ": " + who + " " + aim + " their chrome and miss" + (you ? "" : "es") + " (roll " + dh + " vs " + df + "). " + CombatFlavor.HackMiss();

            // A successful hack arms a foe skip. It also sets FoeGlitched, which costs the foe 4
            // evasion through NpcEvasion for as long as the flag stays set.
            ArmFoeSkip(f);
            f.FoeGlitched = true;
            string when = f.FoeActedThisRound ? "their next swing" : "this swing";
            return "R" + f.Round + ": " + who + " glitch" + (you ? "" : "es") + " their chrome (roll " + dh + " vs " + df + "). They skip " + when + ". Evasion drops. " + CombatFlavor.HackHit();
        }

        private static bool FoeShouldSkip(FightState f)
        {
            if (f == null || !f.FoeSkip) return false;
            // A skip with no start round applies at once. Otherwise it waits until the fight
            // reaches FoeSkipFromRound.
            if (f.FoeSkipFromRound <= 0) return true;
            return f.Round >= f.FoeSkipFromRound;
        }

        private static void ClearFoeSkip(FightState f)
        {
            f.FoeSkip = false;
            f.FoeSkipFromRound = 0;
        }

        private static void ArmFoeSkip(FightState f)
        {
            if (f == null) return;
            f.FoeSkip = true;
            // If the foe already acted this round, the skip moves to the next round so it still
            // costs a real turn. A hack landed in round 4 after the foe's swing sets 5. One landed
            // before the foe's swing sets 4.
            f.FoeSkipFromRound = f.FoeActedThisRound ? f.Round + 1 : f.Round;
        }

        private static string CrewBlowNpc(Character pc, FightState f)
        {
            if (pc.Crew == null || pc.Crew.Count == 0) return null;
            // Every crew member goes through Catalogs.FillCrew before its fields are read.
            foreach (var c in pc.Crew) Catalogs.FillCrew(c);
            // The attacking crew member rotates with the round. With 3 crew, rounds 1, 2 and 3 use
            // indexes 0, 1 and 2, and round 4 comes back to 0.
            var cr = pc.Crew[(Math.Max(1, f.Round) - 1) % pc.Crew.Count];
            int dr = Math.Max(0, f.FoeArmor - f.FoeArmorDrop);
            // Crew blows need no hit roll. Combat, a third of Strength, a quarter of Level and a
            // d8, minus the foe's current armor, deal at least 1.
            int dmg = Math.Max(1, cr.Combat + cr.Strength / 3 + cr.Level / 4 + Dice.D(8) - dr);
            f.FoeHp = Math.Max(0, f.FoeHp - dmg);
            string line = "R" + f.Round + ": " + cr.Name + " the " + cr.Role + " strikes for " + dmg + ". " + CombatFlavor.Ally();
            // Crew can only die on a blow that leaves the foe standing. The dead member is removed
            // from the crew list.
            if (f.FoeHp > 0 && CrewDies(pc)) { pc.Crew.Remove(cr); line += " Your crew " + cr.Name + " dies."; }
            return line;
        }

        private static bool CrewDies(Character pc)
        {
            // The chance of a crew death is 6%, less 1% per point of crew trick power, and never
            // below 2%. Trick power 2 gives 4%, and 5 or more gives 2%.
            double chance = 0.06 - WorldGen.TrickPower(pc, "crew") * 0.01;
            return Dice.NextDouble() < Math.Max(0.02, chance);
        }

        // --- Player vs Player -------------------------------------------------

        public static ActionResult FightPc(Character a, Character b, bool liveRound, string move, int round = 1)
        {
            if (round < 1) round = 1;
            var log = new StringBuilder();
            if (liveRound)
            {
                PcHitPc(a, b, move, round, log, false);
                if (b.Hp <= 0) return FinishPvp(a, b, log);
                return new ActionResult { Ok = true, Text = log.ToString() };
            }
            var init = RollInit(a, b);
            log.AppendLine(init.Line(round, a.Name, b.Name));
            if (init.AFirst)
            {
                PcHitPc(a, b, move, round, log, false);
                if (b.Hp <= 0) return FinishPvp(a, b, log);
                PcHitPc(b, a, AutoMove(b), round, log, true);
                if (a.Hp <= 0) return FinishPvp(b, a, log);
            }
            else
            {
                PcHitPc(b, a, AutoMove(b), round, log, true);
                if (a.Hp <= 0) return FinishPvp(b, a, log);
                PcHitPc(a, b, move, round, log, false);
                if (b.Hp <= 0) return FinishPvp(a, b, log);
            }
            return new ActionResult { Ok = true, Text = log.ToString() };
        }

        public static ActionResult FightPcUntilDone(Character a, Character b)
        {
            var log = new StringBuilder();
            int aw = a.PvpWins, bw = b.PvpWins;
            ActionResult last = null;
            int guard = 0;
            // The loop runs until FinishPvp bumps either PvpWins counter. Each round gets number
            // guard + 1 and its own FightPc log, which is appended here.
            while (a.PvpWins == aw && b.PvpWins == bw)
            {
                last = FightPc(a, b, false, AutoMove(a), guard + 1);
                if (last != null) log.AppendLine(last.Text.Trim());
                // After the 201st round without a winner, the side with less HP loses, and a loses
                // when HP is tied. That FinishPvp writes straight into the combined log.
                if (guard >= 200 && a.PvpWins == aw && b.PvpWins == bw)
                {
                    log.AppendLine("The rain does not stop. Both of you start to bleed from the wait.");
                    last = a.Hp <= b.Hp ? FinishPvp(b, a, log) : FinishPvp(a, b, log);
                    break;
                }
                guard++;
            }
            if (last == null) last = ActionResult.Fail("No blood.");
            // The result's text is replaced by the combined log of every round.
            last.Text = log.ToString();
            return last;
        }

        /// <summary>
        /// Resolves one PvP action using only character fields, with no FightState. A pending
        /// FightSkip consumes the whole turn. Grenades and successful attacks are followed by a
        /// crew blow if the defender is still up. Medical and hack moves get none.
        /// </summary>
        private static void PcHitPc(Character atk, Character def, string move, int round, StringBuilder log, bool instinct)
        {
            move = (move ?? "strike").Trim().ToLowerInvariant();
            if (atk.FightSkip)
            {
                atk.FightSkip = false;
                log.AppendLine("R" + round + ": " + atk.Name + " skips. The last blow still has them. " + CombatFlavor.Skip());
                return;
            }
            if (move == "grenade")
            {
                log.AppendLine(ThrowGrenadePc(atk, def, round, instinct));
                if (def.Hp > 0)
                {
                    string extra = CrewBlowPc(atk, def, round);
                    if (extra != null) log.AppendLine(extra);
                }
                return;
            }
            if (move == "stim" || move == "medkit" || move == "medical")
            {
                log.AppendLine(UseMedicalPc(atk, def, round));
                return;
            }
            if (move == "hack")
            {
                log.AppendLine(HackPc(atk, def, round, instinct));
                return;
            }
            bool power = IsPowerMove(move);
            // The one power attack per fight is tracked only by FightPowerUsed, which
            // ClearFightBuffs resets.
            if (power && atk.FightPowerUsed)
            {
                log.AppendLine("R" + round + ": " + atk.Name + " already spent their power attack this fight.");
                return;
            }
            bool shoot = move == "firearms" || (power && HasGun(atk));
            string sk;
            int attr;
            if (shoot)
            {
                sk = "firearms";
                attr = atk.Stats.Reaction;
            }
            else
            {
                sk = CloseSkill(atk);
                attr = atk.Stats.Strength;
            }
            int bonus = power ? PowerHitBonus(atk) : 0;
            if (power) atk.FightPowerUsed = true;
            var roll = Pair.Roll();
            int f = roll.Sum + attr + atk.Skills.Get(sk) + HitMod(atk, sk) + bonus;
            // The defender's evasion is built from its own standing defense buff, glitch flag and
            // meat strain.
            int ta = Evasion(def.Stats, def.CombatDefBuff, def.FightGlitched, WorldGen.MeatStrain(def));
            if (f < ta && !roll.Crit)
            {
                if (instinct) log.AppendLine("R" + round + ": " + atk.Name + " (absent, acting on chrome) misses (roll " + f + " vs " + ta + "). " + CombatFlavor.Absent());
                else log.AppendLine("R" + round + ": " + atk.Name + " uses " + (power ? "power attack" : move) + " and misses (roll " + f + " vs " + ta + "). " + CombatFlavor.Miss());
                return;
            }
            var w = WeaponDmg(atk, !shoot);
            // PvP armor is reduced by the defender's FightArmorDrop. The first non-critical hit
            // sets it to 2 for the rest of the fight.
            int arm = ArmorDr(def, def.FightArmorDrop);
            bool crit = roll.Crit;
            int final = crit ? Math.Max(1, w) : Math.Max(1, w - arm);
            def.Hp = Math.Max(0, def.Hp - final);
            string coat = "";
            if (!crit && def.FightArmorDrop == 0) { def.FightArmorDrop = 2; coat = " " + CombatFlavor.Coat(); }
            string hit = instinct ? CombatFlavor.Absent() : power ? CombatFlavor.Power() : CombatFlavor.YourHit(atk, final, !shoot);
            string line = instinct
                ? "R" + round + ": " + atk.Name + " (absent, acting on chrome) hits for " + final + ". " + def.Name + " is at " + def.Hp + ". " + hit
                : "R" + round + ": " + atk.Name + " uses " + (power ? "power attack (+" + bonus + ")" : move) + " for " + final + ". " + def.Name + " is at " + def.Hp + ". " + hit;
            line += coat;
            if (crit)
            {
                line += " Critical — both dice 10. Armor does not count. " + CombatFlavor.CritHit();
                // A critical sends the defender into the shared mortal check, which may burn out
                // ware instead of ending the fight.
                string mort = MortalPc(def, final);
                if (!string.IsNullOrEmpty(mort)) line += " " + mort;
            }
            log.AppendLine(line);
            // Crew join only when the defender survives the hit. A miss returns earlier and gets
            // no crew blow.
            if (def.Hp <= 0) return;
            string blow = CrewBlowPc(atk, def, round);
            if (blow != null) log.AppendLine(blow);
        }

        private static string ThrowGrenadePc(Character atk, Character def, int round, bool instinct)
        {
            if (atk.Explosive == null)
                return "R" + round + ": " + atk.Name + " has no grenade on the belt.";

            var g = atk.Explosive;
            // The grenade is consumed before the roll, so a miss still loses it.
            atk.Explosive = null;
            var roll = Pair.Roll();
            int th = roll.Sum + atk.Stats.Awareness + atk.Skills.Explosives + HitMod(atk, "explosives");
            int eva = Evasion(def.Stats, def.CombatDefBuff, def.FightGlitched, WorldGen.MeatStrain(def));
            if (th < eva && !roll.Crit)
                return "R" + round + ": " + atk.Name + " throws " + g.Name + " and misses (roll " + th + " vs " + eva + "). " + CombatFlavor.GrenadeMiss();

            int dr = ArmorDr(def, def.FightArmorDrop);
            int dmg = roll.Crit ? Math.Max(1, g.Power) : Math.Max(1, g.Power - dr);
            def.Hp = Math.Max(0, def.Hp - dmg);
            string coat = "";
            if (!roll.Crit && def.FightArmorDrop == 0) { def.FightArmorDrop = 2; coat = " " + CombatFlavor.Coat(); }
            string line = "R" + round + ": " + atk.Name + " throws " + g.Name + " for " + dmg + ". " + def.Name + " is at " + def.Hp + ". " + CombatFlavor.Grenade() + coat;
            if (roll.Crit) line += " Critical — both dice 10. Armor does not count. " + CombatFlavor.CritHit();
            // A failed Cool check under 15 sets FightSkip directly, costing the defender their
            // next turn with no round timing.
            int cl = Pair.Roll().Sum + def.Skills.Cool + def.Skills.Streetwise;
            if (cl < 15)
            {
                def.FightSkip = true;
                line += " Cool " + cl + " vs 15. They skip the next swing. " + CombatFlavor.CoolFail();
            }
            else line += " Cool " + cl + " vs 15. They keep their feet. " + CombatFlavor.CoolHold();
            return line;
        }

        private static string UseMedicalPc(Character atk, Character def, int round)
        {
            if (atk.Medical == null)
                return "R" + round + ": " + atk.Name + " has no stim or kit on the belt.";

            var m = atk.Medical;
            atk.Medical = null;
            if (string.Equals(m.Buff, "atk", StringComparison.OrdinalIgnoreCase))
            {
                // PvP attack stims go into the standing CombatAtkBuff, which lasts until
                // ClearFightBuffs.
                atk.CombatAtkBuff += Math.Max(1, m.Power);
                return "R" + round + ": " + atk.Name + " burns " + m.Name + ". Hit +" + m.Power + ". " + CombatFlavor.StimHit();
            }
            var roll = Pair.Roll();
            // Unlike the NPC version, the biomed roll here adds no skill ware. Heal size and the
            // halving rule are the same.
            int med = roll.Sum + atk.Stats.Intellect + atk.Skills.Biomed;
            int heal = m.Power + atk.Skills.Biomed / 4;
            if (med < 15) heal = Math.Max(2, heal / 2);
            int was = atk.Hp;
            atk.Hp = Math.Min(atk.MaxHp, atk.Hp + heal);
            int got = atk.Hp - was;
            return "R" + round + ": " + atk.Name + " spends the pulse on " + m.Name + ". Biomed " + med + " vs 15. +" + got + " HP. " + CombatFlavor.KitHeal();
        }

        private static string HackPc(Character atk, Character def, int round, bool instinct)
        {
            var roll = Pair.Roll();
            // Hacking skill ware counts on the defending side here through "security", not on the
            // attacker's hacking.
            int dh = roll.Sum + atk.Stats.Intellect + atk.Skills.Hacking + WorldGen.WareBuff(atk, "hack");
            if (atk.Gear?.Deck != null) dh += Math.Max(1, atk.Gear.Deck.Power / 4);
            dh -= atk.DeckHeat;
            int df = 10 + def.Stats.Intellect + def.Skills.Security + WorldGen.SkillWare(def, "security");
            if (dh < df)
                return "R" + round + ": " + atk.Name + " jacks at " + def.Name + "'s chrome and misses (roll " + dh + " vs " + df + "). " + CombatFlavor.HackMiss();

            // Success makes the defender skip the next swing and stay glitched, losing 4 evasion
            // until ClearFightBuffs.
            def.FightSkip = true;
            def.FightGlitched = true;
            return "R" + round + ": " + atk.Name + " glitches " + def.Name + "'s chrome (roll " + dh + " vs " + df + "). They skip the next swing. " + CombatFlavor.HackHit();
        }

        private static string CrewBlowPc(Character pc, Character foe, int round)
        {
            if (pc.Crew == null || pc.Crew.Count == 0) return null;
            foreach (var c in pc.Crew) Catalogs.FillCrew(c);
            // The attacking crew member rotates by round number in the same way as CrewBlowNpc.
            var cr = pc.Crew[(Math.Max(1, round) - 1) % pc.Crew.Count];
            // Crew damage is reduced by the victim's full ArmorDr, including its FightArmorDrop.
            int dr = ArmorDr(foe, foe.FightArmorDrop);
            int dmg = Math.Max(1, cr.Combat + cr.Strength / 3 + cr.Level / 4 + Dice.D(8) - dr);
            foe.Hp = Math.Max(0, foe.Hp - dmg);
            string line = "R" + round + ": " + cr.Name + " the " + cr.Role + " strikes for " + dmg + ". " + CombatFlavor.Ally();
            if (foe.Hp > 0 && CrewDies(pc)) { pc.Crew.Remove(cr); line += " Your crew " + cr.Name + " dies."; }
            return line;
        }

        public static ActionResult FinishPvp(Character win, Character lose, StringBuilder log)
        {
            // XP is 60 plus 8 per loser level. Cash is a tenth of the loser's nuyen but at least
            // 8, capped by what they hold: 300 gives 30, 50 gives 8, and 5 gives 5.
            int xp = 60 + lose.Level * 8;
            int cash = Math.Min(lose.Nuyen, Math.Max(8, lose.Nuyen / 10));
            lose.Nuyen = Math.Max(0, lose.Nuyen - cash);
            win.Nuyen += cash;
            win.Xp += xp;
            win.PvpWins++;
            lose.PvpLosses++;
            // The loser is left alive at a fifth of MaxHp, at least 1.
            lose.Hp = Math.Max(1, lose.MaxHp / 5);
            // The newest note goes to the front of the loser's inbox.
            lose.Inbox.Insert(0, new InboxNote { Title = "The pit", Body = win.Name + " dropped you in the Underground Arena and walked with " + Coin.Format(cash) + "." });
            log.AppendLine(win.Name + " takes " + Coin.Format(cash) + " and " + xp + " XP. " + lose.Name + " is not dead — they crawl at " + lose.Hp + " HP.");
            ClearFightBuffs(win);
            ClearFightBuffs(lose);
            return ActionResult.Win("The pit claims one", log.ToString(), "");
        }

        /// <summary>
        /// Resets every per-fight field on the character, including the hunt buff and the buff
        /// source label. FightState fields are not touched.
        /// </summary>
        public static void ClearFightBuffs(Character c)
        {
            if (c == null) return;
            c.HuntBuff = 0;
            c.CombatAtkBuff = 0;
            c.CombatDefBuff = 0;
            c.CombatBuffFrom = "";
            c.FightSkip = false;
            c.FightGlitched = false;
            c.FightPowerUsed = false;
            c.FightArmorDrop = 0;
        }

        // --- dice (2d10, double 10 is a crit) ---

        public struct Pair
        {
            /// <summary>
            /// One d10 result per die, each read from Dice.D(10).
            /// </summary>
            public int A, B;
            public int Sum { get { return A + B; } }
            /// <summary>
            /// Only a double 10 counts as critical.
            /// </summary>
            public bool Crit { get { return A == 10 && B == 10; } }
            public static Pair Roll()
            {
                return new Pair { A = Dice.D(10), B = Dice.D(10) };
            }
        }
    }
}
