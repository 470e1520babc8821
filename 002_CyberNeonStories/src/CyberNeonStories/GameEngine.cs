/*
 * Applies every player and admin action to the shared game state that the GameStore holds,
 * changing characters and the world lists (news, duels, districts, market, doctor stock, chat) and
 * then saving. Many actions follow the same path: BusySteel refuses them while an NPC fight or
 * live duel is open, Spend charges turns after running the daily reset, and dice rolls are then
 * checked against a difficulty to move nuyen, XP and HP. A knockout always ends in Crawl. NPC
 * fights are two-step: an action sets c.Fight, FightMove plays rounds, and WinFight pays out by
 * fight kind. Duels against a player who is online live in G.Duels and advance through DuelMove,
 * and Touch forfeits them when they sit idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberNeonStories
{
    /// <summary>
    /// Keeps no game data of its own; all of it is reached through the store, and most mutating
    /// paths end with _store.Save().
    /// </summary>
    public sealed class GameEngine
    {
        private readonly GameStore _store;
        /// <summary>
        /// Reads _store.State on every access instead of caching it, so if the store replaces its
        /// State object, later calls use the new one.
        /// </summary>
        public GameState G { get { return _store.State; } }

        public GameEngine(GameStore store) { _store = store; }

        /// <summary>
        /// Skips dead characters, so a user whose only runner has Alive false gets null here and
        /// Create lets them make a new one.
        /// </summary>
        public Character GetByUser(int userId)
        {
            return G.Characters.FirstOrDefault(c => c.UserId == userId && c.Alive);
        }
        /// <summary>
        /// Unlike GetByUser this ignores Alive, so callers that need a living runner (Ambush,
        /// DistrictFight) test Alive themselves.
        /// </summary>
        public Character Get(int id) { return G.Characters.FirstOrDefault(c => c.Id == id); }
        /// <summary>
        /// A character counts as online when last seen under 4 minutes ago: 3m59s gives true,
        /// exactly 4m gives false, and null gives false. This decides whether PvP becomes a live
        /// duel or is settled at once.
        /// </summary>
        public bool Online(Character c) { return c != null && (DateTime.UtcNow - c.LastSeenUtc).TotalMinutes < 4; }

        /// <summary>
        /// Housekeeping for each request. Daily runs first, then the world is built if needed, then
        /// null collections are filled so later code can index them without checks. Crew are
        /// refreshed, LastSeenUtc is stamped (Online reads it), this character's idle duel is
        /// expired, and everything is saved.
        /// </summary>
        public void Touch(Character c)
        {
            Daily(c);
            WorldGen.EnsureWorld(G);
            if (c.Ware == null) c.Ware = new List<WareItem>();
            if (c.Barrens == null) c.Barrens = new List<HuntNpc>();
            if (c.Inbox == null) c.Inbox = new List<InboxNote>();
            if (c.Crew == null) c.Crew = new List<Crew>();
            if (c.LearnedTricks == null) c.LearnedTricks = new List<StreetTrick>();
            if (c.PendingTricks == null) c.PendingTricks = new List<StreetTrick>();
            if (c.Gear == null) c.Gear = new Equipped();
            if (c.Skills == null) c.Skills = new Skills();
            if (c.Stats == null) c.Stats = new Stats();
            // FillCrew runs on every Touch, so crew loaded without catalog-derived fields gets
            // them before any job or tithe reads them.
            foreach (var cr in c.Crew) Catalogs.FillCrew(cr);
            c.LastSeenUtc = DateTime.UtcNow;
            // Reads the duel's own LastActUtc, not the LastSeenUtc stamped just above, so being
            // active elsewhere in the app does not keep an idle duel alive.
            ExpireStalePvp(c);
            _store.Save();
        }

        /// <summary>
        /// Called from Touch and from Spend, so it runs many times a day. Shops are restocked on
        /// every call. The reset branch runs only when the stored reset date differs from today's
        /// local date: it refills turns, cools the deck, pays stipend, crew and turf income,
        /// rerolls the Barrens, drops any NPC fight and may trigger a home raid.
        /// </summary>
        public void Daily(Character c)
        {
            // The day boundary uses local time through DateTime.Now, while presence and duel
            // idling use UTC.
            var today = DateTime.Now.Date;
            WorldGen.RestockShops(G, false);
            if (c.LastResetDate.Date != today)
            {
                // A TurnsPerDay of zero or below falls back to 12 turns.
                c.Turns = G.TurnsPerDay > 0 ? G.TurnsPerDay : 12;
                c.LastResetDate = today;
                if (c.DeckHeat > 0)
                {
                    c.Inbox.Insert(0, new InboxNote { Title = "Deck cooled", Body = "Dawn bleeds the heat out of the box. You can jack clean again." });
                    c.DeckHeat = 0;
                }
                // The stipend starts at home level 5; HomeNames.DailyNuyen sets the amount for
                // each level.
                if (c.HomeLevel >= 5)
                {
                    int stipend = HomeNames.DailyNuyen(c.HomeLevel);
                    c.Nuyen += stipend;
                    c.Inbox.Insert(0, new InboxNote { Title = "Stack stipend", Body = "Your home base yields " + Coin.Format(stipend) + "." });
                }
                if (c.Crew != null)
                {
                    foreach (var cr in c.Crew)
                    {
                        Catalogs.FillCrew(cr);
                        // Crew tithe uses integer division. Streetwise 9 and Level 11 give 4 + 2 +
                        // 2 = 8 nuyen per crew member.
                        c.Nuyen += 4 + cr.Streetwise / 4 + cr.Level / 5;
                    }
                }
                if (G.Districts != null)
                {
                    // Each controlled district pays 10 + level + Dice.Range(2, 12). DistrictFight
                    // caps holdings at two, so at most two payouts are expected here.
                    foreach (var d in G.Districts.Where(x => x.ControllerId == c.Id))
                        c.Nuyen += 10 + c.Level + Dice.Range(2, 12);
                }
                // The whole Barrens list is replaced at dawn. FillBarrens below then builds five
                // fresh marks.
                c.Barrens = new List<HuntNpc>();
                c.BarrensDate = today;
                // An unfinished NPC fight does not survive the reset, and neither do the fight
                // buffs from a joytoy.
                c.Fight = null;
                Combat.ClearFightBuffs(c);
                // The raid needs level 10 or more, no encounter already dated today, and a 5%
                // roll. It runs at most once per reset.
                if (c.Level >= 10 && c.LastEncounterDate?.Date != today && Dice.NextDouble() < 0.05)
                {
                    c.LastEncounterDate = today;
                    RaidHome(c);
                }
                // dawn true lets FillBarrens swap in an easy mark for low-level runners.
                FillBarrens(c, true);
                // Returning here keeps the non-dawn top-up below from running a second time.
                return;
            }
            // On the same day this only clears dead marks and tops the list back up to five.
            FillBarrens(c, false);
        }

        /// <summary>
        /// Keeps the Barrens at five marks, or more if already above five. For levels 1 to 4 it
        /// asks WorldGen for an easy mark when none is at or below the runner's level.
        /// </summary>
        private void FillBarrens(Character c, bool dawn)
        {
            if (c.Barrens == null) c.Barrens = new List<HuntNpc>();
            // Marks at 0 HP or less are dropped before counting, so a killed mark is replaced
            // here.
            c.Barrens.RemoveAll(n => n.Hp <= 0);
            while (c.Barrens.Count < 5)
            {
                // easyGate is worked out again on each pass, so an easy mark is asked for only
                // while the list still holds nothing at or below the runner's level.
                bool easyGate = c.Level <= 4 && !c.Barrens.Any(n => n.Level <= c.Level);
                c.Barrens.Add(WorldGen.MakeWanted(c.Level, easyGate));
            }
            // At dawn a level 1–4 runner whose marks are all above their level loses the highest
            // one. With level 3 and marks 4, 5, 5, 6, 7, the 7 is removed and a new mark made with
            // easyGate true replaces it.
            if (dawn && c.Level <= 4 && c.Barrens.All(n => n.Level > c.Level) && c.Barrens.Count > 0)
            {
                c.Barrens.Remove(c.Barrens.OrderByDescending(n => n.Level).First());
                c.Barrens.Add(WorldGen.MakeWanted(c.Level, true));
            }
        }

        // --- App actions ---
        private ActionResult Spend(Character c, int n)
        {
            // Daily runs before the turn check, so the first action of a new day sees the refilled
            // turns and not yesterday's zero.
            Daily(c);
            // No turns can be spent while a fight is live.
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // The check comes before any deduction, so a short balance spends nothing. Ambush
            // needing 2 turns with 1 left fails and the 1 is kept.
            if (c.Turns < n)
                return ActionResult.Fail("The night is spent. " + c.Turns + " turn(s) remain until the rain resets.");
            c.Turns -= n;
            // AfterTurn returns null or a result with Ok true. Callers therefore read a non-null
            // result with Ok false as a refusal (busy or out of turns), and any other result as
            // success whose Flavor they pass on.
            var extra = AfterTurn(c);
            _store.Save();
            return extra;
        }

        /// <summary>
        /// Random side effect after a spent turn, in two stages. Chrome strain is tried first when
        /// MeatStrain is 2 or more, with chance 0.06 + 0.03 × strain; strain 3 gives 15%. If it
        /// fires, the street event is skipped. Otherwise a street event fires 5% of the time.
        /// </summary>
        private ActionResult AfterTurn(Character c)
        {
            int meat = WorldGen.MeatStrain(c);
            if (meat >= 2 && Dice.NextDouble() < 0.06 + meat * 0.03)
            {
                var sb = new System.Text.StringBuilder("Chrome strain: ");
                if (Dice.NextDouble() < 0.5)
                {
                    int h = Dice.Range(2, 4 + meat);
                    // Strain damage is floored at 1 HP, so it can never knock the runner out or
                    // send them to Crawl.
                    c.Hp = Math.Max(1, c.Hp - h);
                    sb.Append("a glitch in the meat. -" + h + " HP.");
                }
                else
                {
                    // The loss is capped by current nuyen, so the balance never goes negative.
                    // Level 5 with strain 2 costs 6 + 10 = 16.
                    int l = Math.Min(c.Nuyen, 6 + c.Level * meat);
                    c.Nuyen -= l;
                    sb.Append("heat finds the chrome. -" + Coin.Format(l) + ".");
                    G.News.Insert(0, new NewsItem { Text = c.Name + " throws a chrome glitch in public." });
                }
                return new ActionResult { Ok = true, Title = "Strain", Flavor = sb.ToString() };
            }
            // About 95% of turns that get past the strain check end here with no event.
            if (Dice.NextDouble() >= 0.05) return null;
            var ev = Dice.Pick(Catalogs.Events);
            // Luck 9 and Streetwise 8 add 3 + 2 to a Dice.D(10) roll. At level 12 the DC is 8 + 3
            // = 11.
            int roll = Dice.D(10) + c.Stats.Luck / 3 + c.Skills.Streetwise / 4;
            int dc = 8 + c.Level / 4;
            bool win = roll >= dc;
            var flavor = new System.Text.StringBuilder("Street noise: " + ev.Name + " (Luck+Streetwise " + roll + " vs " + dc + "). ");
            // Outcomes: a won roll on a non-bad event pays, a won roll on a bad event gives only 2
            // XP, a lost roll on a good event gives nothing, a lost roll on a bad event costs
            // nuyen and HP, and a lost roll on any other tone is mixed.
            if (win && ev.Tone != "bad")
            {
                // The payout grows with the roll itself. Level 6 with roll 11 pays 12 + 6 + 11 =
                // 29.
                int g = 12 + c.Level + roll;
                c.Nuyen += g; c.Xp += 8;
                flavor.Append("Fortune. +" + Coin.Format(g) + ", +8 XP.");
            }
            else if (win)
            {
                c.Xp += 2;
                flavor.Append("You read the street and step aside. +2 XP.");
            }
            else if (ev.Tone == "good")
            {
                flavor.Append("The moment passes. No nuyen.");
            }
            else if (ev.Tone == "bad")
            {
                int l = Math.Min(c.Nuyen, 10 + c.Level);
                int was = c.Hp;
                c.Nuyen -= l;
                // As with strain, HP is floored at 1 here, so a street event cannot knock the
                // runner out.
                c.Hp = Math.Max(1, c.Hp - Dice.D(6));
                int lost = was - c.Hp;
                flavor.Append("Ill omen. -" + Coin.Format(l) + (lost > 0 ? ", -" + lost + " HP (now " + c.Hp + ")" : "") + ".");
            }
            else
            {
                int fee = 8 + roll;
                int was = c.Hp;
                // fee / 2 uses integer division. A roll of 9 gives fee 17 and pays 8.
                c.Nuyen += fee / 2; c.Xp += 5;
                c.Hp = Math.Max(1, c.Hp - Dice.D(4));
                int lost = was - c.Hp;
                flavor.Append("Mixed. +" + Coin.Format(fee / 2) + ", +5 XP" + (lost > 0 ? ", -" + lost + " HP (now " + c.Hp + ")" : "") + ".");
            }
            G.News.Insert(0, new NewsItem { Text = c.Name + ": " + ev.Name + "." });
            return new ActionResult { Ok = true, Title = "Street", Flavor = flavor.ToString() };
        }

        // --- Character ---
        public ActionResult Create(int userId, string userName, string name, string gender, string archetype)
        {
            // Allows one living runner per user.
            if (GetByUser(userId) != null) return ActionResult.Fail("You already walk this sprawl.");
            // GateName writes the trimmed name back into name through its out argument. Taken
            // names are only those of living runners, compared without regard to case, so a dead
            // runner's handle can be used again.
            ActionResult nameGate = GateName(name, G.Characters.Where(x => x.Alive).Select(x => x.Name), "That handle is already on the grid.", out name);
            if (nameGate != null) return nameGate;
            // The archetype must exactly match, case included, a catalog entry name.
            if (!Catalogs.Archetypes.Any(a => a.Name == archetype))
                return ActionResult.Fail("That calling is not on the board.");
            var c = WorldGen.NewCharacter(G, userId, userName, name, gender, archetype);
            _store.Save();
            // The third argument is the empty flavor; actions that spend no turns pass "" there.
            return ActionResult.Win("Jacked in", c.Name + ", " + c.Title + " " + c.Archetype + ". HP " + c.Hp + ". " + Coin.Format(c.Nuyen) + ".", "");
        }

        /// <summary>
        /// Returns null when the name is acceptable and a failure otherwise. Null raw becomes ""
        /// and fails the length rule. Length is measured after trimming, so "  ab  " becomes "ab"
        /// and is refused.
        /// </summary>
        internal static ActionResult GateName(string raw, IEnumerable<string> taken, string takenLine, out string name)
        {
            name = (raw ?? "").Trim();
            if (name.Length < 3 || name.Length > 25) return ActionResult.Fail("A name is 3 to 25 characters.");
            // C# lambdas cannot capture an out parameter, so the name is copied into a local
            // before the comparison lambda uses it.
            string candidate = name;
            if (taken != null && taken.Any(x => string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase)))
                return ActionResult.Fail(takenLine);
            return null;
        }

        // --- Missions ---
        public ActionResult Mission(Character c)
        {
            // A street fixer job chosen at random from the mission catalog; matrix is false.
            return RunJob(c, Dice.Pick(Catalogs.Missions), false);
        }
        public ActionResult JackIn(Character c)
        {
            // The deck check comes before RunJob, so a runner without a deck loses no turn.
            if (c.Gear?.Deck == null) return ActionResult.Fail("No cyberdeck. Buy one from the Merchant. The grid will not take a prayer.");
            return RunJob(c, Dice.Pick(Catalogs.MatrixMissions), true);
        }
        /// <summary>
        /// Spends one turn and builds the roll from Dice.D(10) + Dice.D(10) + stat + skill + gear +
        /// tricks, less meat strain. The DC is max(10, JobDc + band offset − ease). A win adds XP
        /// and Loot. A loss costs XP (floored at 0) plus dumpshock and deck heat for matrix runs,
        /// or nuyen and HP for street runs; 0 HP goes to Crawl.
        /// </summary>
        private ActionResult RunJob(Character c, MissionDef m, bool matrix)
        {
            // A successful Spend may carry a street-event Flavor, which is passed on to whichever
            // result this method returns.
            ActionResult spent = Spend(c, 1);
            if (spent != null && !spent.Ok) return spent;
            // Cyberware adds to both the stat and the skill through WorldGen.
            int stat = c.Stats.Get(m.Stat) + WorldGen.WareBuff(c, m.Stat);
            int skill = c.Skills.Get(m.Skill) + WorldGen.SkillWare(c, m.Skill);
            var gb = WorldGen.GearBonus(c, m.Skill, m.Gear);
            int trick = WorldGen.TrickPower(c, "mission") + WorldGen.CrewHelp(c, m.Skill);
            // Matrix runs also add the hack trick and the home jackpoint bonus.
            if (matrix)
                trick += WorldGen.TrickPower(c, "hack") + WorldGen.Jackpoint(c);
            // Skills whose names contain "cool" or "street" get the cool trick and take the full
            // meat strain. Every other skill takes only half, by integer division: strain 3 costs
            // 3 in the first case and 1 in the second.
            if (m.Skill.IndexOf("cool", StringComparison.OrdinalIgnoreCase) >= 0 || m.Skill.IndexOf("street", StringComparison.OrdinalIgnoreCase) >= 0)
                trick += WorldGen.TrickPower(c, "cool") - WorldGen.MeatStrain(c);
            else
                trick -= WorldGen.MeatStrain(c) / 2;
            if (m.Skill.IndexOf("security", StringComparison.OrdinalIgnoreCase) >= 0)
                trick += WorldGen.TrickPower(c, "security");
            int roll = Dice.D(10) + Dice.D(10) + stat + skill + gb.Item1 + trick;
            string band; int offset; MissionBand(c.Level, out band, out offset);
            int baseDc = WorldGen.JobDc(c.Level, matrix);
            int ease = 0;
            if (!matrix)
            {
                // Ease from rumors and callings is used up only by street jobs. A matrix run
                // leaves it stored for the next fixer job.
                ease = c.MissionEase;
                c.MissionEase = 0;
            }
            // The floor keeps a job at DC 10 or more whatever the ease. Base 6 + offset 5 − ease 8
            // = 3 becomes 10.
            int dc = Math.Max(10, baseDc + offset - ease);
            string story = "";
            if (matrix && WorldGen.Jackpoint(c) > 0)
                story += "\nJackpoint from the " + HomeNames.Names[c.HomeLevel - 1] + " (+" + WorldGen.Jackpoint(c) + ").";
            if (c.DeckHeat > 0 && matrix) story += "\nThe deck is still hot (−" + c.DeckHeat + ").";
            if (WorldGen.MeatStrain(c) > 0) story += "\nMeat strain " + WorldGen.MeatStrain(c) + " gnaws the roll.";
            string head = m.Start + "\n\n" + m.Name + " (" + m.Stat + " + " + m.Skill + ")\n" + m.Doing + gb.Item2 + story + "\n\nYou roll " + roll + " against " + dc + " (" + band + ")." + (ease > 0 ? "\nA rumor eases the work (−" + ease + ")." : "");
            if (roll >= dc)
            {
                // A win at level 8 gives 16 + 24 + Dice.Range(0, 10) XP.
                int xp = 16 + c.Level * 3 + Dice.Range(0, 10);
                c.Xp += xp;
                string loot = Loot(c, matrix);
                G.News.Insert(0, new NewsItem { Text = matrix ? c.Name + " jacks out with paydata: " + m.Name + "." : c.Name + " closes a fixer job: " + m.Name + "." });
                _store.Save();
                return ActionResult.Win(m.Name, head + "\n\n" + m.Win + "\n" + loot, spent != null ? spent.Flavor : null);
            }
            int lossXp = 4 + c.Level;
            if (matrix)
            {
                // Dumpshock damage includes the full meat strain on top of the random range.
                int dmg = Dice.Range(5, 12) + WorldGen.MeatStrain(c);
                c.Hp = Math.Max(0, c.Hp - dmg);
                // Deck heat grows by 2 + Dice.D(2) on each failed run and is capped at 8. Daily
                // sets it back to 0.
                c.DeckHeat = Math.Min(8, c.DeckHeat + 2 + Dice.D(2));
                // XP is floored at 0, so a failed job never leaves negative XP.
                c.Xp = Math.Max(0, c.Xp - lossXp);
                _store.Save();
                var j = new ActionResult { Ok = false, Title = m.Name, Text = head + "\n\n" + m.Lose + "\nDumpshock −" + dmg + " HP (now " + c.Hp + "). Deck heat " + c.DeckHeat + ". −" + lossXp + " XP. Dawn cools the deck.", Flavor = spent != null ? spent.Flavor : null };
                // The failure text goes to Crawl so the knockout screen still shows what happened
                // on the job.
                if (c.Hp <= 0) return Crawl(c, j.Text);
                return j;
            }
            // The street loss is capped by current nuyen. Level 6 loses min(nuyen, 20).
            int lostCoin = Math.Min(c.Nuyen, 8 + c.Level * 2);
            int was = c.Hp;
            c.Nuyen -= lostCoin;
            // HP is floored at 0 here, unlike the street event, so a failed job can trigger Crawl.
            c.Hp = Math.Max(0, c.Hp - Dice.Range(2, 8));
            c.Xp = Math.Max(0, c.Xp - lossXp);
            int lost = was - c.Hp;
            ActionResult fail = new ActionResult { Ok = false, Title = m.Name, Text = head + "\n\n" + m.Lose + "\nLost " + Coin.Format(lostCoin) + (lost > 0 ? ", -" + lost + " HP (now " + c.Hp + ")" : "") + ", -" + lossXp + " XP.", Flavor = spent != null ? spent.Flavor : null };
            _store.Save();
            if (c.Hp <= 0) return Crawl(c, fail.Text);
            return fail;
        }

        // Difficulty band: mostly easy at low levels, harder as the level climbs.
        private static void MissionBand(int level, out string tag, out int offset)
        {
            // The band is rolled in three level ranges and then turned into a text tag and a DC
            // offset. Band 0 adds 4 + Dice.D(3), band 1 adds 8 + Dice.D(3) and band 2 adds 12 +
            // Dice.D(4).
            double r = Dice.NextDouble();
            int band;
            if (level <= 10)
            {
                double t = (level - 1) / 9.0;
                // For levels 1 to 10 the easy chance falls in a straight line from 0.75 at level 1
                // to 0.25 at level 10. Level 5 gives t = 4/9, so about 0.53; any other roll is
                // moderate.
                double pEasy = 0.75 - t * 0.50;
                band = r < pEasy ? 0 : 1;
            }
            else if (level <= 30)
            {
                double t = (level - 11) / 19.0;
                // For levels 11 to 30 the challenging chance rises from 0.12 to 0.40, and the easy
                // band cannot occur. Level 20 gives t = 9/19, so about 0.25.
                double pChallenge = 0.12 + t * 0.28;
                band = r < pChallenge ? 2 : 1;
            }
            else
            {
                // Above level 30 moderate and challenging are equally likely.
                band = r < 0.5 ? 1 : 2;
            }
            if (band == 0) { tag = "somewhat easy"; offset = 4 + Dice.D(3); }
            else if (band == 1) { tag = "moderate"; offset = 8 + Dice.D(3); }
            else { tag = "challenging"; offset = 12 + Dice.D(4); }
        }

        /// <summary>
        /// Makes three separate chance rolls: nuyen (85% in the matrix, 75% on the street), bonus
        /// XP (35%) and, on street jobs only, a 10% gear find. It returns a one-line summary; "got"
        /// collects the pieces.
        /// </summary>
        private string Loot(Character c, bool matrix = false)
        {
            var got = new List<string>();
            if (Dice.NextDouble() < (matrix ? 0.85 : 0.75))
            {
                // Level 4 pays 22 + 12 + Dice.D(16) in the matrix, or 16 + 12 + Dice.D(16) on the
                // street.
                int pay = (matrix ? 22 : 16) + c.Level * 3 + Dice.D(16);
                c.Nuyen += pay; got.Add(Coin.Format(pay));
            }
            if (Dice.NextDouble() < 0.35)
            {
                int xp = 6 + Dice.D(8);
                c.Xp += xp; got.Add(xp + " extra XP");
            }
            if (!matrix && Dice.NextDouble() < 0.10)
            {
                // Only items inside the runner's license rank can drop. Ordering by a random key
                // shuffles them, and the first one is taken.
                var find = G.Market.Where(i => i.Rank <= WorldGen.LicenseRank(c.Level)).OrderBy(_ => Dice.NextDouble()).FirstOrDefault();
                // keepBetter true means a find no better than what is equipped is sold for a fifth
                // of its cost instead of replacing it.
                if (find != null) { string note; Equip(c, Clone(find), out note, true); got.Add(note); }
            }
            // The empty result differs by job type, so a run that pays nothing still says
            // something.
            if (got.Count == 0) return matrix ? "You jack out clean. The host kept its hush money." : "The fixer nods. Nothing else.";
            return (matrix ? "Paydata: " : "Gained ") + string.Join(", ", got) + ".";
        }

        // --- Barrens ---
        public ActionResult BarrensHunt(Character c, string npcId)
        {
            // Checked before the mark lookup so a runner in a fight gets the busy message and not
            // a stale-mark one; Spend checks the same thing again.
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // The lookup comes before Spend, so a mark that has already gone costs no turn.
            var npc = c.Barrens.FirstOrDefault(x => x.Id == npcId);
            if (npc == null) return ActionResult.Fail("That mark already bled out or ran.");
            ActionResult spent = Spend(c, 1);
            if (spent != null && !spent.Ok) return spent;
            // Fight kind "barrens" plus BarrensId is what lets WinFight find and replace this mark
            // when the fight is won.
            c.Fight = Combat.FromNpc(npc, "barrens", "the Barrens");
            c.Fight.BarrensId = npc.Id;
            c.Fight.Log.Add("You hunt " + npc.Name + " \"" + npc.Handle + "\" (Lvl " + npc.Level + ") through the Barrens.");
            // Joytoy buffs stay on the character until a fight clears them, so they are announced
            // when the fight opens.
            if (c.CombatAtkBuff > 0 || c.CombatDefBuff > 0)
                c.Fight.Log.Add("Afterglow" + (string.IsNullOrEmpty(c.CombatBuffFrom) ? "" : " from " + c.CombatBuffFrom) + " is still in the blood.");
            _store.Save();
            return ActionResult.Win("The Barrens", npc.Name + " \"" + npc.Handle + "\" (Lvl " + npc.Level + "). HP " + npc.Hp + ". Choose your blow.", spent != null ? spent.Flavor : null);
        }

        /// <summary>
        /// Plays one round of the open NPC fight. The foe's HP is checked before the player's, so
        /// when both drop in the same round the player wins.
        /// </summary>
        public ActionResult FightMove(Character c, string move)
        {
            var f = c.Fight;
            if (f == null) return ActionResult.Fail("No one stands against you.");
            string log = Combat.PlayRound(c, f, move);
            // WinFight clears the fight and saves, so nothing more is needed on this path.
            if (f.FoeHp <= 0) return WinFight(c, f);
            if (c.Hp <= 0)
            {
                // Full log first so the crawl screen shows the whole fight, not one line.
                string full = string.Join("\n", f.Log);
                // Crawl clears Fight and buffs too. Clearing them here first also empties the
                // fight state before Crawl runs its own steps.
                c.Fight = null;
                Combat.ClearFightBuffs(c);
                return Crawl(c, full);
            }
            // The fight goes on: state is saved and the round's log is returned for the next move.
            _store.Save();
            return ActionResult.Win("Clash", log, "");
        }

        /// <summary>
        /// Rewards grow with foe level. Foe level 7 gives 28 + 42 + Dice.Range(4, 18) XP and 18 +
        /// 35 + Dice.Range(0, 24) nuyen, with 8 more XP for a calling duel. After that each fight
        /// kind updates its own world state.
        /// </summary>
        private ActionResult WinFight(Character c, FightState f)
        {
            string foe = string.IsNullOrEmpty(f.FoeHandle) ? f.FoeName : f.FoeName + " \"" + f.FoeHandle + "\"";
            int xp = 28 + f.FoeLevel * 6 + Dice.Range(4, 18);
            int nuyen = 18 + f.FoeLevel * 5 + Dice.Range(0, 24);
            if (f.Kind == "calling") xp += 8;
            c.Xp += xp;
            c.Nuyen += nuyen;
            c.PveWins++;
            // Buffs are cleared on every win, so joytoy buffs last exactly one fight.
            Combat.ClearFightBuffs(c);
            string text = string.Join("\n", f.Log) + "\n" + foe + " goes down. +" + xp + " XP, +" + Coin.Format(nuyen) + ".";
            if (f.Kind == "barrens")
            {
                // The won mark is found by id, written to the ledger and removed, and a fresh mark
                // is always added. The list stays at five even if the id was not found.
                var wnpc = c.Barrens == null ? null : c.Barrens.FirstOrDefault(n => n.Id == f.BarrensId);
                if (wnpc != null) { LedgerInk.Write(G, "npc", c.UserId, c.Name, 0, wnpc.Id, wnpc.Handle); c.Barrens.Remove(wnpc); }
                c.Barrens.Add(WorldGen.MakeWanted(c.Level, false));
                G.News.Insert(0, new NewsItem { Text = c.Name + " collects a Barrens bounty on " + (string.IsNullOrEmpty(f.FoeHandle) ? f.FoeName : f.FoeHandle) + "." });
            }
            else if (f.Kind == "dungeon")
            {
                // Marking the room done with its NPC dead makes SewerMove treat it as cleared and
                // not start the fight again.
                var room = c.Dungeon == null ? null : c.Dungeon.FirstOrDefault(r => r.Index == f.RoomIndex);
                if (room != null)
                {
                    room.Done = true; room.Kind = "monster";
                    room.NpcDead = true;
                    room.Result = "A thing in the dark. You won.";
                    // Winning the last unvisited room's fight can also pay the full-maze bonus.
                    MaybeMazeBonus(c, room);
                    text += "\n" + room.Result;
                }
            }
            else if (f.Kind == "district")
            {
                var d = G.Districts == null ? null : G.Districts.FirstOrDefault(x => x.Id == f.DistrictId);
                if (d != null)
                {
                    // Claim only happens if the district still exists; a district removed
                    // mid-fight gives plain rewards.
                    Claim(c, d);
                    text += "\n" + d.Name + " is yours.";
                    G.News.Insert(0, new NewsItem { Text = c.Name + " takes " + d.Name + " from " + f.FoeName + "." });
                }
            }
            else if (f.Kind == "calling")
                text += "\nThe calling pays extra XP.";
            // The fight is cleared only after the kind-specific branches, which read fields of f.
            c.Fight = null;
            _store.Save();
            return ActionResult.Win("Victory", text, "");
        }

        // --- Base & leveling ---
        public ActionResult BuyHome(Character c)
        {
            // A live fight or duel blocks buying, like most shop actions.
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // Home levels run from 0 (none) to 10. Level 10 is the top.
            if (c.HomeLevel >= 10) return ActionResult.Fail("The Neon Citadel is already yours.");
            int next = c.HomeLevel + 1;
            // Names is read at next − 1, so the ten home levels use entries 0 to 9.
            int cost = HomeNames.Cost(next);
            if (c.Nuyen < cost) return ActionResult.Fail("The " + HomeNames.Names[next - 1] + " wants " + Coin.Format(cost) + ".");
            c.Nuyen -= cost;
            c.HomeLevel = next;
            G.News.Insert(0, new NewsItem { Text = c.Name + " claims a " + HomeNames.Names[next - 1] + " (Home " + next + ")." });
            _store.Save();
            return ActionResult.Win("Home Base", "You now keep the " + HomeNames.Names[next - 1] + " (level " + next + ").", "");
        }

        /// <summary>
        /// A home (level 1 or more) is needed first and level 50 is the cap. XP for the next level
        /// is taken off and the rest kept: 130 XP against a cost of 100 leaves 30. Every fifth
        /// level gets three trick offers.
        /// </summary>
        public ActionResult LevelUp(Character c)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            if (c.HomeLevel < 1) return ActionResult.Fail("You need a stack of your own first. Buy a Capsule Stack (" + Coin.Format(HomeNames.Cost(1)) + "). Then spend XP here.");
            if (c.Level >= 50) return ActionResult.Fail("Edgerunner. There is no higher chair.");
            int need = Titles.XpToNext(c.Level);
            if (c.Xp < need) return ActionResult.Fail("Need " + need + " XP to rise. You have " + c.Xp + ".");
            c.Xp -= need;
            c.Level++;
            string ps, bs, qs, es;
            // GrantLevel applies the level gain and reports HP gained plus four stat-gain strings
            // for the message.
            int hp = WorldGen.GrantLevel(c, out ps, out bs, out qs, out es);
            G.News.Insert(0, new NewsItem { Text = c.Name + " rises to " + c.Title + " (Level " + c.Level + ")." });
            string tricks = "";
            // Only the level just reached counts: 9 to 10 makes offers, 10 to 11 does not.
            if (c.Level % 5 == 0)
            {
                OfferTitleTricks(c);
                tricks = " New title: " + c.Title + ". Three street tricks wait at Home Base — pick one.";
            }
            _store.Save();
            return ActionResult.Win("Upgrade", "Level " + c.Level + " — " + c.Title + ". +" + ps + "/+" + bs + " · +" + qs + "/+" + es + ". HP +" + hp + ". " + c.Xp + " XP remain." + tricks, "");
        }

        // --- Market & doctor ---
        public ActionResult BuyItem(Character c, string category, int rank)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // The stall is found by exact category and rank. A category with no item at that rank
            // fails before any license or price check.
            var it = G.Market.FirstOrDefault(x => x.Category == category && x.Rank == rank);
            if (it == null) return ActionResult.Fail("The stall is empty of that sin.");
            // The rank license depends on character level only; the same rule holds at the street
            // doc.
            if (!WorldGen.Licensed(c.Level, it.Rank))
                return ActionResult.Fail("The stall will not sell rank " + it.Rank + " to a " + c.Title + ". Your license carries rank " + WorldGen.LicenseRank(c.Level) + ".");
            if (c.Nuyen < it.Cost) return ActionResult.Fail("Price " + Coin.Format(it.Cost) + ".");
            c.Nuyen -= it.Cost;
            string note;
            // The character gets a new MarketItem object, so changing the equipped piece does not
            // touch the stall entry.
            Equip(c, Clone(it), out note);
            _store.Save();
            return ActionResult.Win("Merchant", note, "");
        }

        /// <summary>
        /// The price is fixed before healing: 20 + 5 per missing HP, charged in full even if the
        /// heal falls short. MaxHp 40 at HP 25 means 15 missing and a price of 95. With Biomed 6
        /// and Endurance 8 the heal is 8 + 2 + 2 + Dice.D(10) + ware/4, capped at 15.
        /// </summary>
        public ActionResult DocHeal(Character c)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            if (c.Hp >= c.MaxHp) return ActionResult.Fail("You are already whole, in the way chrome is whole.");
            int missing = c.MaxHp - c.Hp;
            int cost = 20 + missing * 5;
            if (c.Nuyen < cost) return ActionResult.Fail("The butcher wants " + Coin.Format(cost) + " to sew you.");
            c.Nuyen -= cost;
            int heal = Math.Min(missing, 8 + c.Skills.Biomed / 3 + c.Stats.Endurance / 4 + Dice.D(10) + WorldGen.WareBuff(c, "hp") / 4);
            // The extra Min to MaxHp is redundant because heal is already capped at missing, but
            // it keeps HP in range.
            c.Hp = Math.Min(c.MaxHp, c.Hp + heal);
            _store.Save();
            return ActionResult.Win("Street Doc", "Needles and tape. +" + heal + " HP (" + c.Hp + "/" + c.MaxHp + "). Paid " + Coin.Format(cost) + ".", "");
        }

        /// <summary>
        /// Street doc ware is one of a kind. Buying removes it from G.StreetDoc, so no other runner
        /// can buy the same piece.
        /// </summary>
        public ActionResult BuyWare(Character c, string id)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            var w = G.StreetDoc.FirstOrDefault(x => x.Id == id);
            if (w == null) return ActionResult.Fail("That piece already walked out in someone else.");
            if (!WorldGen.Licensed(c.Level, w.Rank))
                return ActionResult.Fail("The doc will not put rank " + w.Rank + " in a " + c.Title + ". Your license carries rank " + WorldGen.LicenseRank(c.Level) + ".");
            if (c.Nuyen < w.Cost) return ActionResult.Fail("Price " + Coin.Format(w.Cost) + ".");
            // The meat limit is checked after the price, so a runner short of both sees the price
            // message first.
            if (c.MeatLeft < w.MeatCost)
                return ActionResult.Fail("Meat limit. You have " + c.MeatLeft + " left. This costs " + w.MeatCost + " meat. Rip something out first or live with the flesh you have.");
            c.Nuyen -= w.Cost;
            G.StreetDoc.Remove(w);
            c.Ware.Add(w);
            // Only ware whose Buff is "hp" changes HP; any other buff does nothing in ApplyWareHp.
            ApplyWareHp(c, w, true);
            _store.Save();
            return ActionResult.Win("Installed", w.Name + " is under the skin. Meat " + c.MeatUsed + "/" + c.Stats.Meat + ".", "");
        }

        /// <summary>
        /// The rip-out fee is max(20, cost / 10), and a fifth of the cost comes back as scrap. Cost
        /// 500 means fee 50 and scrap 100, a net gain of 50; cost 100 means fee 20 and scrap 20, a
        /// net of 0. The removed piece does not go back to the doc's stock.
        /// </summary>
        public ActionResult RemoveWare(Character c, string id)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            var w = c.Ware.FirstOrDefault(x => x.Id == id);
            if (w == null) return ActionResult.Fail("That is not in you.");
            int cost = Math.Max(20, w.Cost / 10);
            if (c.Nuyen < cost) return ActionResult.Fail("Rip-out fee " + Coin.Format(cost) + ".");
            c.Nuyen -= cost;
            c.Ware.Remove(w);
            ApplyWareHp(c, w, false);
            int scrap = w.Cost / 5;
            c.Nuyen += scrap;
            _store.Save();
            return ActionResult.Win("Extracted", w.Name + " comes out screaming. Fee " + Coin.Format(cost) + ", scrap " + Coin.Format(scrap) + ". Meat " + c.MeatUsed + "/" + c.Stats.Meat + ".", "");
        }

        /// <summary>
        /// On install Power × 2 is added to both MaxHp and current HP; Power 3 gives +6 / +6. On
        /// removal MaxHp loses the same amount but not below 8, and HP is lowered to the new MaxHp
        /// if above it.
        /// </summary>
        private static void ApplyWareHp(Character c, WareItem it, bool install)
        {
            if (!string.Equals(it.Buff, "hp", StringComparison.OrdinalIgnoreCase)) return;
            int bonus = it.Power * 2;
            if (install)
            {
                c.MaxHp += bonus;
                c.Hp += bonus;
            }
            else
            {
                c.MaxHp = Math.Max(8, c.MaxHp - bonus);
                c.Hp = Math.Min(c.Hp, c.MaxHp);
            }
        }

        // --- Rumors ---
        public ActionResult Rumor(Character c)
        {
            // One turn for a rumor. The roll is Dice.D(10) + Dice.D(10) + Streetwise + Cool / 2 +
            // Luck / 2 + cool trick + crew help − strain, against 16 + level / 3.
            ActionResult spent = Spend(c, 1);
            if (spent != null && !spent.Ok) return spent;
            var r = Dice.Pick(Catalogs.Rumors);
            int strain = WorldGen.MeatStrain(c);
            int roll = Dice.D(10) + Dice.D(10) + c.Skills.Streetwise + c.Skills.Cool / 2 + c.Stats.Luck / 2
                + WorldGen.TrickPower(c, "cool") + WorldGen.CrewHelp(c, "Streetwise") - strain;
            int dc = 16 + c.Level / 3;
            var msg = new System.Text.StringBuilder(r.Name + ".\n" + r.Flavor + "\n\nStreetwise + Cool + Luck. Roll " + roll + " vs " + dc + ".\n");
            // A failed roll ends non-bad rumors with a 25% pickpocket chance. Bad rumors skip this
            // test and always reach their penalty below, whatever the roll.
            if (roll < dc && r.Kind != "bad")
            {
                msg.Append("The rumor sours. You paid for smoke.");
                if (Dice.NextDouble() < 0.25)
                {
                    int lost = Math.Min(c.Nuyen, 8 + c.Level);
                    c.Nuyen -= lost;
                    msg.Append(" Someone picks your pocket for " + Coin.Format(lost) + ".");
                }
                _store.Save();
                return new ActionResult { Ok = false, Title = r.Name, Text = msg.ToString(), Flavor = spent != null ? spent.Flavor : null };
            }
            switch (r.Kind)
            {
                case "ease":
                    // This sets MissionEase and overwrites any earlier value, while callings add
                    // to it.
                    c.MissionEase = 4 + Dice.D(4);
                    msg.Append("The next fixer job is softer (−" + c.MissionEase + ").");
                    break;
                case "hunt":
                    c.HuntBuff = 3 + Dice.D(3);
                    msg.Append("You know where the mark sleeps. Next Barrens fight +" + c.HuntBuff + " attack.");
                    break;
                case "payday":
                {
                    int g = 20 + c.Level * 4 + Dice.D(20);
                    c.Nuyen += g; c.Xp += 6;
                    msg.Append("You follow it. +" + Coin.Format(g) + ", +6 XP.");
                    break;
                }
                case "ware":
                {
                    // Only lists two random pieces from the doc's tray with their prices; nothing
                    // is bought.
                    var picks = G.StreetDoc.OrderBy(_ => Dice.NextDouble()).Take(2).Select(w => w.Name + " (" + Coin.Format(w.Cost) + ")").ToArray();
                    msg.Append("The butcher's tray today: " + string.Join(", ", picks) + ". +4 XP.");
                    c.Xp += 4;
                    break;
                }
                case "intel":
                {
                    c.Xp += 10 + c.Level;
                    msg.Append("You file it away. +" + (10 + c.Level) + " XP. The news ticker will lie about this tomorrow.");
                    G.News.Insert(0, new NewsItem { Text = "Club Neon whisper: " + r.Name + "." });
                    break;
                }
                case "bad":
                {
                    int was = c.Hp;
                    // The bad rumor floors HP at 0, so it is the rumor path that can end in Crawl.
                    c.Hp = Math.Max(0, c.Hp - Dice.Range(3, 10));
                    int lost = was - c.Hp;
                    int l = Math.Min(c.Nuyen, 12 + c.Level * 2);
                    c.Nuyen -= l;
                    msg.Append("Cops, a gang, or worse. -" + Coin.Format(l) + (lost > 0 ? ", -" + lost + " HP (now " + c.Hp + ")" : "") + ".");
                    break;
                }
                default:
                {
                    if (Dice.NextDouble() < 0.5)
                    {
                        int g = 10 + c.Level * 2;
                        c.Nuyen += g; c.Xp += 5;
                        msg.Append("It pays. +" + Coin.Format(g) + ", +5 XP.");
                    }
                    else
                    {
                        int was = c.Hp;
                        // The default risk floors at 1 HP and never knocks the runner out.
                        c.Hp = Math.Max(1, c.Hp - Dice.D(6));
                        int lost = was - c.Hp;
                        msg.Append("It costs. " + (lost > 0 ? "-" + lost + " HP (now " + c.Hp + ")." : "No blood drawn."));
                    }
                    break;
                }
            }
            _store.Save();
            // Crawl gets the whole rumor text so the knockout screen explains it.
            if (c.Hp <= 0) return Crawl(c, msg.ToString());
            return ActionResult.Win(r.Name, msg.ToString(), spent != null ? spent.Flavor : null);
        }

        // --- Sewers ---
        public ActionResult EnterSewers(Character c)
        {
            // Sewers can be entered once per local day. A built maze dated today either reports
            // the runner still below or refuses entry until tomorrow.
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // MazeReady guards against a dungeon that is missing or malformed: one of those is
            // rebuilt and charged again even on the same day.
            if (MazeReady(c) && c.LastDungeonDate?.Date == DateTime.Now.Date)
            {
                if (c.DungeonHere > 0) return ActionResult.Win("The dark", "You are still below.", "");
                return ActionResult.Fail("The pipes are closed to you until tomorrow.");
            }
            // The sewers cost five turns at once.
            ActionResult spent = Spend(c, 5);
            if (spent != null && !spent.Ok) return spent;
            c.LastDungeonDate = DateTime.Now.Date;
            c.Dungeon = WorldGen.NewDungeon(c.Level);
            // Room 1 is the entrance. LeaveSewers and Crawl set DungeonHere to 0 as the not-below
            // marker.
            c.DungeonHere = 1;
            var start = Here(c);
            start.Visited = true;
            start.Done = true;
            start.Kind = "entrance";
            start.Result = "The ladder back to street level.";
            _store.Save();
            return ActionResult.Win("The dark", "Twenty-five chambers under the city, a maze. A tenth of the doors lie. A quarter of the rooms hunt. You have paid five turns. Listen, search, walk.", spent != null ? spent.Flavor : null);
        }

        /// <summary>
        /// Moving costs no turns. Only visible doors can be used, meaning ordinary doors and secret
        /// doors already found. Entering a room with a live NPC starts a fight, an unresolved room
        /// rolls a random outcome, and a resolved room just shows its text again.
        /// </summary>
        public ActionResult SewerMove(Character c, string dir)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            var room = Here(c);
            if (room == null) return ActionResult.Fail("You are not below.");
            var door = VisibleDoors(room).FirstOrDefault(d => d.Dir == dir);
            if (door == null) return ActionResult.Fail("No way that way. Search if the bulkhead is lying.");
            var next = c.Dungeon.FirstOrDefault(x => x.Index == door.ToIndex);
            if (next == null) return ActionResult.Fail("The pipes ate that door.");
            // Position and Visited change before the room is resolved, so a fight or event below
            // happens in the new room.
            c.DungeonHere = next.Index;
            next.Visited = true;
            // NpcDead is checked so a room cleared through WinFight is not fought again.
            if (next.HasNpc && !next.NpcDead) return SewerNpcFight(c, next);
            if (!next.Done) return SewerRandom(c, next);
            MaybeMazeBonus(c, next);
            _store.Save();
            return ActionResult.Win("Chamber " + next.Index, next.Flavor + (string.IsNullOrEmpty(next.Result) ? "" : "\n" + next.Result), "");
        }

        /// <summary>
        /// One listen per room, tracked by room.Listened. A breadth-first search finds the nearest
        /// live NPC by door steps. With none in reach the runner still rolls against a quiet DC, so
        /// a failure does not prove the pipes are empty.
        /// </summary>
        public ActionResult SewerListen(Character c)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            var room = Here(c);
            if (room == null) return ActionResult.Fail("You are not below.");
            if (room.Listened) return ActionResult.Fail("You already listened here.");
            room.Listened = true;
            // Awareness ware plus Streetwise and Security skill ware all help hearing.
            int ware = WorldGen.WareBuff(c, "Awareness") + WorldGen.SkillWare(c, "Streetwise") + WorldGen.SkillWare(c, "Security");
            int streetwise = c.Skills == null ? 0 : c.Skills.Streetwise;
            int security = c.Skills == null ? 0 : c.Skills.Security;
            string dir; int dist; DungeonRoom prey;
            if (!NearestNpc(c, room, out dir, out dist, out prey))
            {
                int quietRoll = Dice.D(10) + Dice.D(10) + c.Stats.Awareness + streetwise / 3 + ware;
                // Quiet DC at level 9 is 18 + 3 = 21.
                int quietDc = 18 + c.Level / 3;
                _store.Save();
                if (quietRoll >= quietDc)
                    return ActionResult.Win("Listen", "Awareness and Streetwise. Roll " + quietRoll + " vs " + quietDc + ". The pipes are empty of hunters in earshot.", "");
                return ActionResult.Fail("Listen fails. Roll " + quietRoll + " vs " + quietDc + ". Drip, bass, your own chrome. You cannot swear it is empty.");
            }
            // Stealthy prey adds 6, loud prey subtracts 3, and any other type adds 2.
            int hush = prey.NpcType == "stealth" ? 6 : prey.NpcType == "loud" ? -3 : 2;
            // Stealth prey two steps away at NPC level 16 gives 16 + 4 + 6 + 2 = 28.
            int dc = 16 + dist * 2 + hush + prey.NpcLevel / 8;
            int roll = Dice.D(10) + Dice.D(10) + c.Stats.Awareness + streetwise / 3 + security / 4 + ware;
            _store.Save();
            if (roll < dc)
            {
                string miss = prey.NpcType == "stealth" ? "A hush on the comms. Stealth beats your ear." : "A scrape, then pumps. You cannot place it.";
                return ActionResult.Fail("Listen fails. Roll " + roll + " vs " + dc + ". " + miss);
            }
            // Distance 1 reads as close, 2 or 3 as not far, and more as deep in the maze.
            string range = dist <= 1 ? "close" : dist <= 3 ? "not far" : "deep in the maze";
            string pace = prey.NpcType == "loud" ? "Heavy, careless." : prey.NpcType == "stealth" ? "Soft. Hunting, or hiding." : "A living pace.";
            return ActionResult.Win("Listen", "Awareness and Streetwise. Roll " + roll + " vs " + dc + ". Noise " + DirWord(dir) + ", " + range + ". " + pace, "");
        }

        /// <summary>
        /// One search per room. The DC is 22 + cover + level / 3, where cover comes from a live NPC
        /// in the same room. Level 9 with a loud NPC gives 22 − 2 + 3 = 23. Success shows every
        /// hidden door in the room at once.
        /// </summary>
        public ActionResult SewerSearch(Character c)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            var room = Here(c);
            if (room == null) return ActionResult.Fail("You are not below.");
            if (room.Searched) return ActionResult.Fail("You already searched this chamber.");
            room.Searched = true;
            // An empty door list is made so the hidden query below never meets null.
            if (room.Doors == null) room.Doors = new List<DungeonDoor>();
            // The hidden doors are gathered before the roll so they can be revealed and named
            // together on success.
            var hidden = room.Doors.Where(d => d.Secret && !d.Found).ToList();
            int cover = 0;
            if (room.HasNpc && !room.NpcDead)
                cover = room.NpcType == "stealth" ? 5 : room.NpcType == "loud" ? -2 : 2;
            // Cover is 0 when the room has no live NPC, so an empty room is searched at 22 + level
            // / 3.
            int dc = 22 + cover + c.Level / 3;
            int ware = WorldGen.WareBuff(c, "Awareness") + WorldGen.SkillWare(c, "Security") + WorldGen.SkillWare(c, "Technical");
            int security = c.Skills == null ? 0 : c.Skills.Security;
            int technical = c.Skills == null ? 0 : c.Skills.Technical;
            int roll = Dice.D(10) + Dice.D(10) + c.Stats.Awareness + security / 3 + technical / 4 + ware;
            if (roll < dc)
            {
                _store.Save();
                return ActionResult.Fail("Search fails. Roll " + roll + " vs " + dc + ". Grime, rivets, your own HUD. No seam gives itself up.");
            }
            if (hidden.Count == 0)
            {
                _store.Save();
                return ActionResult.Win("Search", "Awareness and Security. Roll " + roll + " vs " + dc + ". The walls are honest. No hidden door here.", "");
            }
            // Found doors then appear in VisibleDoors, in SewerMove and with a star on the map.
            foreach (var door in hidden) door.Found = true;
            string ways = string.Join(", ", hidden.Select(d => DirWord(d.Dir)));
            _store.Save();
            return ActionResult.Win("Search", "Awareness and Security. Roll " + roll + " vs " + dc + ". A hidden way: " + ways + ".", "");
        }

        /// <summary>
        /// Picking a room directly is always refused; moving goes through SewerMove by direction.
        /// </summary>
        public ActionResult SewerRoom(Character c, int index)
        {
            return ActionResult.Fail("Walk the maze. North, east, south, west.");
        }

        /// <summary>
        /// Builds the hunter at the room's stored NPC level. The room's name and handle replace the
        /// generated ones when set. Kind "dungeon" plus RoomIndex lets WinFight mark this room
        /// cleared.
        /// </summary>
        private ActionResult SewerNpcFight(Character c, DungeonRoom room)
        {
            var npc = WorldGen.MakeSewerHunter(c.Level, room.NpcLevel);
            if (!string.IsNullOrEmpty(room.NpcName)) npc.Name = room.NpcName;
            if (!string.IsNullOrEmpty(room.NpcHandle)) npc.Handle = room.NpcHandle;
            // The "Sewer " prefix goes on after the overrides and falls back to the name when the
            // handle is empty.
            npc.Handle = "Sewer " + (string.IsNullOrEmpty(npc.Handle) ? npc.Name : npc.Handle);
            c.Fight = Combat.FromNpc(npc, "dungeon", "the sewers");
            c.Fight.RoomIndex = room.Index;
            c.Fight.Log.Add(room.Flavor);
            c.Fight.Log.Add("A thing in the dark. Choose your blow.");
            _store.Save();
            return ActionResult.Win("Ambush below", room.Flavor + "\nThey're on you. Strike, power attack, grenade, stim, or hack.", "");
        }

        /// <summary>
        /// The room is marked done before the roll, so a revisit never rolls again. The split is
        /// 10% ambush (pick below 0.1), 25% loot (0.1 to 0.35) and 65% event.
        /// </summary>
        private ActionResult SewerRandom(Character c, DungeonRoom room)
        {
            room.Done = true;
            double pick = Dice.NextDouble();
            if (pick < 0.1)
            {
                room.Kind = "monster";
                // Random ambushers get NPC level 0 from the room side, unlike placed hunters,
                // which pass room.NpcLevel.
                var npc = WorldGen.MakeSewerHunter(c.Level, 0);
                npc.Handle = "Sewer " + npc.Handle;
                c.Fight = Combat.FromNpc(npc, "dungeon", "the sewers");
                c.Fight.RoomIndex = room.Index;
                c.Fight.Log.Add(room.Flavor);
                c.Fight.Log.Add("A thing in the dark. Choose your blow.");
                _store.Save();
                return ActionResult.Win("Ambush below", room.Flavor + "\nThey're on you. Strike, power attack, grenade, stim, or hack.", "");
            }
            if (pick < 0.35)
            {
                room.Kind = "loot";
                int pay = 10 + c.Level * 3 + Dice.Range(4, 20);
                // Loot at level 7 pays 31 + Dice.Range(4, 20) nuyen and 13 XP.
                int bonusXp = 6 + c.Level;
                c.Nuyen += pay;
                c.Xp += bonusXp;
                room.Result = "Loot: " + Coin.Format(pay) + ", +" + bonusXp + " XP.";
                MaybeMazeBonus(c, room);
                _store.Save();
                return ActionResult.Win("A glint", room.Flavor + "\n" + room.Result, "");
            }
            room.Kind = "event";
            var ev = Dice.Pick(Catalogs.DungeonEvents);
            int stat = c.Stats.Get(ev.Stat) + WorldGen.WareBuff(c, ev.Stat);
            int skill = c.Skills.Get(ev.Skill) + WorldGen.SkillWare(c, ev.Skill);
            var gb = WorldGen.GearBonus(c, ev.Skill, ev.Gear);
            // The skill counts at one third here, while street jobs use it in full.
            int roll = Dice.D(10) + Dice.D(10) + stat + skill / 3 + gb.Item1;
            int dc = 18 + c.Level / 3;
            var msg = new System.Text.StringBuilder(ev.Name + ".\n" + ev.Flavor + "\n" + ev.Stat + " + " + ev.Skill + ". Roll " + roll + " vs " + dc + "." + gb.Item2 + "\n");
            bool win = roll >= dc;
            // ok decides the result type: a good-tone event counts as success even on a failed
            // roll, because losing it costs nothing.
            bool ok = win || ev.Tone == "good";
            if (win && ev.Tone != "bad")
            {
                int g = 8 + c.Level * 2;
                int was = c.Hp;
                c.Nuyen += g;
                c.Xp += 5;
                // A won good event also heals Dice.D(6), capped at MaxHp; the message shows only
                // what was actually healed.
                c.Hp = Math.Min(c.MaxHp, c.Hp + Dice.D(6));
                int healed = c.Hp - was;
                msg.Append("It yields. +" + Coin.Format(g) + ", +5 XP" + (healed > 0 ? ", +" + healed + " HP (now " + c.Hp + ")" : "") + ".");
            }
            else if (win)
            {
                c.Xp += 2;
                msg.Append("You hear it and step aside. +2 XP. No blood.");
            }
            else if (ev.Tone == "good")
            {
                msg.Append("The moment passes. No gain.");
            }
            else
            {
                int l = Math.Min(c.Nuyen, 6 + c.Level * 2);
                int was = c.Hp;
                c.Nuyen -= l;
                // The losing branch floors HP at 0 and can send the runner to Crawl below.
                c.Hp = Math.Max(0, c.Hp - Dice.D(8));
                int lost = was - c.Hp;
                msg.Append("It takes. -" + Coin.Format(l) + (lost > 0 ? ", -" + lost + " HP (now " + c.Hp + ")" : "") + ".");
            }
            room.Result = msg.ToString();
            MaybeMazeBonus(c, room);
            _store.Save();
            if (c.Hp <= 0) return Crawl(c, room.Flavor + "\n" + room.Result);
            if (ok) return ActionResult.Win(ev.Name, room.Flavor + "\n" + room.Result, "");
            return new ActionResult { Ok = false, Title = ev.Name, Text = room.Flavor + "\n" + room.Result };
        }

        /// <summary>
        /// Once every room has Visited true, pays 20 + level XP a single time per maze; level 12
        /// gets 32. The "Every chamber" text in any room's Result marks it as already paid.
        /// </summary>
        private static void MaybeMazeBonus(Character c, DungeonRoom room)
        {
            if (c.Dungeon == null || !c.Dungeon.All(x => x.Visited)) return;
            if (c.Dungeon.Any(x => (x.Result ?? "").IndexOf("Every chamber", StringComparison.Ordinal) >= 0)) return;
            int bonus = 20 + c.Level;
            c.Xp += bonus;
            // Concatenating a null Result gives a string starting with a space, and Trim removes
            // it.
            room.Result = (room.Result + " Every chamber walked. The dark lets you go. +" + bonus + " XP.").Trim();
        }

        /// <summary>
        /// Only the position is reset; the maze stays, so EnterSewers later that day reports the
        /// pipes closed.
        /// </summary>
        public ActionResult LeaveSewers(Character c)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            c.DungeonHere = 0;
            _store.Save();
            return ActionResult.Win("Street level", "You climb. The pipes keep what you left. Tomorrow they forget the map.", "");
        }

        /// <summary>
        /// A usable maze has exactly 25 rooms and at least one door somewhere. Anything else counts
        /// as not built.
        /// </summary>
        private static bool MazeReady(Character c)
        {
            return c.Dungeon != null && c.Dungeon.Count == 25 && c.Dungeon.Any(r => r.Doors != null && r.Doors.Count > 0);
        }

        /// <summary>
        /// Returns null when no room has the current index, which is how the sewer actions know the
        /// runner is not below.
        /// </summary>
        private static DungeonRoom Here(Character c)
        {
            return c.Dungeon == null ? null : c.Dungeon.FirstOrDefault(r => r.Index == c.DungeonHere);
        }

        /// <summary>
        /// Secret doors stay hidden until a search sets Found. A null room or door list gives an
        /// empty sequence.
        /// </summary>
        public static IEnumerable<DungeonDoor> VisibleDoors(DungeonRoom room)
        {
            if (room?.Doors == null) return Enumerable.Empty<DungeonDoor>();
            return room.Doors.Where(d => !d.Secret || d.Found);
        }

        /// <summary>
        /// Draws the maze as an HTML table over the bounding box of room coordinates, one row per Y
        /// from smallest to largest, so smaller Y is at the top. Coordinates with no room become
        /// empty cells. Unvisited rooms show fog and a dot; visited rooms show their index or @ for
        /// the current one, a star after finding a hidden door, and a hunt class while a live NPC
        /// remains.
        /// </summary>
        public static string MazeHtml(IList<DungeonRoom> rooms, int here)
        {
            if (rooms == null || rooms.Count == 0) return "";
            int minX = rooms.Min(r => r.X);
            int maxX = rooms.Max(r => r.X);
            int minY = rooms.Min(r => r.Y);
            int maxY = rooms.Max(r => r.Y);
            var sb = new System.Text.StringBuilder("<table class='cn-maze'>");
            for (int y = minY; y <= maxY; y++)
            {
                sb.Append("<tr>");
                for (int x = minX; x <= maxX; x++)
                {
                    // Each cell scans the whole room list, so the cost is cells times rooms; a
                    // 25-room maze keeps this small.
                    var room = rooms.FirstOrDefault(z => z.X == x && z.Y == y);
                    if (room == null)
                    {
                        sb.Append("<td class='empty'></td>");
                        continue;
                    }
                    string css = !room.Visited ? "fog" : room.Index == here ? "here" : "seen";
                    if (room.Visited && room.HasNpc && !room.NpcDead) css += " hunt";
                    string mark = !room.Visited ? "·" : room.Index == here ? "@" : room.Index.ToString();
                    if (room.Visited && room.Doors != null && room.Doors.Any(d => d.Secret && d.Found)) mark += "*";
                    sb.Append("<td class='" + css + "' title='Chamber " + room.Index + "'>" + mark + "</td>");
                }
                sb.Append("</tr>");
            }
            return sb.ToString() + "</table><p class='cn-maze-key'>North is up. @ you. Number = walked. · unvisited. * hidden door found. Magenta outline = a hunt still in that chamber.</p>";
        }

        /// <summary>
        /// Unknown direction codes come back unchanged.
        /// </summary>
        private static string DirWord(string d)
        {
            switch (d)
            {
                case "n": return "north";
                case "s": return "south";
                case "e": return "east";
                case "w": return "west";
                default: return d;
            }
        }

        /// <summary>
        /// Breadth-first search over door links from the current room, so the first live NPC found
        /// is at the fewest door steps. It follows all doors, secret ones included, so noise
        /// carries past walls not yet searched. firstDir is the door taken out of the start room
        /// and carried to every later step. The start room itself is skipped because of the Depth
        /// &gt; 0 test.
        /// </summary>
        private bool NearestNpc(Character c, DungeonRoom from, out string firstDir, out int dist, out DungeonRoom prey)
        {
            firstDir = "";
            dist = 0;
            prey = null;
            var queue = new Queue<(int Index, int Depth, string Dir)>();
            // The start index is marked seen at once so no path loops back into it.
            var seen = new HashSet<int> { from.Index };
            queue.Enqueue((from.Index, 0, ""));
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                var room = c.Dungeon.FirstOrDefault(x => x.Index == cur.Index);
                if (room == null) continue;
                if (cur.Depth > 0 && room.HasNpc && !room.NpcDead)
                {
                    firstDir = cur.Dir;
                    dist = cur.Depth;
                    prey = room;
                    return true;
                }
                foreach (var door in room.Doors ?? new List<DungeonDoor>())
                {
                    // HashSet.Add returns false for an index already queued, which stops rooms
                    // being visited twice.
                    if (!seen.Add(door.ToIndex)) continue;
                    queue.Enqueue((door.ToIndex, cur.Depth + 1, string.IsNullOrEmpty(cur.Dir) ? door.Dir : cur.Dir));
                }
            }
            return false;
        }

        // --- PvP ---
        private ActionResult BusySteel(Character c)
        {
            // c may be null: the first test allows for it, and LiveDuelOf returns null for a null
            // character.
            if (c != null && c.Fight != null) return ActionResult.Fail("Steel is live. Strike, power attack, grenade, stim, or hack.");
            // A live duel blocks other actions as firmly as an NPC fight does.
            if (LiveDuelOf(c) != null) return ActionResult.Fail("Steel is live. Strike, wait, or they flee the cage.");
            return null;
        }

        /// <summary>
        /// A character is in a duel on either side, attacker or defender. Only the first live match
        /// is returned.
        /// </summary>
        public Duel LiveDuelOf(Character c)
        {
            if (c == null || G.Duels == null) return null;
            return G.Duels.FirstOrDefault(x => x.Live && (x.AttackerId == c.Id || x.DefenderId == c.Id));
        }

        /// <summary>
        /// Idle time runs from LastActUtc, or from StartedUtc when no move has been made yet
        /// (default value). More than 3 minutes forfeits the duel; ForfeitDuel makes the side whose
        /// turn it is the loser.
        /// </summary>
        private void ExpireStalePvp(Character c)
        {
            var d = LiveDuelOf(c);
            if (d == null) return;
            var last = d.LastActUtc == default ? d.StartedUtc : d.LastActUtc;
            if ((DateTime.UtcNow - last).TotalMinutes <= 3) return;
            ForfeitDuel(d, "They wandered off. The pit claims them.");
        }

        /// <summary>
        /// One pit fight per local day. The target must be alive, someone else, not shielded
        /// through today, and not already in a duel. Two turns are spent. An online target gets a
        /// live duel with rolled initiative; an offline one is fought out at once.
        /// </summary>
        public ActionResult Ambush(Character c, int targetId)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            if (c.LastPvpDate?.Date == DateTime.Now.Date) return ActionResult.Fail("One pit fight per night.");
            var target = Get(targetId);
            if (target == null || target.Id == c.Id || !target.Alive) return ActionResult.Fail("No such runner.");
            // A shield dated today or later still protects; it expires when the local date passes
            // it.
            if (target.PvpShieldUntil.HasValue && target.PvpShieldUntil.Value.Date >= DateTime.Now.Date)
                return ActionResult.Fail("The Cage still covers them until dawn.");
            if (LiveDuelOf(target) != null) return ActionResult.Fail("They are already in the cage.");
            ActionResult spent = Spend(c, 2);
            if (spent != null && !spent.Ok) return spent;
            // The nightly mark is set only after Spend succeeds, so a refused spend keeps today's
            // pit fight.
            c.LastPvpDate = DateTime.Now.Date;
            if (Online(target))
            {
                var d = new Duel
                {
                    AttackerId = c.Id, DefenderId = target.Id, AttackerName = c.Name, DefenderName = target.Name,
                    AttackerHp = c.Hp, DefenderHp = target.Hp, WhoseId = c.Id, Live = true, Turn = 1,
                    StartedUtc = DateTime.UtcNow, LastActUtc = DateTime.UtcNow
                };
                var init = Combat.RollInit(c, target);
                // The initiative winner moves first; the WhoseId in the initializer is only a
                // placeholder until this line.
                d.WhoseId = init.WinnerId(c.Id, target.Id);
                d.Log.Add(c.Name + " calls out " + target.Name + " in the Underground Arena.");
                d.Log.Add(init.Line(1, c.Name, target.Name));
                G.Duels.Insert(0, d);
                target.Inbox.Insert(0, new InboxNote { Title = "The pit", Body = c.Name + " is waiting in the cage. Come or forfeit." });
                // The once-per-fight power flag is cleared for both sides at the start of the
                // duel.
                c.FightPowerUsed = false;
                target.FightPowerUsed = false;
                _store.Save();
                return ActionResult.Win("Live quarrel", init.Line(1, c.Name, target.Name) + " Steel is live. Strike, power attack, grenade, stim, or hack.", spent != null ? spent.Flavor : null);
            }
            // Win counts are saved before the fight, and whichever count rose afterwards marks the
            // winner for the ledger. If neither rose, nothing is written.
            int wA = c.PvpWins, wD = target.PvpWins;
            ActionResult result = Combat.FightPcUntilDone(c, target);
            if (c.PvpWins > wA) LedgerInk.Write(G, "pvp", c.UserId, c.Name, target.UserId, "u" + target.UserId, target.Name);
            else if (target.PvpWins > wD) LedgerInk.Write(G, "pvp", target.UserId, target.Name, c.UserId, "u" + c.UserId, c.Name);
            G.News.Insert(0, new NewsItem { Text = result.Title + ": " + c.Name + " vs " + target.Name + "." });
            result.Flavor = spent != null ? spent.Flavor : null;
            _store.Save();
            // Only the attacker can crawl from here; the offline target's knockout is left to
            // Combat.
            if (c.Hp <= 0) return Crawl(c, result.Text);
            return result;
        }

        /// <summary>
        /// Only the side named by WhoseId may act. Each act adds to ActsThisRound; after two acts
        /// the turn advances and initiative is rolled again, otherwise the move passes to the foe.
        /// The duel ends on a win or when either side reaches 0 HP.
        /// </summary>
        public ActionResult DuelMove(Character c, string duelId, string move)
        {
            var d = G.Duels.FirstOrDefault(x => x.Id == duelId && x.Live);
            if (d == null) return ActionResult.Fail("The cage is empty.");
            if (d.WhoseId != c.Id) return ActionResult.Fail("Not your pulse.");
            int otherId = d.AttackerId == c.Id ? d.DefenderId : d.AttackerId;
            var foe = Get(otherId);
            if (foe == null)
            {
                // ForfeitDuel treats WhoseId as the loser, so pointing it at the missing runner
                // makes them forfeit. With that runner gone, ForfeitDuel skips payouts and only
                // closes and logs the duel.
                d.WhoseId = otherId;
                ForfeitDuel(d, "They are gone from the sprawl.");
                return ActionResult.Win("They are gone", "The other runner is no longer in the chronicle.", "");
            }
            // Turn starts at 1 even if stored as 0.
            if (d.Turn < 1) d.Turn = 1;
            int wins = c.PvpWins;
            ActionResult r = Combat.FightPc(c, foe, true, move, d.Turn);
            d.Log.Add(r.Text.Trim());
            // Each valid move refreshes LastActUtc, which is what ExpireStalePvp reads.
            d.LastActUtc = DateTime.UtcNow;
            // FinishPvp leaves the fallen runner on their feet, so a won blow shows in the win count.
            if (c.PvpWins > wins || c.Hp <= 0 || foe.Hp <= 0)
            {
                d.Live = false;
                // Whoever of c and foe still has HP above 0 is named the winner, checking c first.
                var win = c.Hp > 0 ? c : foe;
                var lose = c.Hp > 0 ? foe : c;
                LedgerInk.Write(G, "pvp", win.UserId, win.Name, lose.UserId, "u" + lose.UserId, lose.Name);
                // The district passes only when the attacker wins; a winning defender keeps it
                // with no Claim call.
                if (d.DistrictId > 0 && win.Id == d.AttackerId)
                {
                    var dist = G.Districts.FirstOrDefault(x => x.Id == d.DistrictId);
                    if (dist != null) { Claim(win, dist); d.Log.Add(win.Name + " seizes " + dist.Name + "."); }
                }
                G.News.Insert(0, new NewsItem { Text = (d.DistrictId > 0 ? "Turf: " : "Arena: ") + (c.Hp > 0 ? c.Name : foe.Name) + " remains standing." });
                _store.Save();
                // string.Join of the log gives Crawl the whole duel text.
                if (c.Hp <= 0) return Crawl(c, string.Join("\n", d.Log));
                return ActionResult.Win(d.DistrictId > 0 ? "Turf" : "The pit", string.Join("\n", d.Log), "");
            }
            var a = Get(d.AttackerId);
            var b = Get(d.DefenderId);
            d.ActsThisRound++;
            // Two acts make a round. After attacker then defender, Turn goes from 1 to 2,
            // ActsThisRound goes back to 0 and the new initiative winner moves first.
            if (d.ActsThisRound >= 2)
            {
                d.Turn++;
                d.ActsThisRound = 0;
                if (a != null && b != null)
                {
                    var init = Combat.RollInit(a, b);
                    d.WhoseId = init.WinnerId(a.Id, b.Id);
                    d.Log.Add(init.Line(d.Turn, a.Name, b.Name));
                }
                else d.WhoseId = foe.Id;
            }
            else
                d.WhoseId = foe.Id;
            _store.Save();
            return ActionResult.Win("Your blow", r.Text, "");
        }

        /// <summary>
        /// Settles a turf contest in one call. Success is judged by the attacker's PvpWins going
        /// up; no change turns the result into "Pushed back" with Ok false. The live flag only
        /// changes the opening line of text. An attacker knocked out goes to Crawl.
        /// </summary>
        private ActionResult ResolvePvp(Character a, Character b, bool live)
        {
            int winsA = a.PvpWins;
            ActionResult r = Combat.FightPcUntilDone(a, b);
            string text = (live ? "They are in the rain. Turf is live.\n" : "Chrome answers for them.\n") + r.Text;
            G.News.Insert(0, new NewsItem { Text = a.Name + " contests turf against " + b.Name + "." });
            if (a.Hp <= 0) return Crawl(a, text);
            r.Text = text;
            if (a.PvpWins == winsA) { r.Ok = false; r.Title = "Pushed back"; }
            return r;
        }

        /// <summary>
        /// No effect on a null or finished duel. The side whose turn it is loses: HP drops to
        /// min(current, MaxHp / 5) but not below 1, so MaxHp 50 at 30 HP becomes 10. Both sides get
        /// win/loss counts, a ledger line, an inbox note and cleared buffs, and an attacking winner
        /// takes the district.
        /// </summary>
        private void ForfeitDuel(Duel d, string why)
        {
            // The Live test makes a second forfeit of the same duel do nothing, so counts are not
            // added twice.
            if (d == null || !d.Live) return;
            d.Live = false;
            d.Log.Add(why);
            var loser = Get(d.WhoseId);
            var winner = Get(d.WhoseId == d.AttackerId ? d.DefenderId : d.AttackerId);
            if (loser != null && winner != null)
            {
                loser.Hp = Math.Max(1, Math.Min(loser.Hp, loser.MaxHp / 5));
                loser.PvpLosses++;
                winner.PvpWins++;
                LedgerInk.Write(G, "pvp", winner.UserId, winner.Name, loser.UserId, "u" + loser.UserId, loser.Name);
                loser.Inbox.Insert(0, new InboxNote { Title = "Forfeit", Body = why });
                winner.Inbox.Insert(0, new InboxNote { Title = "They fled", Body = loser.Name + " left the cage. " + why });
                Combat.ClearFightBuffs(loser);
                Combat.ClearFightBuffs(winner);
                if (d.DistrictId > 0 && winner.Id == d.AttackerId)
                {
                    var dist = G.Districts.FirstOrDefault(x => x.Id == d.DistrictId);
                    if (dist != null) Claim(winner, dist);
                }
            }
        }

        // --- Hire crew ---
        public ActionResult HireJoytoy(Character c)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // Costs 60 + 8 per level, halved (but not below 20) for a Joytoy archetype. Level 5
            // pays 100, or 50 as a Joytoy. No turn is spent.
            int cost = 60 + c.Level * 8;
            if (string.Equals(c.Archetype, "Joytoy", StringComparison.OrdinalIgnoreCase)) cost = Math.Max(20, cost / 2);
            if (c.Nuyen < cost) return ActionResult.Fail("The floor wants " + Coin.Format(cost) + " for an hour.");
            c.Nuyen -= cost;
            string[] handles = { "Silk", "Static", "Ember", "Vex", "Lumen", "Jinx", "Nyx", "Kiss", "Pulse", "Nova", "Hex", "Chrome-7" };
            string working = Dice.Pick(handles);
            // Both buffs are set to zero first, so a new hire replaces any older afterglow and
            // never adds to it.
            c.CombatAtkBuff = 0; c.CombatDefBuff = 0;
            // Dice.D(4) picks one of four buff mixes: attack only, defense only, both balanced, or
            // light attack with heavier defense.
            int kind = Dice.D(4);
            string gift;
            if (kind == 1) { c.CombatAtkBuff = 4 + Dice.D(4); gift = "afterglow in the nerves. Next fight +" + c.CombatAtkBuff + " attack."; }
            else if (kind == 2) { c.CombatDefBuff = 4 + Dice.D(4); gift = "velvet over the bruises. Next fight +" + c.CombatDefBuff + " defense."; }
            else if (kind == 3) { c.CombatAtkBuff = 3 + Dice.D(3); c.CombatDefBuff = 3 + Dice.D(3); gift = "wired both ways. Next fight +" + c.CombatAtkBuff + " attack, +" + c.CombatDefBuff + " defense."; }
            else { c.CombatAtkBuff = 2 + Dice.D(3); c.CombatDefBuff = 5 + Dice.D(4); gift = "a soft armor of the after. Next fight +" + c.CombatAtkBuff + " attack, +" + c.CombatDefBuff + " defense."; }
            c.CombatBuffFrom = working;
            _store.Save();
            return ActionResult.Win("Joytoy", working + " takes your credstick and your hour. " + gift + " It burns off after the next fight.", "");
        }

        /// <summary>
        /// The role is lowercased and anything unknown becomes fixer. There are at most three crew.
        /// The busy check happens inside Spend. Affordability is checked before the turn is spent,
        /// and the DC is 15 + 3 per current member: 15, 18, then 21.
        /// </summary>
        public ActionResult HireCrew(Character c, string role)
        {
            role = (role ?? "fixer").ToLowerInvariant();
            if (role != "fixer" && role != "decker" && role != "samurai") role = "fixer";
            if (c.Crew == null) c.Crew = new List<Crew>();
            if (c.Crew.Count >= 3) return ActionResult.Fail("Three contracts. The van is full.");
            int cost = 50 + c.Level * 6;
            if (c.Nuyen < cost) return ActionResult.Fail("Signing bonus is " + Coin.Format(cost) + ".");
            ActionResult spent = Spend(c, 1);
            if (spent != null && !spent.Ok) return spent;
            int roll = Dice.D(10) + Dice.D(10) + c.Skills.Cool + c.Skills.Streetwise / 2 + WorldGen.TrickPower(c, "cool") - WorldGen.MeatStrain(c);
            int dc = 15 + c.Crew.Count * 3;
            if (roll < dc)
            {
                // A failed hire still costs a quarter of the fee, floored so nuyen does not go
                // negative. Cost 80 loses 20.
                c.Nuyen = Math.Max(0, c.Nuyen - cost / 4);
                _store.Save();
                return new ActionResult { Ok = false, Title = "Walked", Text = "They laugh, or ghost, or take a taste of the stick. Roll " + roll + " vs " + dc + ".", Flavor = spent != null ? spent.Flavor : null };
            }
            c.Nuyen -= cost;
            // A hire's level is half the runner's plus Dice.Range(0, 3), at least 1; its stats
            // also rise a little with runner level.
            var cr = new Crew { Name = Catalogs.FullName(), Role = role, Level = Math.Max(1, c.Level / 2 + Dice.Range(0, 3)), Strength = Dice.D(10) + c.Level / 8, Combat = Dice.D(10) + c.Level / 6, Hacking = Dice.D(10) + c.Level / 6, Streetwise = Dice.D(10) + c.Level / 6 };
            Catalogs.FillCrew(cr);
            c.Crew.Add(cr);
            G.News.Insert(0, new NewsItem { Text = c.Name + " signs " + cr.Name + " (" + cr.Role + ")." });
            _store.Save();
            return ActionResult.Win("Crew", cr.Name + " the " + cr.Role + " takes the stick. Knack " + cr.Knack + ". They help matching jobs, strike in fights, can die, and tithe at dawn. Dismiss is free.", spent != null ? spent.Flavor : null);
        }

        public ActionResult DismissCrew(Character c, string id)
        {
            // Dismissing costs nothing and skips the busy check, so crew can be cut mid-fight.
            var cr = c.Crew.FirstOrDefault(x => x.Id == id);
            if (cr == null) return ActionResult.Fail("They are not on your string.");
            c.Crew.Remove(cr);
            _store.Save();
            return ActionResult.Win("Cut loose", cr.Name + " walks back into the rain, still breathing.", "");
        }

        // --- Turf districts ---
        public ActionResult DistrictFight(Character c, int districtId)
        {
            // Two paths. A held district becomes a PvP contest: one per night, blocked by shields
            // and live duels, claimed for free if the holder is missing or dead, a live duel if
            // the holder is online, settled at once if not. An unheld district starts an NPC boss
            // fight.
            var busy = BusySteel(c);
            if (busy != null) return busy;
            // Districts are rebuilt when the list is missing or shorter than the catalog.
            if (G.Districts == null || G.Districts.Count < Catalogs.Districts.Length) WorldGen.EnsureWorld(G);
            var d = G.Districts.FirstOrDefault(x => x.Id == districtId);
            if (d == null) return ActionResult.Fail("No such block.");
            if (d.ControllerId == c.Id) return ActionResult.Fail("You already bleed this street.");
            // At most two districts per runner, counted from current holdings.
            if (G.Districts.Count(x => x.ControllerId == c.Id) >= 2) return ActionResult.Fail("Two blocks. The sprawl will not give you a third.");
            if (d.ControllerId.HasValue)
            {
                if (c.LastDistrictPvpDate?.Date == DateTime.Now.Date) return ActionResult.Fail("One contest for turf per night.");
                var holder = Get(d.ControllerId.Value);
                if (holder != null && holder.PvpShieldUntil.HasValue && holder.PvpShieldUntil.Value.Date >= DateTime.Now.Date)
                    return ActionResult.Fail("The Cage still covers them until dawn.");
                if (holder != null && holder.Alive && LiveDuelOf(holder) != null) return ActionResult.Fail("They are already in the cage.");
                ActionResult spent = Spend(c, 1);
                if (spent != null && !spent.Ok) return spent;
                // A vacant throne still costs the turn spent above but not the nightly contest;
                // LastDistrictPvpDate is set only after this return.
                if (holder == null || !holder.Alive)
                {
                    Claim(c, d);
                    _store.Save();
                    return ActionResult.Win("Vacant", "The throne was empty. " + d.Name + " is yours.", spent != null ? spent.Flavor : null);
                }
                c.LastDistrictPvpDate = DateTime.Now.Date;
                if (Online(holder))
                {
                    var d2 = new Duel
                    {
                        AttackerId = c.Id, DefenderId = holder.Id, AttackerName = c.Name, DefenderName = holder.Name,
                        AttackerHp = c.Hp, DefenderHp = holder.Hp, WhoseId = c.Id, Live = true, Turn = 1, DistrictId = d.Id,
                        StartedUtc = DateTime.UtcNow, LastActUtc = DateTime.UtcNow
                    };
                    var init = Combat.RollInit(c, holder);
                    d2.WhoseId = init.WinnerId(c.Id, holder.Id);
                    d2.Log.Add(c.Name + " contests " + d.Name + " against " + holder.Name + ".");
                    d2.Log.Add(init.Line(1, c.Name, holder.Name));
                    G.Duels.Insert(0, d2);
                    holder.Inbox.Insert(0, new InboxNote { Title = "Turf", Body = c.Name + " is taking " + d.Name + " in the street. Come or forfeit." });
                    c.FightPowerUsed = false;
                    holder.FightPowerUsed = false;
                    _store.Save();
                    return ActionResult.Win("Live turf", init.Line(1, c.Name, holder.Name) + " Steel is live. Strike or power attack.", spent != null ? spent.Flavor : null);
                }
                var r = ResolvePvp(c, holder, false);
                // The district changes hands only when ResolvePvp reports Ok.
                if (r.Ok) { Claim(c, d); r.Text = r.Text + "\nYou seize " + d.Name + "."; }
                r.Flavor = spent != null ? spent.Flavor : null;
                _store.Save();
                return r;
            }
            ActionResult go = Spend(c, 1);
            if (go != null && !go.Ok) return go;
            // The boss is built from the district's stored stats; its gear power is BossLevel / 5,
            // so a level 12 boss gets 2.
            var npc = new HuntNpc { Name = d.BossName, Handle = "turf", Level = d.BossLevel, Stats = d.BossStats, Skills = d.BossSkills, Hp = d.BossHp, MaxHp = d.BossHp, GearPower = d.BossLevel / 5 };
            c.Fight = Combat.FromNpc(npc, "district", d.Name);
            // DistrictId lets WinFight find the district to claim.
            c.Fight.DistrictId = d.Id;
            c.Fight.Log.Add("You contest " + d.Name + " against " + d.BossName + " (Lvl " + d.BossLevel + ").");
            _store.Save();
            return ActionResult.Win("Turf", d.BossName + " holds " + d.Name + ". Choose your blow.", go != null ? go.Flavor : null);
        }

        /// <summary>
        /// Control is a single field on the district, so claiming replaces the previous holder with
        /// no other cleanup. Each claim also writes a ledger line and a news item.
        /// </summary>
        private void Claim(Character c, District d)
        {
            d.ControllerId = c.Id;
            d.ControllerName = c.Name;
            d.LastTakenUtc = DateTime.UtcNow;
            LedgerInk.Write(G, "district", c.UserId, c.Name, 0, d.Id.ToString(), d.Name);
            G.News.Insert(0, new NewsItem { Text = c.Name + " controls " + d.Name + "." });
        }

        // --- Street tricks ---
        private void OfferTitleTricks(Character c)
        {
            // Tricks already learned are left out, compared without regard to case.
            if (c.LearnedTricks == null) c.LearnedTricks = new List<StreetTrick>();
            var known = new HashSet<string>(c.LearnedTricks.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            // Offered power grows by level / 5, at least 1: level 10 adds 2 and level 25 adds 5.
            int bump = Math.Max(1, c.Level / 5);
            var pick = Catalogs.Tricks.Where(t => !known.Contains(t.Name)).OrderBy(_ => Dice.NextDouble()).ToList();
            // With fewer than three unlearned tricks left, the offer is drawn from the whole
            // catalog, so known tricks can show up again.
            if (pick.Count < 3) pick = Catalogs.Tricks.OrderBy(_ => Dice.NextDouble()).ToList();
            // Any older unclaimed offer is replaced by these three.
            c.PendingTricks = pick.Take(3).Select(t => new StreetTrick { Name = t.Name, Summary = t.Summary, Buff = t.Buff, Power = t.Power + bump }).ToList();
        }

        /// <summary>
        /// The choice must match a pending offer by exact, case-sensitive name. Learning one throws
        /// away the other two, and the learned trick is stored as a new object.
        /// </summary>
        public ActionResult LearnTrick(Character c, string name)
        {
            var busy = BusySteel(c);
            if (busy != null) return busy;
            if (c.PendingTricks == null || c.PendingTricks.Count == 0)
                return ActionResult.Fail("No circle waits. Rise to the next title (every 5 levels) at Home Base.");
            var pick = c.PendingTricks.FirstOrDefault(x => x.Name == name);
            if (pick == null) return ActionResult.Fail("That gift is not on the table.");
            if (c.LearnedTricks == null) c.LearnedTricks = new List<StreetTrick>();
            c.LearnedTricks.Add(new StreetTrick { Name = pick.Name, Summary = pick.Summary, Buff = pick.Buff, Power = pick.Power });
            c.PendingTricks.Clear();
            _store.Save();
            return ActionResult.Win("The street remembers", "You learn " + pick.Name + " (" + pick.Buff + " +" + pick.Power + ").", "");
        }

        // --- Calling: the flavor the stat line could not say ---
        public ActionResult Calling(Character c)
        {
            // Once per local day. The Medic full-HP check comes before Spend so a wasted calling
            // costs no turn; the date is set only after the turn is paid.
            if (c.LastCallingDate?.Date == DateTime.Now.Date)
                return ActionResult.Fail("Your calling already spoke tonight.");
            if (string.Equals(c.Archetype, "Medic", StringComparison.OrdinalIgnoreCase) && c.Hp >= c.MaxHp)
                return ActionResult.Fail("You are already whole.");
            ActionResult spent = Spend(c, 1);
            if (spent != null && !spent.Ok) return spent;
            c.LastCallingDate = DateTime.Now.Date;
            ActionResult r;
            // Callings are chosen by lowercased archetype. Any archetype not listed falls to the
            // driving run in default.
            switch ((c.Archetype ?? "").ToLowerInvariant())
            {
                case "decker":
                {
                    int roll = Dice.D(10) + Dice.D(10) + c.Skills.Hacking + WorldGen.GearBonus(c, "Hacking", "deck").Item1 + WorldGen.Jackpoint(c) + WorldGen.TrickPower(c, "hack");
                    int dc = WorldGen.JobDc(c.Level, true);
                    if (roll >= dc)
                    {
                        int pay = 18 + c.Level * 3 + Dice.D(20);
                        // Callings add to MissionEase, so they stack with each other and with an
                        // unused rumor ease.
                        c.Nuyen += pay; c.Xp += 8; c.MissionEase += 3;
                        r = ActionResult.Win("Grid probe", "You sniff a host. Roll " + roll + " vs " + dc + ". +" + Coin.Format(pay) + ". Next fixer job is softer.", "");
                    }
                    else
                    {
                        // Decker backlash is floored at 1 HP, as in every calling here, so no
                        // calling sends the runner to Crawl.
                        int was = c.Hp; c.Hp = Math.Max(1, c.Hp - Dice.D(6));
                        r = new ActionResult { Ok = false, Title = "Dumpshock", Text = "ICE bites. Roll " + roll + " vs " + dc + "." + (was > c.Hp ? " -" + (was - c.Hp) + " HP (now " + c.Hp + ")." : "") };
                    }
                    break;
                }
                case "joytoy":
                {
                    int roll = Dice.D(10) + Dice.D(10) + c.Skills.Cool + c.Skills.Streetwise / 2 + WorldGen.TrickPower(c, "cool") - WorldGen.MeatStrain(c);
                    int dc = 14 + c.Level / 4;
                    if (roll >= dc)
                    {
                        int pay = 16 + c.Level * 3 + Dice.D(12);
                        c.Nuyen += pay; c.MissionEase += 4;
                        r = ActionResult.Win("Work the floor", "Secrets and a tip. Roll " + roll + " vs " + dc + ". +" + Coin.Format(pay) + ". Next job is softer.", "");
                    }
                    else
                    {
                        int hit = Dice.D(6); c.Hp = Math.Max(1, c.Hp - hit);
                        r = new ActionResult { Ok = false, Title = "Cold floor", Text = "A client with chrome manners. Roll " + roll + " vs " + dc + ". -" + hit + " HP (now " + c.Hp + ")." };
                    }
                    break;
                }
                case "medic":
                {
                    if (c.Hp >= c.MaxHp) { r = ActionResult.Fail("You are already whole."); break; }
                    // The heal is 30% of MaxHp plus Biomed / 4, at least 4: MaxHp 50 with Biomed 8
                    // heals 15 + 2 = 17, capped at MaxHp.
                    int heal = Math.Max(4, c.MaxHp * 30 / 100 + c.Skills.Biomed / 4);
                    c.Hp = Math.Min(c.MaxHp, c.Hp + heal);
                    r = ActionResult.Win("Field patch", "Tape, stim, prayer. +" + heal + " HP (" + c.Hp + "/" + c.MaxHp + "). No butcher bill.", "");
                    break;
                }
                case "ghost":
                    // RaidHome reads HomeWard to skip the next raid and then clears it.
                    c.HomeWard = true;
                    c.MissionEase += 4;
                    r = ActionResult.Win("Fade", "Cameras cough. The next raid on your stack misses. Next fixer job is quieter.", "");
                    break;
                case "street samurai":
                {
                    // The samurai calling opens an NPC fight of kind "calling", played through
                    // FightMove; WinFight adds 8 XP for it.
                    var pc = WorldGen.MakeWanted(c.Level, false);
                    pc.Handle = "street duel";
                    c.Fight = Combat.FromNpc(pc, "calling", "a neon alley");
                    c.Fight.Log.Add("Your calling puts " + pc.Name + " in a neon alley.");
                    _store.Save();
                    r = ActionResult.Win("Street duel", pc.Name + " (Lvl " + pc.Level + "). Choose your blow.", "");
                    break;
                }
                case "security specialist":
                    c.MissionEase += 5 + c.Skills.Security / 6;
                    // The message shows the total stored ease, which may include ease from
                    // earlier.
                    r = ActionResult.Win("Camera loop", "The next job forgets your face (−" + c.MissionEase + " on the next fixer envelope).", "");
                    break;
                case "wirewitch":
                {
                    int roll = Dice.D(10) + Dice.D(10) + c.Skills.Explosives + c.Skills.Hacking / 2 + c.Stats.Luck / 2;
                    int dc = 15 + c.Level / 4;
                    if (roll >= dc)
                    {
                        int pay = 22 + c.Level * 4 + Dice.D(16);
                        c.Nuyen += pay; c.Xp += 7;
                        r = ActionResult.Win("Overload", "A block brown-out. Roll " + roll + " vs " + dc + ". +" + Coin.Format(pay) + ".", "");
                    }
                    else
                    {
                        int was = c.Hp; c.Hp = Math.Max(1, c.Hp - Dice.Range(3, 9));
                        r = new ActionResult { Ok = false, Title = "Backblast", Text = "The spark kisses you. Roll " + roll + " vs " + dc + "." + (was > c.Hp ? " -" + (was - c.Hp) + " HP (now " + c.Hp + ")." : "") };
                    }
                    break;
                }
                default:
                {
                    int roll = Dice.D(10) + Dice.D(10) + c.Skills.Driving + c.Stats.Reaction / 2 + WorldGen.GearBonus(c, "Driving", "").Item1;
                    int dc = 14 + c.Level / 3;
                    if (roll >= dc)
                    {
                        int pay = 20 + c.Level * 4 + Dice.D(18);
                        c.Nuyen += pay; c.Xp += 6;
                        r = ActionResult.Win("Last-mile run", "The bag arrives. Roll " + roll + " vs " + dc + ". +" + Coin.Format(pay) + ".", "");
                    }
                    else
                    {
                        int lost = Math.Min(c.Nuyen, 10 + c.Level * 2);
                        int was = c.Hp; c.Nuyen -= lost; c.Hp = Math.Max(1, c.Hp - Dice.D(6));
                        r = new ActionResult { Ok = false, Title = "Road tax", Text = "A checkpoint or a crash. Roll " + roll + " vs " + dc + ". -" + Coin.Format(lost) + (was > c.Hp ? ", -" + (was - c.Hp) + " HP (now " + c.Hp + ")" : "") + "." };
                    }
                    break;
                }
            }
            // The spend flavor is copied over only when it has text, so a result keeps its own
            // Flavor otherwise.
            if (r != null && spent != null && !string.IsNullOrEmpty(spent.Flavor)) r.Flavor = spent.Flavor;
            _store.Save();
            return r;
        }

        /// <summary>
        /// Runs from Daily. Without a home nothing happens, and a ward from the ghost calling
        /// absorbs one raid and is used up. Otherwise the runner fights a foe of level at least 4
        /// right away. Crew may die (25% before trick modifiers) whatever the outcome, and a loss
        /// costs 20 + 4 × level nuyen, capped by the balance.
        /// </summary>
        private void RaidHome(Character c)
        {
            if (c.HomeLevel < 1) return;
            if (c.HomeWard)
            {
                c.HomeWard = false;
                c.Inbox.Insert(0, new InboxNote { Title = "Raid missed", Body = "A crew found the stack. You had already faded. They kicked empty air." });
                return;
            }
            var foe = WorldGen.MakeWanted(Math.Max(4, c.Level), false);
            foe.Handle = "home raid";
            ActionResult r = Combat.FightNpc(c, foe, "your stack");
            // The crew loss roll comes before the outcome is read, so a won raid can still kill
            // crew.
            Crew lost = MaybeLoseCrew(c, 0.25);
            string cn = lost == null ? "" : " Your crew " + lost.Name + " died in the doorway.";
            if (!r.Ok)
            {
                int was = Math.Min(c.Nuyen, 20 + c.Level * 4);
                c.Nuyen -= was;
                c.Inbox.Insert(0, new InboxNote { Title = "Stack raid", Body = foe.Name + " kicked in the door. -" + Coin.Format(was) + "." + cn + "\n" + r.Text });
                // Crawl's return value is not used here; its toll, zero turns and inbox note still
                // apply.
                if (c.Hp <= 0) Crawl(c, r.Text + cn);
            }
            else
            {
                // A held raid gives a flat 6 XP.
                c.Xp += 6;
                c.Inbox.Insert(0, new InboxNote { Title = "Stack held", Body = "You put " + foe.Name + " through the window." + cn });
            }
            G.News.Insert(0, new NewsItem { Text = r.Ok ? c.Name + " held the stack against " + foe.Name + "." : foe.Name + " raided " + c.Name + "." });
        }

        /// <summary>
        /// The chance drops 4% per point of crew trick power, but not below 2%. A base of 0.25 with
        /// power 3 gives 0.13. At most one crew member dies per call.
        /// </summary>
        private Crew MaybeLoseCrew(Character c, double chance)
        {
            if (c.Crew == null || c.Crew.Count == 0) return null;
            chance = Math.Max(0.02, chance - WorldGen.TrickPower(c, "crew") * 0.04);
            if (Dice.NextDouble() >= chance) return null;
            var cr = Dice.Pick(c.Crew);
            c.Crew.Remove(cr);
            G.News.Insert(0, new NewsItem { Text = cr.Name + " dies on " + c.Name + "'s contract." });
            return cr;
        }

        public void Chat(Character c, string text)
        {
            // Text is trimmed and empty messages are dropped.
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            // Messages are cut to 240 characters, the newest goes first, and the list keeps the 80
            // newest.
            if (text.Length > 240) text = text.Substring(0, 240);
            G.Chat.Insert(0, new ChatMsg { From = c.Name, Text = text });
            if (G.Chat.Count > 80) G.Chat.RemoveRange(80, G.Chat.Count - 80);
            _store.Save();
        }

        /// <summary>
        /// Sends the runner to Crawl only for a failed result with HP at 0 or below; anything else
        /// passes through unchanged.
        /// </summary>
        private ActionResult AfterNpcFight(Character c, ActionResult r)
        {
            if (r != null && !r.Ok && c.Hp <= 0) return Crawl(c, r.Text);
            return r;
        }

        // Knocked out: pay a toll, lose the rest of the night's turns and wake at a third of max HP.
        private ActionResult Crawl(Character c, string log)
        {
            // The toll is an eighth of nuyen, at least 20 but never more than the runner has: 400
            // costs 50, 100 costs 20 and 10 costs 10.
            int toll = Math.Max(20, c.Nuyen / 8);
            toll = Math.Min(c.Nuyen, toll);
            // The 20% crew loss roll comes before the toll is taken.
            Crew lost = MaybeLoseCrew(c, 0.20);
            string cr = lost == null ? "" : "\nYour crew " + lost.Name + " did not crawl with you. You lived. They did not.";
            c.Nuyen -= toll;
            // Zero turns ends the night; Spend refuses everything until Daily resets.
            c.Turns = 0;
            // Setting DungeonHere to 0 also puts the runner out of the sewers.
            c.DungeonHere = 0;
            c.Fight = null;
            Combat.ClearFightBuffs(c);
            // The runner wakes at 30% of MaxHp, at least 1: MaxHp 45 gives 13.
            c.Hp = Math.Max(1, c.MaxHp * 30 / 100);
            G.News.Insert(0, new NewsItem { Text = c.Name + " crawls home from the rain." });
            c.Inbox.Insert(0, new InboxNote
            {
                Title = "Crawl home",
                Body = "You collapsed. You are not dead. The rest of the night is gone. You lose " + Coin.Format(toll) + " and wake in the stack at " + c.Hp + " HP." + cr
            });
            _store.Save();
            return new ActionResult
            {
                Ok = false,
                Title = "Crawl home",
                Text = (string.IsNullOrEmpty(log) ? "" : log.Trim() + "\n\n") +
                       "You collapsed. You are not dead.\nYou crawl home at " + c.Hp + " HP (about a third of your blood). Lost " + Coin.Format(toll) + ".\nThe rest of this night's turns are spent. You have 0 turns left." + cr
            };
        }

        /// <summary>
        /// The slot follows the category, and anything not armor, deck, grenade or medical goes
        /// into the weapon slot. With keepBetter (loot) a piece that is no upgrade is sold for a
        /// fifth of its cost and the old one stays. Otherwise the new piece replaces the old, and
        /// an old piece with a cost above 0 is sold for a fifth of it, at least 1.
        /// </summary>
        private void Equip(Character c, MarketItem it, out string note, bool keepBetter = false)
        {
            MarketItem old = null;
            if (it.Category == "armor") old = c.Gear.Armor;
            else if (it.Category == "deck") old = c.Gear.Deck;
            else if (it.Category == "grenade") old = c.Explosive;
            else if (it.Category == "medical") old = c.Medical;
            else old = c.Gear.Weapon;
            if (keepBetter && old != null && !IsUpgrade(it, old))
            {
                // A found rank 2 item of cost 60 sells for 12 when the equipped one is kept.
                int refund = Math.Max(1, it.Cost / 5);
                c.Nuyen += refund;
                note = "Found " + it.Name + " (rank " + it.Rank + ") but kept " + old.Name + " (rank " + old.Rank + "). Fenced the lesser piece for " + Coin.Format(refund) + ".";
                return;
            }
            if (it.Category == "armor") c.Gear.Armor = it;
            else if (it.Category == "deck") c.Gear.Deck = it;
            else if (it.Category == "grenade") c.Explosive = it;
            else if (it.Category == "medical") c.Medical = it;
            else c.Gear.Weapon = it;
            if (old != null && old.Cost > 0)
            {
                int refund = Math.Max(1, old.Cost / 5);
                c.Nuyen += refund;
                note = "Equipped " + it.Name + ". Sold " + old.Name + " for " + Coin.Format(refund) + ".";
            }
            else if (old != null && Catalogs.IsBrassKnuckles(old) && Combat.HasGun(c) && !Combat.IsMeleeWeapon(it))
                note = "Equipped " + it.Name + ". Brass Knuckles stay in a pocket for Strike.";
            else if (old != null)
                note = "Equipped " + it.Name + ".";
            else
                note = "Equipped " + it.Name + ".";
        }

        /// <summary>
        /// Brass knuckles can always be replaced and never count as an upgrade. Otherwise higher
        /// rank wins, then higher power within the same rank; equal rank and power is not an
        /// upgrade.
        /// </summary>
        private static bool IsUpgrade(MarketItem neu, MarketItem old)
        {
            if (old == null || Catalogs.IsBrassKnuckles(old)) return true;
            if (Catalogs.IsBrassKnuckles(neu)) return false;
            if (neu.Rank != old.Rank) return neu.Rank > old.Rank;
            return neu.Power > old.Power;
        }

        /// <summary>
        /// Copies the listed fields into a new MarketItem, so a character's gear is not the same
        /// object as the market entry.
        /// </summary>
        private static MarketItem Clone(MarketItem it)
        {
            return new MarketItem
            {
                Rank = it.Rank, Category = it.Category, Name = it.Name, Summary = it.Summary,
                Cost = it.Cost, Power = it.Power, Buff = it.Buff, Skill = it.Skill
            };
        }

        // --- Admin ---
        public void AdminSaveCharacter(Character edited)
        {
            // Quietly does nothing for an unknown id.
            var c = Get(edited.Id);
            if (c == null) return;
            // A blank name keeps the current one; other values are clamped rather than refused.
            if (!string.IsNullOrWhiteSpace(edited.Name)) c.Name = edited.Name.Trim();
            // Level goes through Titles.ClampLevel; nuyen, XP, turns and HP are floored at 0,
            // MaxHp at 1, and home level is kept from 0 to 10.
            c.Level = Titles.ClampLevel(edited.Level);
            c.Nuyen = Math.Max(0, edited.Nuyen);
            c.Xp = Math.Max(0, edited.Xp);
            c.Turns = Math.Max(0, edited.Turns);
            c.Hp = Math.Max(0, edited.Hp);
            c.MaxHp = Math.Max(1, edited.MaxHp);
            c.HomeLevel = Math.Max(0, Math.Min(10, edited.HomeLevel));
            // Stats and Skills are set to the edited objects themselves when present.
            if (edited.Stats != null) c.Stats = edited.Stats;
            if (edited.Skills != null) c.Skills = edited.Skills;
            _store.Save();
        }

        /// <summary>
        /// Takes one "key=value" or "key:value" pair. Splitting with a count of 2 cuts only at the
        /// first separator, so "name=A:B" keeps "A:B" as the value. Keys are case-insensitive,
        /// numeric values must parse as int, and hp is held between 0 and MaxHp.
        /// </summary>
        public ActionResult AdminApply(int id, string raw)
        {
            var c = Get(id);
            if (c == null) return ActionResult.Fail("No such runner.");
            raw = (raw ?? "").Trim();
            if (raw.Length == 0) return ActionResult.Fail("Type name=, nuyen=, xp=, turns=, level=, or hp= in the box.");
            var parts = raw.Split(new[] { '=', ':' }, 2);
            if (parts.Length < 2) return ActionResult.Fail("Use key=value (name, nuyen, xp, turns, level, hp).");
            string k = parts[0].Trim().ToLowerInvariant();
            string v = parts[1].Trim();
            int n;
            switch (k)
            {
                case "name":
                {
                    // Renaming runs the same GateName rules as creation but leaves out the
                    // runner's own current name, so changing the case of a name is allowed.
                    ActionResult g = GateName(v, G.Characters.Where(x => x.Alive && x.Id != c.Id).Select(x => x.Name), "That handle is already on the grid.", out v);
                    if (g != null) return g;
                    c.Name = v;
                    break;
                }
                case "nuyen": if (!int.TryParse(v, out n)) return ActionResult.Fail("Bad nuyen."); c.Nuyen = Math.Max(0, n); break;
                case "xp":    if (!int.TryParse(v, out n)) return ActionResult.Fail("Bad XP.");  c.Xp = Math.Max(0, n); break;
                case "turns": if (!int.TryParse(v, out n)) return ActionResult.Fail("Bad turns."); c.Turns = Math.Max(0, n); break;
                case "level": if (!int.TryParse(v, out n)) return ActionResult.Fail("Bad level."); c.Level = Titles.ClampLevel(n); break;
                case "hp":    if (!int.TryParse(v, out n)) return ActionResult.Fail("Bad HP."); c.Hp = Math.Max(0, Math.Min(c.MaxHp, n)); break;
                default: return ActionResult.Fail("Unknown key. Use name, nuyen, xp, turns, level, hp.");
            }
            _store.Save();
            return ActionResult.Win("Edited", c.Name + " · Lvl " + c.Level + " · " + Coin.Format(c.Nuyen) + " · HP " + c.Hp + " · turns " + c.Turns, "");
        }

        /// <summary>
        /// Removes the character, every duel they are in whether live or not, and their control of
        /// any district.
        /// </summary>
        public void AdminDelete(int id)
        {
            G.Characters.RemoveAll(x => x.Id == id);
            G.Duels.RemoveAll(x => x.AttackerId == id || x.DefenderId == id);
            if (G.Districts != null)
                foreach (var d in G.Districts.Where(x => x.ControllerId == id))
                {
                    d.ControllerId = null;
                    d.ControllerName = "";
                }
            _store.Save();
        }

        // Self-serve restart for the player who wants out. Not admin: your own life, your own unmake.
        public ActionResult Restart(Character c)
        {
            if (c == null) return ActionResult.Fail("No runner to unmake.");
            // The name is saved before deletion so the message can use it afterwards.
            string who = c.Name;
            AdminDelete(c.Id);
            return ActionResult.Win("Unmade", who + " is off the grid. Jack in again. A new runner begins with a full night's turns.", "");
        }

        public void AdminTurns(int n)
        {
            // Turns per day are held between 1 and 24 and take effect at each runner's next daily
            // reset.
            G.TurnsPerDay = Math.Max(1, Math.Min(24, n));
            G.TurnsChosen = true;
            _store.Save();
        }

        public void AdminReset(int turns)
        {
            // A full reset is left entirely to the store.
            _store.ResetGame(turns);
        }
    }
}
