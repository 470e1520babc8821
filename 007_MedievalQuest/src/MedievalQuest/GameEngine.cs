/*
 * Runs the game rules for one shared world held by a store, and every player action enters through
 * a public method that checks the character, changes its state and returns an ActionResult. Most
 * actions that cost a Quest turn go through Spend, which runs the day's reset, takes the turns and
 * may roll a roadside omen. Fights are held in the character's Fight state and resolved blow by
 * blow in FightMove, and each ends in WinFight on victory or in TempleWipe on collapse. The
 * per-day maze and the market, retainer, spell and technique offers all share the character state,
 * and most changes are persisted through the store's Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MedievalQuest;

public sealed class GameEngine
{
    /// <summary>
    /// Owner of the shared world; every write is made visible to later requests only through its
    /// Save.
    /// </summary>
    private readonly GameStore _store;

    /// <summary>
    /// Live view of the world state; the engine keeps no copy, so any reset inside the store is
    /// seen right away.
    /// </summary>
    public GameState G => _store.State;

    /// <summary>
    /// When false, a collapse does not zero the day's Quest turns or drain Nortazo.
    /// Temple heal and death handling still apply.
    /// </summary>
    public bool SpendQuestTurnsOnWipe { get; set; } = true;

    public GameEngine(GameStore store) { _store = store; }

    /// <summary>
    /// Only a living character counts, so a dead hero's account can swear a new one through Create.
    /// </summary>
    public Character GetByUser(int userId)
    {
        return G.Characters.FirstOrDefault(c => c.UserId == userId && c.Alive);
    }

    public Character Get(int id)
    {
        return G.Characters.FirstOrDefault(c => c.Id == id);
    }

    public ClassKit KitOf(string className)
    {
        return G.ClassKits.FirstOrDefault(k => k.ClassName == className);
    }

    /// <summary>
    /// A character counts as present when seen in the last four minutes by UTC clock; StartPvpFight
    /// uses this to choose a live duel over an automatic one.
    /// </summary>
    public bool Online(Character c)
    {
        return (DateTime.UtcNow - c.LastSeenUtc).TotalMinutes < 4;
    }

    /// <summary>
    /// Called on each visit: rolls the day first so lists exist before use, backfills null lists
    /// from older saves, refreshes retainer fields, then may end a stalled live hunt before saving.
    /// </summary>
    public void Touch(Character c)
    {
        Daily(c);
        if (c.Techniques == null) c.Techniques = new List<Technique>();
        if (c.PendingTechniqueChoices == null) c.PendingTechniqueChoices = new List<Technique>();
        if (c.Retainers == null) c.Retainers = new List<Retainer>();
        foreach (var x in c.Retainers) Catalogs.FillRetainer(x);
        c.LastSeenUtc = DateTime.UtcNow;
        ExpireStalePvp(c);
        _store.Save();
    }

    /// <summary>
    /// The day is judged by the local calendar date, not UTC, so the reset comes at local midnight.
    /// </summary>
    public void Daily(Character c)
    {
        DateTime today = DateTime.Now.Date;
        if (c.LastResetDate.Date != today)
        {
            // A TurnsPerDay of zero or less falls back to 12 turns.
            c.Turns = G.TurnsPerDay > 0 ? G.TurnsPerDay : 12;
            c.LastResetDate = today;
            if (c.StrongholdLevel >= 5)
            {
                // Rent only flows from stronghold level 5 up; each retainer adds 200 plus 8 per
                // Perception, so a retainer with Perception 6 adds 248 copper.
                int rent = StrongholdNames.DailyCopper(c.StrongholdLevel);
                rent += c.Retainers.Sum(r => 200 + r.Perception * 8);
                c.Copper += rent;
                c.Inbox.Insert(0, new InboxNote { Title = "Rents", Body = "The stronghold yields " + Coin.Format(rent) + "." });
            }
            // The benefit date is set on the first controlled district and the break fires on the
            // next, so only one ward pays out per day however many are held.
            foreach (var d in G.Districts.Where(x => x.ControllerId == c.Id))
            {
                if (c.LastDistrictBenefitDate.HasValue && c.LastDistrictBenefitDate.Value.Date == today) break;
                c.LastDistrictBenefitDate = today;
                // Even odds between coin with a little mana (100 to 300 copper, 1 to 4 mana) and
                // XP with a little healing.
                if (Dice.NextDouble() < 0.5)
                {
                    int cop = Dice.Range(2, 6) * 50;
                    c.Copper += cop;
                    c.Mana = Math.Min(c.MaxMana, c.Mana + Dice.Range(1, 4));
                }
                else
                {
                    c.Xp += 8 + c.Level;
                    c.Hp = Math.Min(c.MaxHp, c.Hp + Dice.D(8));
                }
            }
            // From level 10 a 5% chance each day of a hunter or a raid; the date guard keeps it to
            // one per day.
            if (c.Level >= 10 && !(c.LastEncounterDate.HasValue && c.LastEncounterDate.Value.Date == today))
            {
                if (Dice.NextDouble() < 0.05)
                {
                    c.LastEncounterDate = today;
                    Encounter(c);
                }
            }
            if (c.Arena == null) c.Arena = new List<ArenaNpc>();
            // The arena roster is cleared each new day and rebuilt by FillArena just below.
            c.Arena.Clear();
            c.ArenaDate = today;
        }
        // Runs on every call, not just on a new day, so fallen NPCs are replaced whenever the
        // character is touched.
        FillArena(c);
    }

    /// <summary>
    /// Keeps five living arena foes. For levels 1 to 4 at least one foe must be at or below the
    /// hero's level: new NPCs are asked to be lower while none is, and if the roster still ends up
    /// all higher, the highest is swapped for a lower one.
    /// </summary>
    private void FillArena(Character c)
    {
        if (c.Arena == null) c.Arena = new List<ArenaNpc>();
        c.Arena.RemoveAll(n => n.Hp <= 0);
        while (c.Arena.Count < 5)
        {
            bool needsLower = c.Level <= 4 && !c.Arena.Any(n => n.Level <= c.Level);
            c.Arena.Add(WorldGen.MakeArenaNpc(c.Level, needsLower));
        }
        if (c.Level <= 4 && c.Arena.All(n => n.Level > c.Level) && c.Arena.Count > 0)
        {
            c.Arena.Remove(c.Arena.OrderByDescending(n => n.Level).First());
            c.Arena.Add(WorldGen.MakeArenaNpc(c.Level, true));
        }
    }

    /// <summary>
    /// Central turn gate. Order matters: the daily reset must run before the turn count is read,
    /// and a live hunt blocks all turn spending so the duel cannot be left mid-exchange. Returns
    /// null or an omen Win on success, a Fail otherwise.
    /// </summary>
    private ActionResult Spend(Character c, int n)
    {
        Daily(c);
        if (c.Fight != null && c.Fight.LivePvp)
            return ActionResult.Fail("Steel is live. Finish the hunt or wait for them to fall or flee.");
        // Nothing is spent on failure, and the message reports the turns still held.
        if (c.Turns < n) return ActionResult.Fail("No turns remain until tomorrow's bell. " + c.Turns + " left.");
        c.Turns -= n;
        // The omen result rides back to callers, who show it as Flavor next to their own result.
        var r = AfterTurn(c);
        _store.Save();
        return r;
    }

    /// <summary>
    /// A 5% roadside omen after a spent turn, otherwise null. Gear power counts for one eighth:
    /// with Perception 6 and 16 total gear power at level 12 the roll is d10 + 3 + 2 against 11.
    /// </summary>
    private ActionResult AfterTurn(Character c)
    {
        if (Dice.NextDouble() >= 0.05) return null;
        var ev = Dice.Pick(Catalogs.Events);
        int bonus = (c.Gear.Weapon?.Power ?? 0) + (c.Gear.Armor?.Power ?? 0) + (c.Gear.Accessory?.Power ?? 0);
        string stat = string.IsNullOrEmpty(ev.Stat) ? "Perception" : ev.Stat;
        int roll = Dice.D(10) + c.Stats.Get(stat) / 2 + bonus / 8;
        int dc = 8 + c.Level / 4;
        bool won = roll >= dc;
        var sb = new StringBuilder("On the road: " + ev.Name + " (" + stat + " " + roll + " vs " + dc + "). ");
        // Four outcomes: win on a non-bad event pays coin, XP and small chances of a spell or
        // gear; win on a bad event gives 2 XP; a lost good event gives nothing; a lost bad event
        // takes coin and up to 6 HP; a lost neutral event pays half coin, 4 XP and a small wound.
        if (won && ev.Tone != "bad")
        {
            int cop = Coin.Reward(c.Level, roll);
            int xp = 6 + c.Level / 2;
            c.Copper += cop;
            c.Xp += xp;
            sb.Append("Fortune. +" + Coin.Format(cop) + ", +" + xp + " XP.");
            var grim = TryFindSpell(c, 0.03);
            if (grim != null) sb.Append(" A scrap of a grimoire: " + grim.Name + ".");
            var road = TryLootGear(c, 0.08);
            if (!string.IsNullOrEmpty(road)) sb.Append(" " + road);
        }
        else if (won)
        {
            c.Xp += 2;
            sb.Append("You read the omen and step aside. +2 XP.");
        }
        else if (ev.Tone == "good")
        {
            sb.Append("The moment passes. No coin.");
        }
        else if (ev.Tone == "bad")
        {
            // The loss is capped at the purse so copper cannot go negative.
            int cop = Math.Min(c.Copper, Coin.Reward(c.Level, 4));
            int before = c.Hp;
            c.Copper -= cop;
            // Omen wounds floor at 1 HP, so an omen alone never triggers a collapse.
            c.Hp = Math.Max(1, c.Hp - Dice.D(6));
            int dmg = before - c.Hp;
            sb.Append("Ill luck. -" + Coin.Format(cop) + (dmg > 0 ? ", -" + dmg + " HP (now " + c.Hp + ")" : "") + ".");
        }
        else
        {
            // Neutral events that were failed still pay half of the reward for half the roll.
            int cop = Coin.Reward(c.Level, roll / 2);
            int before = c.Hp;
            c.Copper += cop / 2;
            c.Xp += 4;
            c.Hp = Math.Max(1, c.Hp - Dice.Range(1, 4));
            int dmg = before - c.Hp;
            sb.Append("Mixed. +" + Coin.Format(cop / 2) + ", +4 XP" + (dmg > 0 ? ", -" + dmg + " HP (now " + c.Hp + ")" : "") + ".");
            var grim = TryFindSpell(c, 0.02);
            if (grim != null) sb.Append(" A half-burned page: " + grim.Name + ".");
            var road = TryLootGear(c, 0.05);
            if (!string.IsNullOrEmpty(road)) sb.Append(" " + road);
        }
        G.News.Insert(0, new NewsItem { Text = c.Name + ": " + ev.Name + "." });
        return ActionResult.Win("Omen", "", sb.ToString());
    }

    /// <summary>
    /// Rejects a second living hero on the same account before the name, people and calling are
    /// checked; the trimmed name from GateName replaces the raw input.
    /// </summary>
    public ActionResult Create(int userId, string userName, string name, string gender, string race, string className)
    {
        if (GetByUser(userId) != null) return ActionResult.Fail("You already walk this chronicle.");
        var taken = GateName(name, G.Characters.Where(x => x.Alive).Select(x => x.Name), "That name already walks this chronicle.", out name);
        if (taken != null) return taken;
        if (!Catalogs.RaceMods.ContainsKey(race)) return ActionResult.Fail("No such people.");
        if (!Catalogs.Classes.Contains(className)) return ActionResult.Fail("No such calling.");
        var c = WorldGen.NewCharacter(G, userId, userName, name, gender, race, className);
        _store.Save();
        return ActionResult.Win("Sworn", c.Name + ", " + c.Title + " " + c.Race + " " + c.ClassName + ". HP " + c.Hp + ", mana " + c.Mana + ".");
    }

    /// <summary>
    /// Shared name rule: trimmed length 3 to 25, and no case-insensitive clash with the given
    /// names. Returns null when the name passes, with the cleaned name in the out parameter either
    /// way.
    /// </summary>
    internal static ActionResult GateName(string raw, IEnumerable<string> taken, string takenLine, out string name)
    {
        name = (raw ?? "").Trim();
        if (name.Length < 3 || name.Length > 25) return ActionResult.Fail("A name is 3 to 25 characters.");
        // The out parameter cannot be captured by the lambda below, hence the local copy.
        var n = name;
        if (taken != null && taken.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
            return ActionResult.Fail(takenLine);
        return null;
    }

    /// <summary>
    /// A writ costs one turn and rolls 2d10 plus both mission stats plus class, technique, retainer
    /// and gear bonuses against a level-based difficulty.
    /// </summary>
    public ActionResult Quest(Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        var spent = Spend(c, 1);
        // Spend returns null when no omen fired, so only an explicit failure stops the quest.
        if (spent != null && !spent.Ok) return spent;
        var m = Dice.Pick(Catalogs.Missions);
        var kit = KitOf(c.ClassName);
        int classMod = 0;
        // Each class ability whose Quest field matches either mission stat adds half its Power.
        if (kit != null)
        classMod = kit.Abilities.Where(a => string.Equals(a.Quest, m.StatA, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Quest, m.StatB, StringComparison.OrdinalIgnoreCase)).Sum(a => a.Power / 2);
        // Only the three strongest matching techniques count, each for a third of its Power,
        // capped at 12 in total.
        int techMod = c.Techniques == null ? 0 : Math.Min(12, c.Techniques.Where(t =>
            string.Equals(t.Quest, m.StatA, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Quest, m.StatB, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(t => t.Power).Take(3).Sum(t => t.Power / 3));
        int retMod = RetainerQuestBonus(c, m);
        classMod += techMod + retMod;
        // A quest-buff accessory adds its full Power; the weapon adds a quarter of its Power.
        int gear = (c.Gear.Accessory?.Buff == "quest" ? c.Gear.Accessory.Power : 0) + (c.Gear.Weapon?.Power ?? 0) / 4;
        int a = c.Stats.Get(m.StatA); int b = c.Stats.Get(m.StatB);
        int roll = Dice.D(10) + Dice.D(10) + a + b + classMod + gear;
        string tag; int offset;
        MissionBand(c.Level, out tag, out offset);
        // Difficulty grows by 5 per level: at level 3 with a moderate offset of 11 the DC is 11 +
        // 10 + 11 = 32.
        int dc = 11 + 5 * Math.Max(0, c.Level - 1) + offset;
        string text = m.Start + "\n\n" + m.Name + " (" + m.StatA + " + " + m.StatB + ")\n" + m.Doing + "\n\n" +
                      "You roll " + roll + " against " + dc + " (" + tag + ")." +
                      (c.Retainers.Count == 0 ? "" : "\nRetainers +" + retMod + ".");
        if (roll >= dc)
        {
            int xp = 14 + c.Level * 2 + Dice.Range(0, 10);
            // The band offset also sets the copper reward, so harder writs pay more.
            int copper = Coin.Reward(c.Level, offset);
            c.Xp += xp; c.Copper += copper;
            G.News.Insert(0, new NewsItem { Text = c.Name + " fulfills a writ: " + m.Name + "." });
            var gotspell = TryFindSpell(c, 0.04);
            var loot = TryLootGear(c, 0.1);
            _store.Save();
            string spellline = gotspell == null ? "" : "\nA page in the margin: you learn " + gotspell.Name + ".";
            if (!string.IsNullOrEmpty(loot)) spellline += "\n" + loot;
            return ActionResult.Win(m.Name, text + "\n\n" + m.Win + "\n+" + xp + " XP, +" + Coin.Format(copper) + "." + spellline, spent?.Flavor);
        }
        // Failure takes coin capped at the purse, 2 to 8 HP floored at 1, and XP floored at 0.
        int loss = Math.Min(c.Copper, Coin.Reward(c.Level, 2));
        int xploss = 4 + c.Level / 2;
        int hpBefore = c.Hp;
        c.Copper -= loss;
        c.Hp = Math.Max(1, c.Hp - Dice.Range(2, 8));
        c.Xp = Math.Max(0, c.Xp - xploss);
        int dmg = hpBefore - c.Hp;
        string note = "Lost " + Coin.Format(loss) + (dmg > 0 ? ", -" + dmg + " HP (now " + c.Hp + ")" : "") + ", -" + xploss + " XP.";
        // Only a hero left at 1 HP has a 15% chance of collapsing to the temple; otherwise the
        // failure just stands.
        if (c.Hp <= 1 && Dice.NextDouble() < 0.15)
        {
            return TempleWipe(c, text + "\n\n" + m.Lose + "\nThe road drops you. " + note);
        }
        _store.Save();
        // Returned with Ok false but with the full story, unlike the bare Fail helper.
        return new ActionResult { Ok = false, Title = m.Name, Text = text + "\n\n" + m.Lose + "\n" + note, Flavor = spent?.Flavor };
    }

    /// <summary>
    /// Picks the writ band. Levels 1 to 10 shift easy odds from 80% at level 1 down to 25% at level
    /// 10; levels 11 to 30 raise challenging odds from 12% to 40%; 31 to 70 split evenly; above 70
    /// challenging is 65%.
    /// </summary>
    private static void MissionBand(int level, out string tag, out int offset)
    {
        double r = Dice.NextDouble();
        int bucket;
        if (level <= 10) { double mix = (level - 1) / 9.0; bucket = r < 0.80 - mix * 0.55 ? 0 : 1; }
        else if (level <= 30) bucket = r < 0.12 + (level - 11) / 19.0 * 0.28 ? 2 : 1;
        else if (level <= 70) bucket = r < 0.50 ? 1 : 2;
        else bucket = r < 0.35 ? 1 : 2;
        // Offsets: easy 7 to 9, moderate 10 to 12, challenging 13 to 16.
        if (bucket == 0) { tag = "somewhat easy"; offset = 6 + Dice.D(3); }
        else if (bucket == 1) { tag = "moderate"; offset = 9 + Dice.D(3); }
        else { tag = "challenging"; offset = 12 + Dice.D(4); }
    }

    /// <summary>
    /// An arena bout costs a turn only once the named NPC is found on today's roster.
    /// </summary>
    public ActionResult StartArena(Character c, string npcId)
    {
        if (c.Fight != null) return ActionResult.Fail("You are already in a fight.");
        var npc = (c.Arena ?? new List<ArenaNpc>()).FirstOrDefault(x => x.Id == npcId);
        if (npc == null) return ActionResult.Fail("They have already fallen or fled.");
        var spent = Spend(c, 1);
        if (spent != null && !spent.Ok) return spent;
        BeginFight(c, Combat.FromArena(npc));
        _store.Save();
        return ActionResult.Win("The sand", npc.SandLine() + " (Lvl " + npc.Level + "). Choose your blow.", spent?.Flavor);
    }

    /// <summary>
    /// Two paths: a live hunt plays one side's blow and hands the turn over; every other fight
    /// plays a whole round, with initiative deciding who strikes first.
    /// </summary>
    public ActionResult FightMove(Character c, string move, string extra)
    {
        var f = c.Fight;
        if (f == null) return ActionResult.Fail("No one stands against you.");
        // In a live hunt only the character named by WhoseId may act.
        if (f.LivePvp && f.WhoseId != c.Id) return ActionResult.Fail("Wait your turn in the dust.");
        Ability ab = null;
        Spell sp = null;
        Technique tech = null;
        // The extra argument names the chosen ability, spell or technique; spells and techniques
        // match by Id or Name, abilities by Name.
        if (move == "ability") ab = KitOf(c.ClassName)?.Abilities.FirstOrDefault(x => x.Name == extra);
        if (move == "spell")
            sp = c.Spells.FirstOrDefault(x => x.Id == extra || x.Name == extra);
        if (move == "technique" && c.Techniques != null)
            tech = c.Techniques.FirstOrDefault(x => x.Id == extra || x.Name == extra);
        if (f.LivePvp)
        {
            string line = Combat.PlayerStrike(c, f, move, ab, sp, tech, extra);
            f.Log.Add(line);
            // Retainers strike only if the foe still stands and the hero did not fall back.
            if (f.FoeHp > 0 && !IsFallBack(move))
            {
                string ret = Combat.RetainerBlow(c, f);
                if (ret != null) { f.Log.Add(ret); line += "\n" + ret; }
            }
            f.LastActUtc = DateTime.UtcNow;
            // The foe's HP is mirrored to their character before WinFight clears the fights.
            if (f.FoeHp <= 0)
            {
                MirrorLive(c, line, f);
                return WinFight(c, f);
            }
            MirrorLive(c, line, f);
            _store.Save();
            return ActionResult.Win("Your blow", line);
        }
        var chunks = new List<string>();

        // The player's blow plus any retainer blow, logged to the fight and to this round's reply.
        void Land()
        {
            string hit = Combat.PlayerStrike(c, f, move, ab, sp, tech, extra);
            f.Log.Add(hit);
            chunks.Add(hit);
            if (f.FoeHp > 0 && !IsFallBack(move))
            {
                string ret = Combat.RetainerBlow(c, f);
                if (ret != null) { f.Log.Add(ret); chunks.Add(ret); }
            }
        }

        void Counter()
        {
            string blow = Combat.NpcStrike(c, f);
            f.Log.Add(blow);
            chunks.Add(blow);
        }

        var init = Combat.RollInit(c, f);
        string rounds = init.Line(f.Round, "You", f.FoeName);
        f.Log.Add(rounds);
        chunks.Add(rounds);
        // When the foe strikes first, the hero answers only if still standing.
        if (init.AFirst)
        {
            Land();
            if (f.FoeHp > 0) Counter();
        }
        else
        {
            Counter();
            if (c.Hp > 0 && f.FoeHp > 0) Land();
        }
        f.LastActUtc = DateTime.UtcNow;
        string text = string.Join("\n", chunks);
        // Victory is checked before buffs and regen tick, so a winning round does not advance
        // them.
        if (f.FoeHp <= 0) return WinFight(c, f);
        Combat.TickBuffs(f);
        Combat.TickPlayerRegen(c);
        f.Round++;
        // Falling in a fight sends the hero to the temple with the last eight log lines.
        if (c.Hp <= 0) return TempleWipe(c, LastLines(f.Log, 8) + "\nYou fall in the fight.");
        _store.Save();
        return ActionResult.Win("Clash", text);
    }

    /// <summary>
    /// Accepts either spelling, trimmed and case-insensitive.
    /// </summary>
    private static bool IsFallBack(string move)
    {
        string m = (move ?? "").Trim().ToLowerInvariant();
        return m == "fallback" || m == "fall back";
    }

    /// <summary>
    /// Pushes a live blow to the other side: copies the foe's HP to their character, hands the turn
    /// to them, copies the hero's HP into their fight and adds the line with "You:" replaced by the
    /// hero's name.
    /// </summary>
    private void MirrorLive(Character c, string line, FightState f)
    {
        var foe = Get(f.FoeCharacterId);
        if (foe != null) foe.Hp = Math.Max(0, f.FoeHp);
        f.WhoseId = f.FoeCharacterId;
        if (foe?.Fight == null) return;
        foe.Fight.FoeHp = c.Hp;
        foe.Fight.WhoseId = f.FoeCharacterId;
        foe.Fight.LastActUtc = f.LastActUtc;
        // After this replacement the mirrored line no longer starts with "R<round> You:", so the
        // check below only finds lines the foe wrote for themselves this round.
        string relabel = line.Replace(" You:", " " + c.Name + ":");
        foe.Fight.Log.Add(relabel);
        // If the foe has already acted this round, both fights tick buffs, move to the next round
        // and share a fresh initiative winner, who acts first.
        if (foe.Fight.Log.Any(x => x.StartsWith("R" + f.Round + " You:")))
        {
            Combat.TickBuffs(f);
            Combat.TickBuffs(foe.Fight);
            f.Round++;
            foe.Fight.Round++;
            var init = Combat.RollInit(c, foe);
            int who = init.WinnerId(c.Id, foe.Id);
            f.WhoseId = who;
            foe.Fight.WhoseId = who;
            string openLine = init.Line(f.Round, c.Name, foe.Name);
            f.Log.Add(openLine);
            foe.Fight.Log.Add(openLine);
        }
    }

    /// <summary>
    /// Retainers are readied before the fight is attached, so their first blow sees prepared state.
    /// </summary>
    private void BeginFight(Character c, FightState f)
    {
        Combat.PrepareRetainers(c);
        c.Fight = f;
    }

    /// <summary>
    /// Refills each retainer's fields, then restores full HP and returns any who fled.
    /// </summary>
    private static void MendRetainers(Character c)
    {
        if (c?.Retainers == null) return;
        foreach (var r in c.Retainers)
        {
            Catalogs.FillRetainer(r);
            r.Hp = r.MaxHp;
            r.Fled = false;
        }
    }

    /// <summary>
    /// Victory pays 20 + 3 per foe level + 0 to 12 XP and a level-6 reward, then applies
    /// kind-specific effects and clears the fight.
    /// </summary>
    private ActionResult WinFight(Character c, FightState f)
    {
        int xp = 20 + f.FoeLevel * 3 + Dice.Range(0, 12);
        int cop = Coin.Reward(f.FoeLevel, 6);
        c.Xp += xp;
        c.Copper += cop;
        c.PveWins++;
        string text = LastLines(f.Log, 10) + "\n" + f.FoeName + " falls. +" + xp + " XP, +" + Coin.Format(cop) + ".";
        if (f.Kind == "arena" && !string.IsNullOrEmpty(f.ArenaId))
        {
            if (c.Arena == null) c.Arena = new List<ArenaNpc>();
            // The beaten NPC is swapped for a fresh one, and FillArena then restores the roster's
            // rules.
            c.Arena.RemoveAll(x => x.Id == f.ArenaId);
            c.Arena.Add(WorldGen.MakeArenaNpc(c.Level, false));
            FillArena(c);
            G.News.Insert(0, new NewsItem { Text = c.Name + " fells " + f.FoeName + " in the arena." });
        }
        if (f.Kind == "district")
        {
            var d = G.Districts.FirstOrDefault(x => x.Id == f.DistrictId);
            if (d != null) Claim(c, d);
        }
        if (f.Kind == "pvp")
        {
            // A hunt victory counts as PvP, not PvE, undoing the increment above.
            c.PveWins--;
            c.PvpWins++;
            var foe = Get(f.FoeCharacterId);
            if (foe != null)
            {
                foe.PvpLosses++;
                // Takes 5% to 12% of the loser's copper by integer division, so a purse of 150 at
                // 10% yields 15.
                int take = Math.Max(0, foe.Copper * Dice.Range(5, 12) / 100);
                foe.Copper -= take;
                c.Copper += take;
                foe.Inbox.Insert(0, new InboxNote { Title = "You were hunted", Body = c.Name + " defeated you. -" + Coin.Format(take) });
                G.News.Insert(0, new NewsItem { Text = c.Name + " defeated " + foe.Name + " in the hunt." });
                LedgerInk.Write(G, "pvp", c.UserId, c.Name, foe.UserId, "u" + foe.UserId, foe.Name);
                foe.Fight = null;
                text += "\nTook " + Coin.Format(take) + " from " + foe.Name + ".";
            }
        }
        if (f.Kind == "dungeon")
        {
            // Uses the fight's own room index when set, otherwise the room the hero stands in.
            var room = c.Dungeon?.FirstOrDefault(x => x.Index == (f.RoomIndex > 0 ? f.RoomIndex : c.DungeonHere));
            if (room != null) { room.NpcDead = true; room.Done = true; room.Kind = "monster"; room.Result = f.FoeName + " fell here."; MaybeMazeBonus(c, room); }
        }
        // Hunts drop no gear; road encounters have 12% loot odds, other fights 8%.
        if (f.Kind != "pvp")
        {
            var loot = TryLootGear(c, f.Kind == "encounter" ? 0.12 : 0.08);
            if (!string.IsNullOrEmpty(loot)) text += "\n" + loot;
        }
        c.Fight = null;
        _store.Save();
        return ActionResult.Win("Victory", text);
    }

    /// <summary>
    /// Handles a collapse without death: clears the fight, pulls the hero out of the maze, may zero
    /// the day's turns and revives at 30% of max HP (at least 1), so a MaxHp of 47 comes back at
    /// 14.
    /// </summary>
    private ActionResult TempleWipe(Character c, string log)
    {
        c.Fight = null;
        c.DungeonHere = 0;
        bool nortazoOff = false;
        string road;
        if (SpendQuestTurnsOnWipe)
        {
            c.Turns = 0;
            // Turns on the Nortazo road are drained only when Quest turns are also zeroed.
            nortazoOff = _store.DrainNortazoTurns(c.Id);
            road = "The rest of this day's Quest turns are spent. You have 0 Quest turns left." + (nortazoOff ? " The Nortazo road is closed until tomorrow as well." : "");
        }
        else
        {
            road = "Your Quest turns remain. The road's turns for this day are spent.";
        }
        c.Hp = Math.Max(1, c.MaxHp * 30 / 100);
        // Mana halves by integer division, so 7 becomes 3.
        c.Mana = Math.Max(0, c.Mana / 2);
        // A collapse has a 20% chance of costing one retainer.
        var lost = MaybeLoseRetainer(c, 0.2);
        string say = lost == null ? "" : "\nYour retainer " + lost.Name + " died carrying you to the temple. You lived. They did not.";
        G.News.Insert(0, new NewsItem { Text = c.Name + " is carried to the Temple of Nyrdriyth." });
        c.Inbox.Insert(0, new InboxNote { Title = "Temple of Nyrdriyth", Body = "You collapsed and were carried here. The priests revived you. " + road + say });
        _store.Save();
        return new ActionResult
        {
            Ok = false,
            Title = "Carried to Nyrdriyth",
            Text = (string.IsNullOrEmpty(log) ? "" : log.Trim() + "\n\n") +
                   "You collapsed. You are not dead.\nThe Temple of Nyrdriyth revived you at " + c.Hp + " HP (about a third of your blood).\n" +
                   road + say
        };
    }

    /// <summary>
    /// A live hunt idle for more than three minutes is forfeited by the side whose turn it was; if
    /// that character is gone or out of the fight, the caller forfeits instead.
    /// </summary>
    private void ExpireStalePvp(Character c)
    {
        var f = c.Fight;
        if (f == null || !f.LivePvp) return;
        if ((DateTime.UtcNow - f.LastActUtc).TotalMinutes <= 3) return;
        var slow = Get(f.WhoseId) ?? c;
        if (slow.Fight == null) slow = c;
        ForfeitPvp(slow, "They wandered off. The sand claims them.");
    }

    /// <summary>
    /// The loser takes a loss and is capped at 30% of max HP but never raised; the foe gets the win
    /// and the ledger entry, and both fights are cleared.
    /// </summary>
    private void ForfeitPvp(Character loser, string why)
    {
        var f = loser.Fight;
        if (f == null) return;
        var foe = Get(f.FoeCharacterId);
        loser.PvpLosses++;
        loser.Hp = Math.Max(1, Math.Min(loser.Hp, loser.MaxHp * 30 / 100));
        loser.Fight = null;
        loser.Inbox.Insert(0, new InboxNote { Title = "You fled", Body = why });
        if (foe != null)
        {
            foe.PvpWins++;
            foe.Fight = null;
            LedgerInk.Write(G, "pvp", foe.UserId, foe.Name, loser.UserId, "u" + loser.UserId, loser.Name);
            foe.Inbox.Insert(0, new InboxNote { Title = "They fled", Body = loser.Name + " left the field. " + why });
        }
        G.News.Insert(0, new NewsItem { Text = loser.Name + " fled a hunt. " + why });
    }

    /// <summary>
    /// Returns a Fail while any fight is active, or null when the hero is free.
    /// </summary>
    private ActionResult BusyFight(Character c) {
        return c.Fight == null ? null : ActionResult.Fail("Finish the fight in front of you.");
    }

    public ActionResult BuyStronghold(Character c)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        // Level 10 is the top stronghold; the next level's name comes from a zero-based names
        // list.
        if (c.StrongholdLevel >= 10) return ActionResult.Fail("The Royal Cathedral is already yours.");
        int next = c.StrongholdLevel + 1;
        int cost = StrongholdNames.Cost(next);
        if (c.Copper < cost) return ActionResult.Fail("The " + StrongholdNames.Names[next - 1] + " wants " + Coin.Format(cost) + ".");
        c.Copper -= cost;
        c.StrongholdLevel = next;
        G.News.Insert(0, new NewsItem { Text = c.Name + " claims a " + StrongholdNames.Names[next - 1] + "." });
        _store.Save();
        return ActionResult.Win("Stronghold", "You now keep the " + StrongholdNames.Names[next - 1] + " (level " + next + ").");
    }

    /// <summary>
    /// Chirurgeon rest for stronghold holders: twice the missing HP with a floor of 50, so 30
    /// missing costs 100 and 80 missing costs 160.
    /// </summary>
    public ActionResult Heal(Character c)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        if (c.StrongholdLevel < 1) return ActionResult.Fail("You need a stronghold of your own first. Buy a Timber Lean-to (" + Coin.Format(StrongholdNames.Cost(1)) + ").");
        // The price depends only on missing HP, not mana, and is set before the whole-check.
        int need = Math.Max(50, c.MaxHp - c.Hp) * 2;
        if (c.Hp >= c.MaxHp) return ActionResult.Fail("You are already whole.");
        if (c.Copper < need) return ActionResult.Fail("The chirurgeon wants " + Coin.Format(need) + ".");
        c.Copper -= need; c.Hp = c.MaxHp; c.Mana = c.MaxMana;
        MendRetainers(c);
        _store.Save();
        return ActionResult.Win("Rest", "Bandages, broth, and a closed door. HP and mana restored. Paid " + Coin.Format(need) + ".");
    }

    /// <summary>Cheap chirurgeon: one Quest turn, spend steel, partial mend without XP or a level rise.</summary>
    public ActionResult InnRest(Character c)
    {
        // Only for heroes with no stronghold: restores half of missing HP and mana for a turn and
        // coin. HP 20/60 and mana 4/10 gives +20 HP and +3 mana for max(100, 23) = 100.
        var busy = BusyFight(c); if (busy != null) return busy;
        if (c.StrongholdLevel >= 1) return ActionResult.Fail("You keep a hall. Rest with the chirurgeon.");
        if (c.Hp >= c.MaxHp && c.Mana >= c.MaxMana) return ActionResult.Fail("You are already whole.");
        // Missing HP is floored at 1 so the half is at least 1 HP whenever the call proceeds.
        int hpNeed = Math.Max(1, c.MaxHp - c.Hp);
        int manaNeed = Math.Max(0, c.MaxMana - c.Mana);
        int halfHp = Math.Max(1, hpNeed / 2);
        int halfMana = Math.Max(0, manaNeed / 2);
        int cost = Math.Max(100, halfHp + halfMana);
        // Coin is checked before the turn is spent, so a poor hero keeps the turn.
        if (c.Copper < cost) return ActionResult.Fail("A pallet by the hearth wants " + Coin.Format(cost) + ".");
        var spent = Spend(c, 1);
        if (spent != null && !spent.Ok) return spent;
        // An ill omen on that turn may have taken coin, so the purse never goes below zero.
        c.Copper = Math.Max(0, c.Copper - cost);
        int beforeHp = c.Hp, beforeMana = c.Mana;
        c.Hp = Math.Min(c.MaxHp, c.Hp + halfHp);
        c.Mana = Math.Min(c.MaxMana, c.Mana + halfMana);
        _store.Save();
        return ActionResult.Win("Pallet", "Straw, a blanket, and a closed eye. +" + (c.Hp - beforeHp) + " HP (now " + c.Hp + "), +" + (c.Mana - beforeMana) + " mana (now " + c.Mana + "). Paid " + Coin.Format(cost) + ". Worse than a chirurgeon; no XP spent.", spent?.Flavor);
    }

    /// <summary>Price of paying Nyrdriyth to seal every wound: no steel, no turn, still an offering.</summary>
    public static int TempleHealCost(Character c)
    {
        // Price per missing point of HP or mana is 2 + level/4, with a 200 floor: level 20 with
        // 100 missing costs 700; level 10 with 50 missing costs 200.
        int hurt = Math.Max(0, c.MaxHp - c.Hp) + Math.Max(0, c.MaxMana - c.Mana);
        int per = 2 + Math.Max(1, c.Level) / 4;
        return Math.Max(200, hurt * per);
    }

    /// <summary>Pay the priests. Full flesh and mana, retainers mended. Not a Quest turn, not through the road gate.</summary>
    public ActionResult TempleHeal(Character c)
    {
        // No turn is spent, so this works even after the day's turns are gone.
        var busy = BusyFight(c); if (busy != null) return busy;
        if (c.Hp >= c.MaxHp && c.Mana >= c.MaxMana) return ActionResult.Fail("You are already whole.");
        int cost = TempleHealCost(c);
        if (c.Copper < cost) return ActionResult.Fail("The priests want " + Coin.Format(cost) + ".");
        c.Copper -= cost; c.Hp = c.MaxHp; c.Mana = c.MaxMana;
        MendRetainers(c);
        _store.Save();
        return ActionResult.Win("Blessing", "Incense, a hand on the brow, and the wound forgets its name. HP and mana restored. Paid " + Coin.Format(cost) + ".");
    }

    /// <summary>
    /// Spends the XP for the next level, grants the level's gains through WorldGen.GrantLevel, and
    /// on each fifth level offers a caster three spells or a martial calling three techniques.
    /// </summary>
    public ActionResult LevelUp(Character c)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        if (c.StrongholdLevel < 1) return ActionResult.Fail("You need a stronghold of your own first. Buy a Timber Lean-to (" + Coin.Format(StrongholdNames.Cost(1)) + "), then spend XP.");
        if (c.Level >= 100) return ActionResult.Fail("Imperator. There is no higher chair.");
        int need = Titles.XpToNext(c.Level);
        // Only the exact cost is taken, so spare XP carries over.
        if (c.Xp < need)
            return ActionResult.Fail("Need " + need + " XP to rise. You have " + c.Xp + ".");
        int oldLevel = c.Level;
        string oldTitle = c.Title;
        int oldHp = c.MaxHp, oldMana = c.MaxMana;
        c.Xp -= need; c.Level++;
        var change = WorldGen.GrantLevel(c, out var pick);
        G.News.Insert(0, new NewsItem { Text = c.Name + " rises to " + c.Title + " (Level " + c.Level + ")." });
        string gift = "";
        if (c.Level % 5 == 0)
        {
            if (Catalogs.IsCaster(c.ClassName)) { OfferTitleSpells(c); gift = "A new circle is open. Learn one of the three spells below. The others are lost."; }
            else if (Catalogs.IsMartial(c.ClassName)) { OfferTitleTechniques(c); gift = "A new circle of forms is open. Learn one of the three below. The others are lost."; }
        }
        // Stores the rise so a later stat spend can update the same summary shown to the player.
        c.LastRise = new LevelRise
        {
            OldLevel = oldLevel, NewLevel = c.Level, OldTitle = oldTitle, NewTitle = c.Title,
            XpSpent = need, XpLeft = c.Xp, NextXp = Titles.XpToNext(c.Level),
            Stats = pick, HpBefore = oldHp, HpAfter = c.MaxHp, ManaBefore = oldMana, ManaAfter = c.MaxMana,
            Gift = gift
        };
        _store.Save();
        // Lists each granted stat as "+gain name" after the level line.
        string bits = pick == null || pick.Count == 0 ? "" : " " + string.Join(", ", pick.Select(x => "+" + x.Gain + " " + x.Name)) + ".";
        return ActionResult.Win("Ascension", "Level " + oldLevel + " → " + c.Level + " — " + c.Title + "." + bits + " HP +" + change + ".");
    }

    /// <summary>One point on one number you choose. Recomputes caps with Rules.FillVitals.</summary>
    public ActionResult SpendStat(Character c, string name)
    {
        // Attributes and skills draw on separate point pools; the name match is case-insensitive.
        var busy = BusyFight(c); if (busy != null) return busy;
        if (c.Stats == null) return ActionResult.Fail("No sheet.");
        bool isAttr = StatNames.Attributes.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        bool isSkill = StatNames.Skills.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (!isAttr && !isSkill) return ActionResult.Fail("That is not a number on the sheet.");
        if (isAttr) { if (c.UnspentAttr < 1) return ActionResult.Fail("No attribute points left to spend."); c.UnspentAttr--; }
        else { if (c.UnspentSkill < 1) return ActionResult.Fail("No skill points left to spend."); c.UnspentSkill--; }
        int before = c.Stats.Get(name);
        c.Stats.Add(name, 1);
        // Max HP and mana are recomputed after the point lands, so they reflect the new number.
        Rules.FillVitals(c, false);
        // record the spend on the pending rise so the dialog shows post-spend numbers
        if (c.LastRise != null)
        {
            c.LastRise.UnspentAttr = c.UnspentAttr;
            c.LastRise.UnspentSkill = c.UnspentSkill;
            c.LastRise.HpAfter = c.MaxHp;
            c.LastRise.ManaAfter = c.MaxMana;
            var line = c.LastRise.Stats.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // A stat first raised by hand adds a new line; one already on the rise has its gain
            // and total bumped.
            if (line == null) c.LastRise.Stats.Add(new RiseLine { Name = name, Before = before, Gain = 1, After = c.Stats.Get(name) });
            else { line.Gain++; line.After = c.Stats.Get(name); }
        }
        _store.Save();
        return ActionResult.Win("Spent", name + " " + before + " → " + c.Stats.Get(name) + ".");
    }

    /// <summary>
    /// Accepts only a name from the pending list and clears the rest, so an offer is used once.
    /// </summary>
    public ActionResult PickTalent(Character c, string name)
    {
        var fight = c.Fight; if (fight != null) return ActionResult.Fail("Not while steel is drawn.");
        if (c.TalentPoints < 1) return ActionResult.Fail("No talent waiting.");
        if (c.PendingTalents == null || !c.PendingTalents.Contains(name)) return ActionResult.Fail("That talent was not offered.");
        if (c.Talents == null) c.Talents = new List<string>();
        c.Talents.Add(name); c.TalentPoints--; c.PendingTalents.Clear();
        Rules.FillVitals(c, false);
        _store.Save();
        return ActionResult.Win("Talent", name + " is yours.");
    }

    public ActionResult PickMilestone(Character c, string name)
    {
        var fight = c.Fight; if (fight != null) return ActionResult.Fail("Not while steel is drawn.");
        // A milestone needs no point; clearing the list after the pick makes the offer single-use.
        if (c.PendingMilestones == null || !c.PendingMilestones.Contains(name)) return ActionResult.Fail("That milestone was not offered.");
        if (c.Milestones == null) c.Milestones = new List<string>();
        c.Milestones.Add(name); c.PendingMilestones.Clear();
        Rules.FillVitals(c, false);
        _store.Save();
        return ActionResult.Win("Milestone", name + " marks this decade.");
    }

    /// <summary>
    /// Buys one rank of one category. The calling, the level licence and the price are checked in
    /// that order before coin is taken.
    /// </summary>
    public ActionResult BuyItem(Character c, string category, int rank)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        var it = G.Market.FirstOrDefault(x => x.Category == category && x.Rank == rank);
        if (it == null) return ActionResult.Fail("The stall is empty of that.");
        if (!Catalogs.CanWear(c.ClassName, it)) return ActionResult.Fail("Your calling will not bear " + it.Name + " (" + it.Slot + ").");
        if (!WorldGen.Licensed(c.Level, it.Rank))
            return ActionResult.Fail("The stall will not sell rank " + it.Rank + " to a " + c.Title + ". Your license carries rank " + WorldGen.LicenseRank(c.Level) + ".");
        if (c.Copper < it.Cost) return ActionResult.Fail("Price " + Coin.Format(it.Cost) + ".");
        c.Copper -= it.Cost;
        // Bought gear always replaces the current piece, which is sold back for a fifth of its
        // cost.
        Equip(c, Clone(it), out string note, keepBetter: false);
        _store.Save();
        return ActionResult.Win("Market", note);
    }

    /// <summary>
    /// Field-by-field copy so the equipped piece shares no reference with the market row.
    /// </summary>
    private static MarketItem Clone(MarketItem it)
    {
        return new MarketItem
        {
            Rank = it.Rank, Category = it.Category, Name = it.Name, Summary = it.Summary,
            Cost = it.Cost, Power = it.Power, Slot = it.Slot, Buff = it.Buff,
            BaseDamage = it.BaseDamage, AccMod = it.AccMod, CritMod = it.CritMod, Pen = it.Pen,
            ArmorValue = it.ArmorValue, MagRes = it.MagRes, WeaponClass = it.WeaponClass
        };
    }

    /// <summary>
    /// Puts the piece in the slot for its category, with anything that is not armor or a weapon
    /// going to the accessory slot.
    /// </summary>
    private void Equip(Character c, MarketItem it, out string note, bool keepBetter = false)
    {
        MarketItem prev = null;
        if (it.Category == "armor") prev = c.Gear.Armor;
        else if (it.Category == "weapon") prev = c.Gear.Weapon;
        else prev = c.Gear.Accessory;
        // Loot that is no upgrade is sold for a fifth of its cost and the current piece stays.
        if (keepBetter && prev != null && !IsUpgrade(it, prev))
        {
            // road loot should not destroy the kit you already carry
            int half = Math.Max(1, it.Cost / 5);
            c.Copper += half;
            note = "Found " + it.Name + " (rank " + it.Rank + ") but kept " + prev.Name + " (rank " + prev.Rank + "). Fenced the lesser piece for " + Coin.Format(half) + ".";
            return;
        }
        if (it.Category == "armor") c.Gear.Armor = Clone(it);
        else if (it.Category == "weapon") c.Gear.Weapon = Clone(it);
        else c.Gear.Accessory = Clone(it);
        note = "Equipped " + it.Name + ".";
        if (prev != null)
        {
            // a traded piece goes back for 20% of its cost
            int refund = Math.Max(1, prev.Cost / 5);
            c.Copper += refund;
            note += " Sold the old " + prev.Name + " for " + Coin.Format(refund) + " (20%).";
        }
    }

    /// <summary>
    /// Rank decides first; power only breaks a tie in rank.
    /// </summary>
    private static bool IsUpgrade(MarketItem neu, MarketItem old)
    {
        if (old == null) return true;
        return neu.Rank != old.Rank ? neu.Rank > old.Rank : neu.Power > old.Power;
    }

    /// <summary>
    /// Rolls a random market piece up to rank level/4 (at least 1), preferring one the calling can
    /// wear; a piece it cannot wear is sold for a fifth of its cost.
    /// </summary>
    private string TryLootGear(Character c, double chance)
    {
        if (c.Gear == null) c.Gear = new Equipped();
        if (Dice.NextDouble() >= chance) return "";
        // Level 13 gives a rank cap of 3; levels 1 to 7 all give 1.
        int cap = Math.Max(1, c.Level / 4);
        var pool = (G.Market ?? new List<MarketItem>())
            .Where(i => i.Rank <= cap)
            .OrderBy(_ => Dice.NextDouble())
            .ToList();
        var pick = pool.FirstOrDefault(i => Catalogs.CanWear(c.ClassName, i)) ?? pool.FirstOrDefault();
        if (pick == null) return "";
        if (!Catalogs.CanWear(c.ClassName, pick))
        {
            int half = Math.Max(1, pick.Cost / 5);
            c.Copper += half;
            return "Found " + pick.Name + " but your calling will not bear it. Fenced for " + Coin.Format(half) + ".";
        }
        Equip(c, Clone(pick), out string note, keepBetter: true);
        return note;
    }

    /// <summary>
    /// Hiring spends the turn before the price is known, so a hero who cannot pay still loses the
    /// turn. Stats are d10 + level/8 each, and cost is 400 copper per stat point: 5 + 7 + 3 costs
    /// 6000.
    /// </summary>
    public ActionResult Hire(Character c)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        // At most three retainers at once.
        if (c.Retainers.Count >= 3) return ActionResult.Fail("Three retainers. The hall is full.");
        var spent = Spend(c, 1);
        if (spent != null && !spent.Ok) return spent;
        var r = new Retainer
        {
            Strength = Dice.D(10) + c.Level / 8,
            Combat = Dice.D(10) + c.Level / 8,
            Perception = Dice.D(10) + c.Level / 8
        };
        r.Name = Catalogs.FullName(null);
        Catalogs.FillRetainer(r);
        r.Cost = (r.Strength + r.Combat + r.Perception) * 8 * 50;
        if (c.Copper < r.Cost) return ActionResult.Fail(r.Name + " wants " + Coin.Format(r.Cost) + " and you have not the purse. Turn spent in talk.");
        c.Copper -= r.Cost;
        c.Retainers.Add(r);
        G.News.Insert(0, new NewsItem { Text = c.Name + " retains " + r.Name + "." });
        _store.Save();
        return ActionResult.Win("Retainer", r.Name + " the " + r.Role + " takes your coin. HP " + r.Hp + "/" + r.MaxHp + " STR " + r.Strength + " CBT " + r.Combat + " PER " + r.Perception + ". Knack " + r.Knack + ". They strike once a round beside you, help writs that match that knack, and can die. Fall back in a fight costs your blow and a Quest turn. Cost " + Coin.Format(r.Cost) + ".", spent?.Flavor);
    }

    public ActionResult DismissRetainer(Character c, string id)
    {
        if (c.Fight != null) return ActionResult.Fail("Not while steel is drawn.");
        var r = c.Retainers.FirstOrDefault(x => x.Id == id);
        if (r == null) return ActionResult.Fail("They are not yours.");
        c.Retainers.Remove(r);
        _store.Save();
        return ActionResult.Win("Dismissed", r.Name + " takes their kit and leaves the hall.");
    }

    /// <summary>
    /// Blank lines are dropped and long ones cut to 240 characters; the list keeps the newest 80 at
    /// the front.
    /// </summary>
    public void Chat(Character c, string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        if (text.Length > 240) text = text.Substring(0, 240);
        G.Chat.Insert(0, new ChatMsg { From = c.Name, Text = text });
        if (G.Chat.Count > 80) G.Chat.RemoveRange(80, G.Chat.Count - 80);
        _store.Save();
    }

    /// <summary>
    /// Contest or claim a ward. A held ward becomes a duel with its owner; an unheld one becomes a
    /// fight with its boss. No hero may hold more than two.
    /// </summary>
    public ActionResult StartDistrict(Character c, int districtId)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        var d = G.Districts.FirstOrDefault(x => x.Id == districtId);
        if (d == null) return ActionResult.Fail("No such ward.");
        if (d.ControllerId == c.Id) return ActionResult.Fail("You already hold this ward.");
        int mine = G.Districts.Count(x => x.ControllerId == c.Id);
        if (mine >= 2) return ActionResult.Fail("Two wards. The law allows no more.");
        // Duel checks come before the turn is spent: one turf contest per day, the owner's shield
        // until a later date, and an owner already in a fight.
        if (d.ControllerId.HasValue)
        {
            if (c.LastDistrictPvpDate.HasValue && c.LastDistrictPvpDate.Value.Date == DateTime.Now.Date)
                return ActionResult.Fail("One contest for turf per day.");
            var owner = Get(d.ControllerId.Value);
            if (owner != null && owner.PvpShieldUntil.HasValue && owner.PvpShieldUntil.Value.Date > DateTime.Now.Date)
                return ActionResult.Fail("The Cage still covers them until dawn.");
            if (owner != null && owner.Alive && owner.Fight != null)
                return ActionResult.Fail("They are already in a fight.");
            var spent = Spend(c, 1);
            if (spent != null && !spent.Ok) return spent;
            c.LastDistrictPvpDate = DateTime.Now.Date;
            // A deleted or dead owner yields the ward at once for the turn already spent.
            if (owner == null || !owner.Alive)
            {
                Claim(c, d);
                _store.Save();
                return ActionResult.Win("Vacant", d.Name + " had no master. It is yours.", spent?.Flavor);
            }
            // Checked again after Spend, since the daily reset inside it can start a road
            // encounter.
            if (owner.Fight != null) return ActionResult.Fail("They are already in a fight.");
            return StartPvpFight(c, owner, "district", d.Id, spent);
        }
        var sp = Spend(c, 1);
        if (sp != null && !sp.Ok) return sp;
        // The boss's stored stats and HP are used directly; the last argument is its level divided
        // by 6.
        BeginFight(c, Combat.FromStats("district", d.BossName, d.BossClass, d.BossLevel, d.BossStats, d.BossHp, d.BossLevel / 6));
        c.Fight.DistrictId = d.Id;
        _store.Save();
        return ActionResult.Win("The ward", d.BossName + " holds " + d.Name + ". To arms.", sp?.Flavor);
    }

    /// <summary>
    /// Takes a ward: sets the new holder, stamps the time, writes a ledger entry and posts news.
    /// </summary>
    private void Claim(Character c, District d)
    {
        d.ControllerId = c.Id;
        d.ControllerName = c.Name;
        d.LastTakenUtc = DateTime.UtcNow;
        LedgerInk.Write(G, "district", c.UserId, c.Name, 0, d.Id.ToString(), d.Name);
        G.News.Insert(0, new NewsItem { Text = c.Name + " controls " + d.Name + "." });
    }

    /// <summary>
    /// One hunt per day costing three turns unless told not to spend them; a shielded or fighting
    /// target is refused first.
    /// </summary>
    public ActionResult Hunt(Character c, int targetId, bool spendTurns = true)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        if (c.LastPvpDate.HasValue && c.LastPvpDate.Value.Date == DateTime.Now.Date)
            return ActionResult.Fail("One hunt per day.");
        var t = Get(targetId);
        if (t == null || t.Id == c.Id) return ActionResult.Fail("No such soul.");
        if (t.PvpShieldUntil.HasValue && t.PvpShieldUntil.Value.Date > DateTime.Now.Date)
            return ActionResult.Fail("The Cage still covers them until dawn.");
        if (t.Fight != null) return ActionResult.Fail("They are already in a fight.");
        ActionResult sp = null;
        if (spendTurns)
        {
            sp = Spend(c, 3);
            if (sp != null && !sp.Ok) return sp;
        }
        c.LastPvpDate = DateTime.Now.Date;
        return StartPvpFight(c, t, "pvp", 0, sp);
    }

    /// <summary>
    /// Builds the hunter's fight against the target and rolls opening initiative. An online target
    /// gets a mirrored fight and is told; an offline one is fought out at once.
    /// </summary>
    private ActionResult StartPvpFight(Character c, Character t, string kind, int districtId, ActionResult spent)
    {
        bool live = Online(t);
        var f = Combat.FromCharacter(kind, t);
        f.FoeCharacterId = t.Id;
        f.DistrictId = districtId;
        f.LivePvp = live;
        f.WhoseId = c.Id;
        f.LastActUtc = DateTime.UtcNow;
        var init = Combat.RollInit(c, t);
        // The initiative winner acts first; the earlier assignment is replaced here.
        f.WhoseId = init.WinnerId(c.Id, t.Id);
        f.Log.Add(init.Line(1, c.Name, t.Name));
        BeginFight(c, f);
        if (live)
        {
            t.Fight = Combat.FromCharacter(kind, c);
            Combat.PrepareRetainers(t);
            t.Fight.FoeCharacterId = c.Id;
            t.Fight.LivePvp = true;
            t.Fight.WhoseId = f.WhoseId;
            t.Fight.DistrictId = districtId;
            t.Fight.LastActUtc = f.LastActUtc;
            t.Fight.Log.Add(init.Line(1, c.Name, t.Name));
            t.Inbox.Insert(0, new InboxNote { Title = "Hunted", Body = c.Name + " has drawn on you. Answer in the hunt." });
            _store.Save();
            return ActionResult.Win("Live hunt", t.Name + " is in the realm. " + init.Line(1, c.Name, t.Name) + " Blow for blow until one falls.", spent?.Flavor);
        }
        else
        {
            var res = ResolveOfflinePvp(c, t, f);
            res.Flavor = spent?.Flavor;
            return res;
        }
    }

    /// <summary>
    /// Fights up to 14 automatic rounds for the hunter. The result is a win, a collapse, or a draw
    /// where both walk away and the hunter's fight is cleared.
    /// </summary>
    private ActionResult ResolveOfflinePvp(Character c, Character t, FightState f)
    {
        for (int i = 0; i < 14 && c.Hp > 0 && f.FoeHp > 0; i++)
        {
            var init = Combat.RollInit(c, f);
            f.Log.Add(init.Line(f.Round, "You", t.Name));
            if (init.AFirst)
            {
                string auto = Combat.AutoMove(c);
                // The move is picked automatically, and a spell is chosen only when that move is a
                // spell.
                f.Log.Add(Combat.PlayerStrike(c, f, auto, null, auto == "spell" ? Combat.AutoSpell(c) : null, null, null));
                if (f.FoeHp > 0) { var r0 = Combat.RetainerBlow(c, f); if (r0 != null) f.Log.Add(r0); }
                if (f.FoeHp > 0) f.Log.Add(Combat.NpcStrike(c, f));
            }
            else
            {
                f.Log.Add(Combat.NpcStrike(c, f));
                if (c.Hp > 0 && f.FoeHp > 0)
                {
                    string auto = Combat.AutoMove(c);
                    f.Log.Add(Combat.PlayerStrike(c, f, auto, null, auto == "spell" ? Combat.AutoSpell(c) : null, null, null));
                    if (f.FoeHp > 0) { var r0 = Combat.RetainerBlow(c, f); if (r0 != null) f.Log.Add(r0); }
                }
            }
            Combat.TickBuffs(f);
            f.Round++;
        }
        // The target's real HP takes the fight's final value, floored at 0.
        t.Hp = Math.Max(0, f.FoeHp);
        if (f.FoeHp <= 0)
        {
            var r = WinFight(c, f);
            t.Inbox.Insert(0, new InboxNote { Title = "You were hunted (away)", Body = r.Text });
            return r;
        }
        if (c.Hp <= 0)
        {
            t.Inbox.Insert(0, new InboxNote { Title = "You were hunted — and held", Body = c.Name + " came in the night and failed." });
            return TempleWipe(c, LastLines(f.Log, 6));
        }
        c.Fight = null;
        _store.Save();
        t.Inbox.Insert(0, new InboxNote { Title = "A hunt in the dark", Body = c.Name + " came. Neither died." });
        return ActionResult.Fail("The hunt ends without a corpse. You both limp home.");
    }

    /// <summary>
    /// One vial at a time; the copy keeps the carried potion separate from the shop list.
    /// </summary>
    public ActionResult BuyPotion(Character c, int rank)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        var p = G.Potions.FirstOrDefault(x => x.Rank == rank);
        if (p == null) return ActionResult.Fail("No such vial.");
        if (c.Potion != null) return ActionResult.Fail("You already carry " + c.Potion.Name + ". Drink it or live with it. One vial only.");
        if (c.Copper < p.Cost) return ActionResult.Fail("Price " + Coin.Format(p.Cost) + ".");
        c.Copper -= p.Cost;
        c.Potion = new Potion { Rank = p.Rank, Name = p.Name, Kind = p.Kind, Power = p.Power, Cost = p.Cost };
        _store.Save();
        return ActionResult.Win("Temple", "You carry " + p.Name + " (" + p.Kind + ")." + (p.Kind == "heal" ? " Mends " + (p.Rank * 3) + "% of max HP (at least 3)." : ""));
    }

    /// <summary>Begin a five-turn delve: 25 unique chambers, a maze. One run per day in the dark.</summary>
    public ActionResult EnterDungeon(Character c)
    {
        // Re-entry on the same day resumes a hero still below; one who has left is turned away. A
        // missing or malformed maze opens a new run, since MazeReady then fails.
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        if (c.LastDungeonDate.HasValue && c.LastDungeonDate.Value.Date == DateTime.Now.Date && MazeReady(c) && c.DungeonHere > 0)
            return ActionResult.Win("The dark", "You are still below.");
        if (c.LastDungeonDate.HasValue && c.LastDungeonDate.Value.Date == DateTime.Now.Date && MazeReady(c))
            return ActionResult.Fail("The delving is closed to you until tomorrow.");
        // A run costs five turns, and the maze is rebuilt for the hero's level.
        var spent = Spend(c, 5);
        if (spent != null && !spent.Ok) return spent;
        c.LastDungeonDate = DateTime.Now.Date;
        c.Dungeon = WorldGen.NewDungeon(c.Level);
        c.DungeonHere = 1;
        // Chamber 1 is the entrance, already walked and resolved.
        var start = Here(c);
        start.Visited = true;
        start.Done = true;
        start.Kind = "entrance";
        start.Result = "The way back to daylight.";
        _store.Save();
        return ActionResult.Win("The dark", "Twenty-five chambers, a maze. Some doors lie. Things hunt in a quarter of the rooms. You have paid five turns. Listen, search, walk. Leave if you are not fighting.", spent?.Flavor);
    }

    /// <summary>
    /// Walks through a visible door. An unbeaten hunter starts a fight, an unresolved room rolls
    /// its contents, and a resolved one just shows what happened there.
    /// </summary>
    public ActionResult DungeonMove(Character c, string dir)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight.");
        var room = Here(c);
        if (room == null) return ActionResult.Fail("You are not below.");
        var door = VisibleDoors(room).FirstOrDefault(d => d.Dir == dir);
        if (door == null) return ActionResult.Fail("No way that way. Search if the wall is lying.");
        var next = c.Dungeon.FirstOrDefault(x => x.Index == door.ToIndex);
        if (next == null) return ActionResult.Fail("The dark ate that door.");
        c.DungeonHere = next.Index;
        next.Visited = true;
        // Any door only becomes usable here once secret ones have been found by search.
        if (next.HasNpc && !next.NpcDead) return StartDungeonFight(c, next);
        if (!next.Done) return DungeonRandom(c, next);
        MaybeMazeBonus(c, next);
        _store.Save();
        return ActionResult.Win("Chamber " + next.Index, next.Flavor + (string.IsNullOrEmpty(next.Result) ? "" : "\n" + next.Result));
    }

    /// <summary>
    /// One listen per chamber. With no living hunter in reach the roll only tells whether the maze
    /// is quiet, at 12 or more.
    /// </summary>
    public ActionResult DungeonListen(Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight.");
        var here = Here(c);
        if (here == null) return ActionResult.Fail("You are not below.");
        if (here.Listened) return ActionResult.Fail("You already listened here. The dark will not repeat itself.");
        here.Listened = true;
        if (!NearestNpc(c, here, out var firstDir, out int dist, out var prey))
        {
            int roll0 = Dice.D(10) + Dice.D(10) + c.Stats.Perception + c.Stats.Wisdom / 3;
            _store.Save();
            if (roll0 >= 12) return ActionResult.Win("Listen", "Perception and Wisdom. Roll " + roll0 + ". The maze holds its breath. Nothing hunts in earshot.");
            return ActionResult.Fail("Listen fails. Stone drips. You cannot swear the dark is empty.");
        }
        // Difficulty grows with distance and hunter level, plus 6 for stealthy, minus 3 for loud,
        // and 2 otherwise: a stealthy level 16 hunter two rooms away needs 10 + 4 + 6 + 2 = 22.
        int diff = 10 + dist * 2 + (prey.NpcType == "stealth" ? 6 : prey.NpcType == "loud" ? -3 : 2) + prey.NpcLevel / 8;
        int roll = Dice.D(10) + Dice.D(10) + c.Stats.Perception + c.Stats.Wisdom / 3 + c.Stats.Stealth / 4;
        _store.Save();
        if (roll < diff)
        {
            string miss = prey.NpcType == "stealth" ? "A hush, then nothing. Stealth beats your ear." : "A scrape, then stone. You cannot place it.";
            return ActionResult.Fail("Listen fails. Roll " + roll + " vs " + diff + ". " + miss);
        }
        // Distance in doors becomes a word: 1 is close, 2 to 3 not far, more is deep.
        string whereNear = dist <= 1 ? "close" : dist <= 3 ? "not far" : "deep in the maze";
        string kind = prey.NpcType == "loud" ? "Heavy, careless." : prey.NpcType == "stealth" ? "Soft. Hunting, or hiding." : "A living pace.";
        return ActionResult.Win("Listen", "Perception and Wisdom. Roll " + roll + " vs " + diff + ". Noise " + DirWord(firstDir) + ", " + whereNear + ". " + kind);
    }

    /// <summary>
    /// One search per chamber; success reveals every hidden door in the room at once. A living
    /// hunter in the room changes the difficulty of 12 by +5 stealthy, -2 loud or +2 otherwise.
    /// </summary>
    public ActionResult DungeonSearch(Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight.");
        var here = Here(c);
        if (here == null) return ActionResult.Fail("You are not below.");
        if (here.Searched) return ActionResult.Fail("You already searched this chamber.");
        here.Searched = true;
        if (here.Doors == null) here.Doors = new List<DungeonDoor>();
        var hidden = here.Doors.Where(d => d.Secret && !d.Found).ToList();
        int pen = here.HasNpc && !here.NpcDead ? (here.NpcType == "stealth" ? 5 : here.NpcType == "loud" ? -2 : 2) : 0;
        int diff = 12 + pen;
        int roll = Dice.D(10) + Dice.D(10) + c.Stats.Perception + c.Stats.Intellect / 3 + c.Stats.Stealth / 4;
        if (roll < diff)
        {
            _store.Save();
            return ActionResult.Fail("Search fails. Roll " + roll + " vs " + diff + ". Mortar, shadow, your own pulse. No seam gives itself up.");
        }
        if (hidden.Count == 0)
        {
            _store.Save();
            return ActionResult.Win("Search", "Perception and Intellect. Roll " + roll + " vs " + diff + ". The walls are honest. No hidden door here.");
        }
        foreach (var d in hidden) d.Found = true;
        string names = string.Join(", ", hidden.Select(d => DirWord(d.Dir)));
        _store.Save();
        return ActionResult.Win("Search", "Perception and Intellect. Roll " + roll + " vs " + diff + ". A hidden way: " + names + ".");
    }

    /// <summary>
    /// Jumping to a chamber by index is refused; movement goes through DungeonMove.
    /// </summary>
    public ActionResult DungeonRoom(Character c, int index)
    {
        return ActionResult.Fail("Walk the maze. North, east, south, west.");
    }

    /// <summary>
    /// Scales the room's hunter to the hero via WorldGen and starts a dungeon fight tied to this
    /// room, so WinFight can mark it beaten.
    /// </summary>
    private ActionResult StartDungeonFight(Character c, DungeonRoom room)
    {
        int foeLvl = WorldGen.DungeonHunterLevel(c.Level, room.NpcLevel);
        var foeStats = WorldGen.ScaledStats(foeLvl);
        string monster = string.IsNullOrEmpty(room.NpcName) ? Dice.Pick(Catalogs.Monsters) : room.NpcName;
        var f = Combat.FromStats("dungeon", monster, Dice.Pick(Catalogs.Classes), foeLvl, foeStats, WorldGen.HpOf(foeStats, foeLvl), foeLvl / 6);
        f.RoomIndex = room.Index;
        BeginFight(c, f);
        room.Kind = "monster";
        room.Result = "A " + monster + " in the dark.";
        _store.Save();
        return ActionResult.Win("Ambush below", room.Flavor + "\n" + room.Result);
    }

    /// <summary>
    /// Resolves a fresh chamber once: 10% ambush, 25% loot, 65% a stat event. The room is marked
    /// Done first, so it does not roll again.
    /// </summary>
    private ActionResult DungeonRandom(Character c, DungeonRoom room)
    {
        room.Done = true;
        double r = Dice.NextDouble();
        if (r < 0.10)
        {
            room.Kind = "monster";
            int foeLvl = WorldGen.DungeonHunterLevel(c.Level, 0);
            var foeStats = WorldGen.ScaledStats(foeLvl);
            string monster = Dice.Pick(Catalogs.Monsters);
            var f = Combat.FromStats("dungeon", monster, Dice.Pick(Catalogs.Classes), foeLvl, foeStats, WorldGen.HpOf(foeStats, foeLvl), foeLvl / 6);
            f.RoomIndex = room.Index;
            BeginFight(c, f);
            room.Result = "A " + monster + " in the dark.";
            _store.Save();
            return ActionResult.Win("Ambush below", room.Flavor + "\n" + room.Result);
        }
        if (r < 0.35)
        {
            room.Kind = "loot";
            int copper = Coin.Reward(c.Level, Dice.Range(2, 10));
            int xp = 6 + c.Level;
            c.Copper += copper; c.Xp += xp;
            var gspell = TryFindSpell(c, 0.05);
            var gloot = TryLootGear(c, 0.12);
            room.Result = "Loot: " + Coin.Format(copper) + ", +" + xp + " XP." + (gspell == null ? "" : " A grimoire fragment: " + gspell.Name + ".") + (string.IsNullOrEmpty(gloot) ? "" : " " + gloot);
            MaybeMazeBonus(c, room);
            _store.Save();
            return ActionResult.Win("A glint", room.Flavor + "\n" + room.Result);
        }
        room.Kind = "event";
        var ev = Dice.Pick(Catalogs.DungeonEvents);
        string stat = string.IsNullOrEmpty(ev.Stat) ? "Perception" : ev.Stat;
        // Event roll is 2d10 plus the stat plus a quarter of Perception, against 12 + level/3.
        int roll = Dice.D(10) + Dice.D(10) + c.Stats.Get(stat) + c.Stats.Perception / 4;
        int dc = 12 + c.Level / 3;
        var sb = new StringBuilder(ev.Name + " (" + stat + "). Roll " + roll + " vs " + dc + ". ");
        bool won = roll >= dc;
        if (won && ev.Tone != "bad")
        {
            int copper = Coin.Reward(c.Level, 4);
            int before = c.Hp;
            c.Copper += copper; c.Xp += 5;
            c.Hp = Math.Min(c.MaxHp, c.Hp + Dice.D(6));
            int heal = c.Hp - before;
            sb.Append("It favors you. +" + Coin.Format(copper) + ", +5 XP" + (heal > 0 ? ", +" + heal + " HP (now " + c.Hp + ")" : "") + ".");
            var dloot = TryLootGear(c, 0.08);
            if (!string.IsNullOrEmpty(dloot)) sb.Append(" " + dloot);
        }
        else if (won)
        {
            c.Xp += 2;
            sb.Append("You hear it and step aside. +2 XP. No blood.");
        }
        else if (ev.Tone == "good")
        {
            sb.Append("The moment passes. No gain.");
        }
        else
        {
            int copper = Math.Min(c.Copper, Coin.Reward(c.Level, 2));
            int before = c.Hp;
            c.Copper -= copper;
            c.Hp = Math.Max(1, c.Hp - Dice.D(8));
            int dmg = before - c.Hp;
            sb.Append("It takes. -" + Coin.Format(copper) + (dmg > 0 ? ", -" + dmg + " HP (now " + c.Hp + ")" : "") + ".");
            // A failed bad event that leaves the hero at 1 HP is a collapse; the result is stored
            // first so the room remembers it.
            if (c.Hp <= 1)
            {
                room.Result = sb.ToString();
                return TempleWipe(c, room.Flavor + "\n" + sb + "\nThe wound drops you.");
            }
        }
        room.Result = sb.ToString();
        MaybeMazeBonus(c, room);
        _store.Save();
        return ActionResult.Win(ev.Name, room.Flavor + "\n" + room.Result);
    }

    /// <summary>
    /// Grants 20 + level XP once per maze when every chamber is walked. The marker phrase in a
    /// room's Result is how later calls know it was paid.
    /// </summary>
    private static void MaybeMazeBonus(Character c, DungeonRoom room)
    {
        if (c.Dungeon == null || !c.Dungeon.All(x => x.Visited)) return;
        if (c.Dungeon.Any(x => (x.Result ?? "").IndexOf("Every chamber", StringComparison.Ordinal) >= 0)) return;
        int xp = 20 + c.Level;
        c.Xp += xp;
        room.Result = (room.Result + " Every chamber walked. The dark lets you go. +" + xp + " XP.").Trim();
    }

    /// <summary>
    /// Only moves the hero out; the maze and the day's entry date remain, so EnterDungeon refuses a
    /// second run.
    /// </summary>
    public ActionResult LeaveDungeon(Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("You cannot leave in mid-blow.");
        c.DungeonHere = 0;
        _store.Save();
        return ActionResult.Win("Daylight", "You climb. The dark keeps what you left. Tomorrow it forgets the map.");
    }

    /// <summary>
    /// A run counts as existing only with 25 chambers and at least one door.
    /// </summary>
    private static bool MazeReady(Character c)
    {
        return c.Dungeon != null && c.Dungeon.Count == 25 && c.Dungeon.Any(r => r.Doors != null && r.Doors.Count > 0);
    }

    private static DungeonRoom Here(Character c)
    {
        return c.Dungeon?.FirstOrDefault(r => r.Index == c.DungeonHere);
    }

    public static IEnumerable<DungeonDoor> VisibleDoors(DungeonRoom room)
    {
        if (room?.Doors == null) return Enumerable.Empty<DungeonDoor>();
        return room.Doors.Where(d => !d.Secret || d.Found);
    }

    /// <summary>
    /// Draws the maze as an HTML table over the rooms' coordinate box. Unvisited rooms show as fog,
    /// the current room as @, walked ones by number, with * for a found secret door and a hunt
    /// class for a living hunter.
    /// </summary>
    public static string MazeHtml(IList<DungeonRoom> rooms, int here)
    {
        if (rooms == null || rooms.Count == 0) return "";
        int minX = rooms.Min(r => r.X), maxX = rooms.Max(r => r.X), minY = rooms.Min(r => r.Y), maxY = rooms.Max(r => r.Y);
        var hp = new StringBuilder("<table class='mq-maze'>");
        for (int y = minY; y <= maxY; y++)
        {
            hp.Append("<tr>");
            for (int x = minX; x <= maxX; x++)
            {
                var r = rooms.FirstOrDefault(z => z.X == x && z.Y == y);
                if (r == null) { hp.Append("<td class='empty'></td>"); continue; }
                string cls = !r.Visited ? "fog" : r.Index == here ? "here" : "seen";
                if (r.Visited && r.HasNpc && !r.NpcDead) cls += " hunt";
                string label = r.Visited ? (r.Index == here ? "@" : r.Index.ToString()) : "·";
                if (r.Visited && r.Doors != null && r.Doors.Any(d => d.Secret && d.Found)) label += "*";
                hp.Append("<td class='" + cls + "' title='Chamber " + r.Index + "'>" + label + "</td>");
            }
            hp.Append("</tr>");
        }
        return hp + "</table><p class='mq-maze-key'>North is up. @ you. Number = walked. · unvisited. * hidden door found. Red outline = a hunt still in that chamber.</p>";
    }

    private static string DirWord(string d)
    {
        switch (d) { case "n": return "north"; case "s": return "south"; case "e": return "east"; case "w": return "west"; default: return d; }
    }

    /// <summary>
    /// Breadth-first search from the current chamber over every door, found or not. Returns the
    /// nearest room with a living hunter, its distance in doors and the first step's direction; the
    /// starting room itself is skipped.
    /// </summary>
    private bool NearestNpc(Character c, DungeonRoom from, out string firstDir, out int dist, out DungeonRoom prey)
    {
        firstDir = "";
        dist = 0;
        prey = null;
        var q = new Queue<(int idx, int d, string dir)>();
        var seen = new HashSet<int> { from.Index };
        q.Enqueue((from.Index, 0, ""));
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            var room = c.Dungeon.FirstOrDefault(x => x.Index == cur.idx);
            if (room == null) continue;
            if (cur.d > 0 && room.HasNpc && !room.NpcDead)
            {
                firstDir = cur.dir;
                dist = cur.d;
                prey = room;
                return true;
            }
            foreach (var door in room.Doors ?? new List<DungeonDoor>())
            {
                if (seen.Contains(door.ToIndex)) continue;
                seen.Add(door.ToIndex);
                // The first step's direction is kept for the whole path, so the result points
                // where to walk first.
                q.Enqueue((door.ToIndex, cur.d + 1, string.IsNullOrEmpty(cur.dir) ? door.Dir : cur.dir));
            }
        }
        return false;
    }

    /// <summary>
    /// Either a raid on the stronghold (half the time, if one exists) or a road fight, against a
    /// random hunter within five levels of the hero, clamped to 1 to 100.
    /// </summary>
    private void Encounter(Character c)
    {
        var hunter = Dice.Pick(G.Hunters.ToArray());
        bool raid = c.StrongholdLevel > 0 && Dice.NextDouble() < 0.5;
        int level = Math.Max(1, Math.Min(100, c.Level + Dice.Range(-5, 5)));
        if (raid)
        {
            int raidRoll = hunter.Power + level + Dice.D(10) + Dice.D(10);
            // The raid succeeds only if hunter power + level + 2d10 beats the stronghold's
            // defence.
            int def = Combat.StrongholdDef(c);
            if (raidRoll > def)
            {
                // A raid takes 5% to 10% of the hero's copper, at least 1 but never more than the
                // purse.
                int loss = Math.Min(c.Copper, Math.Max(1, c.Copper * Dice.Range(5, 10) / 100));
                c.Copper -= loss;
                c.Hp = Math.Max(1, c.Hp - Dice.Range(3, 10));
                string note = hunter.Name + " raided the stronghold. -" + Coin.Format(loss) + ".";
                var lost = MaybeLoseRetainer(c, 0.3);
                if (lost != null) note = note + " Your retainer " + lost.Name + " died at the gate.";
                // A 10% theft roll tries accessory, then weapon, then armor, each gated by its own
                // chance or by the slot being empty.
                if (Dice.NextDouble() < 0.1)
                {
                    if (c.Gear.Accessory != null && Dice.NextDouble() < 0.33) { note += " " + c.Gear.Accessory.Name + " stolen."; c.Gear.Accessory = null; }
                    else if (c.Gear.Weapon != null && Dice.NextDouble() < 0.5) { note += " " + c.Gear.Weapon.Name + " stolen."; c.Gear.Weapon = null; }
                    else if (c.Gear.Armor != null) { note += " " + c.Gear.Armor.Name + " stolen."; c.Gear.Armor = null; }
                }
                c.Inbox.Insert(0, new InboxNote { Title = "Stronghold attacked", Body = note });
                G.News.Insert(0, new NewsItem { Text = hunter.Name + " struck " + c.Name + "'s hall." });
                return;
            }
            int xp = 24 + c.Level * 3;
            int cop = Coin.Reward(level, 8);
            c.Xp += xp;
            c.Copper += cop;
            c.Inbox.Insert(0, new InboxNote { Title = "Hall held", Body = hunter.Name + " broke on your walls. +" + xp + " XP, +" + Coin.Format(cop) + "." });
            G.News.Insert(0, new NewsItem { Text = c.Name + " held the hall against " + hunter.Name + "." });
            return;
        }
        // A road hunter starts a fight directly, without spending a turn.
        var foe = WorldGen.ScaledStats(level);
        BeginFight(c, Combat.FromStats("encounter", hunter.Name, Dice.Pick(Catalogs.Classes), level, foe, WorldGen.HpOf(foe, level), level / 5));
        c.Inbox.Insert(0, new InboxNote { Title = "Hunted on the road", Body = hunter.Name + " has found you. There is no talking this down." });
        G.News.Insert(0, new NewsItem { Text = hunter.Name + " hunts " + c.Name + " on the road." });
    }

    /// <summary>
    /// Joins the last n log entries, or all of them when fewer exist.
    /// </summary>
    private static string LastLines(List<string> log, int n)
    {
        return string.Join("\n", log.Skip(Math.Max(0, log.Count - n)));
    }

    /// <summary>
    /// Spell rank rises by one every five levels: levels 1 to 4 give rank 1, level 5 gives 2,
    /// capped at 20.
    /// </summary>
    private static int SpellRankFor(int level)
    {
        return Math.Min(20, Math.Max(1, 1 + level / 5));
    }

    /// <summary>
    /// A copy with a fresh eight-character id, so each copy in a book is distinct from the catalog
    /// row.
    /// </summary>
    private static Spell CopySpell(Spell sp)
    {
        return new Spell
        {
            Id = Guid.NewGuid().ToString("N").Substring(0, 8),
            Name = sp.Name, School = sp.School, Rank = sp.Rank, Mana = sp.Mana, Power = sp.Power, Kind = sp.Kind, Summary = sp.Summary
        };
    }

    /// <summary>
    /// A spell counts as known when the book or the pending offers hold one of the same name,
    /// school and rank.
    /// </summary>
    private bool Knows(Character c, Spell sp)
    {
        return c.Spells.Any(x => x.Name == sp.Name && x.School == sp.School && x.Rank == sp.Rank)
            || (c.PendingSpellChoices != null && c.PendingSpellChoices.Any(x => x.Name == sp.Name && x.School == sp.School && x.Rank == sp.Rank));
    }

    private int MaxSpells(Character c)
    {
        // Book size is 5 plus one per five levels: level 12 allows 7 spells.
        return 3 + c.Level / 5 + 2;
    }

    /// <summary>
    /// Shuffles unknown spells of the given rank; if fewer than needed, widens to one rank below as
    /// well.
    /// </summary>
    private List<Spell> RollSpellOffers(Character c, int rank, int count)
    {
        var pool = G.Spells.Where(s => s.Rank == rank && !Knows(c, s)).OrderBy(_ => Dice.NextDouble()).ToList();
        if (pool.Count < count)
            pool = G.Spells.Where(s => s.Rank >= Math.Max(1, rank - 1) && s.Rank <= rank && !Knows(c, s)).OrderBy(_ => Dice.NextDouble()).ToList();
        return pool.Take(count).Select(CopySpell).ToList();
    }

    private void OfferTitleSpells(Character c)
    {
        if (!Catalogs.IsCaster(c.ClassName)) return;
        c.PendingSpellChoices = RollSpellOffers(c, SpellRankFor(c.Level), 3);
    }

    /// <summary>
    /// Casters only. At most two spells are ever found this way, and only while the book is under
    /// its cap; the rank is the level's rank or one below.
    /// </summary>
    private Spell TryFindSpell(Character c, double chance)
    {
        if (!Catalogs.IsCaster(c.ClassName)) return null;
        if (c.SpellsFound >= 2) return null;
        if (c.Spells.Count >= MaxSpells(c)) return null;
        if (Dice.NextDouble() >= chance) return null;
        var offers = RollSpellOffers(c, Math.Max(1, SpellRankFor(c.Level) - Dice.Range(0, 1)), 1);
        if (offers.Count == 0) return null;
        var sp = offers[0];
        c.Spells.Add(sp);
        c.SpellsFound++;
        return sp;
    }

    /// <summary>
    /// Takes one of the offered spells into the book as a fresh copy and discards the rest.
    /// </summary>
    public ActionResult LearnPendingSpell(Character c, string spellId)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        if (!Catalogs.IsCaster(c.ClassName)) return ActionResult.Fail("Your calling does not keep a book.");
        if (c.PendingSpellChoices == null || c.PendingSpellChoices.Count == 0)
            return ActionResult.Fail("No circle waits. Rise to the next title (every 5 levels) in the hall.");
        var pick = c.PendingSpellChoices.FirstOrDefault(x => x.Id == spellId);
        if (pick == null) return ActionResult.Fail("That page is not on the table.");
        c.Spells.Add(CopySpell(pick));
        c.PendingSpellChoices.Clear();
        _store.Save();
        return ActionResult.Win("The book grows", "You copy " + pick.Name + " (" + pick.School + " " + pick.Rank + ", " + pick.Kind + ", " + pick.Mana + " mana).");
    }

    private void OfferTitleTechniques(Character c)
    {
        if (!Catalogs.IsMartial(c.ClassName)) return;
        c.PendingTechniqueChoices = RollTechniqueOffers(c, SpellRankFor(c.Level), 3);
    }

    /// <summary>
    /// Same rule as Knows, matched by name, calling and rank.
    /// </summary>
    private bool KnowsForm(Character c, Technique t)
    {
        return (c.Techniques != null && c.Techniques.Any(x => x.Name == t.Name && x.ClassName == t.ClassName && x.Rank == t.Rank))
            || (c.PendingTechniqueChoices != null && c.PendingTechniqueChoices.Any(x => x.Name == t.Name && x.ClassName == t.ClassName && x.Rank == t.Rank));
    }

    private static Technique CopyForm(Technique t)
    {
        return new Technique { Name = t.Name, ClassName = t.ClassName, Rank = t.Rank, Combat = t.Combat, Quest = t.Quest, Power = t.Power, Mana = t.Mana, Summary = t.Summary };
    }

    /// <summary>
    /// Like spell offers, but only forms of the hero's own calling.
    /// </summary>
    private List<Technique> RollTechniqueOffers(Character c, int rank, int count)
    {
        var pool = (G.Techniques ?? new List<Technique>()).Where(t => t.ClassName == c.ClassName && t.Rank == rank && !KnowsForm(c, t)).OrderBy(_ => Dice.NextDouble()).ToList();
        if (pool.Count < count)
            pool = (G.Techniques ?? new List<Technique>()).Where(t => t.ClassName == c.ClassName && t.Rank >= Math.Max(1, rank - 1) && t.Rank <= rank && !KnowsForm(c, t)).OrderBy(_ => Dice.NextDouble()).ToList();
        return pool.Take(count).Select(CopyForm).ToList();
    }

    /// <summary>
    /// Takes one offered technique and discards the other offers.
    /// </summary>
    public ActionResult LearnPendingTechnique(Character c, string id)
    {
        var busy = BusyFight(c); if (busy != null) return busy;
        if (!Catalogs.IsMartial(c.ClassName)) return ActionResult.Fail("Your calling keeps a book, not a form.");
        if (c.PendingTechniqueChoices == null || c.PendingTechniqueChoices.Count == 0)
            return ActionResult.Fail("No circle waits. Rise to the next title (every 5 levels) in the hall.");
        var pick = c.PendingTechniqueChoices.FirstOrDefault(x => x.Id == id);
        if (pick == null) return ActionResult.Fail("That form is not on the floor.");
        if (c.Techniques == null) c.Techniques = new List<Technique>();
        c.Techniques.Add(CopyForm(pick));
        c.PendingTechniqueChoices.Clear();
        _store.Save();
        return ActionResult.Win("The form is yours", "You learn " + pick.Name + " (rank " + pick.Rank + ", " + pick.Combat + ", " + pick.Quest + ").");
    }

    /// <summary>
    /// Each retainer whose knack matches a mission stat adds half that stat; any other retainer
    /// adds 1. A Perception 9 scout on a Perception writ adds 4.
    /// </summary>
    private int RetainerQuestBonus(Character c, MissionDef m)
    {
        if (c.Retainers == null || c.Retainers.Count == 0) return 0;
        int bonus = 0;
        foreach (var r in c.Retainers)
        {
            Catalogs.FillRetainer(r);
            // Any knack other than Perception or Strength reads the Combat stat.
            int v = r.Knack == "Perception" ? r.Perception : r.Knack == "Strength" ? r.Strength : r.Combat;
            if (string.Equals(r.Knack, m.StatA, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Knack, m.StatB, StringComparison.OrdinalIgnoreCase))
                bonus += v / 2;
            else
                bonus += 1;
        }
        return bonus;
    }

    /// <summary>Occasionally a retainer dies in the line of duty. Returns who was lost, if anyone.</summary>
    private Retainer MaybeLoseRetainer(Character c, double chance)
    {
        if (c.Retainers == null || c.Retainers.Count == 0) return null;
        if (Dice.NextDouble() >= chance) return null;
        // One random retainer is removed, and the caller tells the story.
        var r = Dice.Pick(c.Retainers);
        c.Retainers.Remove(r);
        return r;
    }

    /// <summary>
    /// Removes the character and frees any wards they held.
    /// </summary>
    public void AdminDelete(int id)
    {
        G.Characters.RemoveAll(x => x.Id == id);
        foreach (var d in G.Districts.Where(x => x.ControllerId == id)) { d.ControllerId = null; d.ControllerName = ""; }
        _store.Save();
    }

    /// <summary>Self-service: remove the hero on your account.</summary>
    public ActionResult Restart(Character c)
    {
        if (c == null) return ActionResult.Fail("No soul to unmake.");
        int id = c.Id;
        string name = c.Name;
        AdminDelete(id);
        // The store also removes the hero from the Nortazo side.
        _store.UnmakeNortazoTraveler(id);
        return ActionResult.Win("Unmade", name + " is forgotten. Swear a new soul. A new character begins with a full day's turns.");
    }

    public void AdminEdit(int id, int? level, int? xp, int? copper, int? turns)
    {
        var c = Get(id);
        if (c == null) return;
        // Level is clamped to 1 to 100; XP, copper and turns are floored at 0.
        if (level.HasValue) c.Level = Math.Max(1, Math.Min(100, level.Value));
        if (xp.HasValue) c.Xp = Math.Max(0, xp.Value);
        if (copper.HasValue) c.Copper = Math.Max(0, copper.Value);
        if (turns.HasValue) c.Turns = Math.Max(0, turns.Value);
        _store.Save();
    }

    public void AdminTurns(int n)
    {
        // Turns per day are clamped to 1 to 24 and marked as chosen.
        G.TurnsPerDay = Math.Max(1, Math.Min(24, n));
        G.TurnsChosen = true;
        _store.Save();
    }

    /// <summary>
    /// The store performs the reset and reports success; this method passes through only.
    /// </summary>
    public bool AdminReset(int turns, int? roadTurns = null)
    {
        return _store.ResetGame(turns, roadTurns);
    }
}
