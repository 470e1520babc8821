/*
 * Adds a travel layer over the quest engine: characters walk between Atlas places, spend a daily
 * purse of road turns, meet random events, buy from stalls, hunt each other and chat. Two stores
 * are used: the world store keeps travelers, chat, news and turn settings, and the quest store
 * keeps characters, which the wrapped MedievalQuest.GameEngine changes. OnRoad lazily creates or
 * repairs a character's Traveler and runs before nearly every action. FillRoadTurns refills the
 * purse once per local calendar date. Spend is the shared gate that refuses live PvP, debits turns
 * and saves both stores. Results whose title is "Carried to Nyrdriyth" go through AfterSteel,
 * which sends the character back to the start place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MedievalQuest;

namespace Nortazo;

public sealed class GameEngine
{
    /// <summary>
    /// World store for road state; the quest store below holds characters. Actions that change both
    /// call SaveBoth.
    /// </summary>
    private readonly GameStore _world;
    private readonly MedievalQuest.GameStore _quest;
    public MedievalQuest.GameEngine Quest { get; }
    public WorldState W => _world.State;
    public MedievalQuest.GameState G => _quest.State;

    public GameEngine(GameStore world, MedievalQuest.GameStore quest)
    {
        _world = world; _quest = quest;
        // The quest engine is built on the same quest store that G reads, so changes made through
        // Quest show up in G.Characters.
        Quest = new MedievalQuest.GameEngine(quest);
        // Doors owns the road's turn timer; never bill the quest player for leaving town.
        Quest.SpendQuestTurnsOnWipe = false;
    }

    public MedievalQuest.Character Soul(int userId) => Quest.GetByUser(userId);

    /// <summary>
    /// On the first call for a character, this places it at Atlas.Start, marks that place visited,
    /// fills a new purse with born: true, posts a news line and saves. On later calls it maps the
    /// stored room through Atlas.Resolve and rebuilds Visited whenever any entry fails
    /// Atlas.TryParse. It saves only when one of those repairs changed something.
    /// </summary>
    public Traveler OnRoad(MedievalQuest.Character c)
    {
        var t = W.Travelers.FirstOrDefault(x => x.CharacterId == c.Id);
        if (t == null)
        {
            t = new Traveler { CharacterId = c.Id, RoomId = Atlas.Start, ArrivedUtc = DateTime.UtcNow };
            t.Visited.Add(Atlas.Start);
            FillRoadTurns(t, born: true);
            W.Travelers.Add(t);
            W.News.Insert(0, new NewsItem { Text = c.Name + " takes the road at Tirell." });
            _world.Save();
        }
        else
        {
            var dirty = false;
            var resolved = Atlas.Resolve(t.RoomId);
            if (resolved != t.RoomId) { t.RoomId = resolved; dirty = true; }
            if (t.Visited != null && t.Visited.Count > 0)
            {
                if (t.Visited.Exists(v => !Atlas.TryParse(v, out _, out _)))
                {
                    // Every entry is resolved. Distinct removes the duplicates that appear when
                    // several stored ids resolve to the same place.
                    t.Visited = t.Visited.Select(Atlas.Resolve).Distinct().ToList();
                    dirty = true;
                }
            }
            if (dirty) _world.Save();
        }
        return t;
    }

    public Place Here(MedievalQuest.Character c) => Atlas.Get(OnRoad(c).RoomId);

    /// <summary>Everyone on the road in this room — walk or camped.</summary>
    public IEnumerable<MedievalQuest.Character> RoomMates(MedievalQuest.Character me)
    {
        // Includes both online and offline travelers in the same room, excluding the caller. Only
        // characters marked Alive are returned.
        var room = OnRoad(me).RoomId;
        var ids = W.Travelers.Where(t => t.RoomId == room && t.CharacterId != me.Id).Select(t => t.CharacterId).ToList();
        return G.Characters.Where(c => c.Alive && ids.Contains(c.Id));
    }

    /// <summary>Who is walking right now (presence).</summary>
    public IEnumerable<MedievalQuest.Character> Present(MedievalQuest.Character me)
        => RoomMates(me).Where(Quest.Online);

    /// <summary>Presence for Doors. Walking the road is not falling asleep.</summary>
    public void Touch(MedievalQuest.Character c)
    {
        Quest.Touch(c);
        var t = OnRoad(c);
        if (FillRoadTurns(t, born: false)) _world.Save();
    }

    public void SaveBoth() { _quest.Save(); _world.Save(); }
    /// <summary>
    /// Refills the purse if a new date has begun, then formats it. Unlike Touch, this does not
    /// save.
    /// </summary>
    public string TurnsHud(MedievalQuest.Character c)
    {
        var t = OnRoad(c);
        FillRoadTurns(t, born: false);
        return RoadClock.Hud(t.Turns, W.TurnsPerDay);
    }

    public int TurnsLeft(MedievalQuest.Character c)
    {
        var t = OnRoad(c);
        FillRoadTurns(t);
        // An unmetered road reports int.MaxValue, because Turns is not kept up to date in that
        // mode.
        return RoadClock.Unlimited(W.TurnsPerDay) ? int.MaxValue : t.Turns;
    }

    /// <summary>Turn purses are calendar days, not logins. Always rolls over on a new date.</summary>
    private bool FillRoadTurns(Traveler t, bool born = false)
    {
        if (t == null) return false;
        if (RoadClock.Unlimited(W.TurnsPerDay))
        {
            if (born) t.LastResetDate = DateTime.Now.Date;
            return false;
        }
        var today = DateTime.Now.Date;
        if (!born && t.LastResetDate.Date == today) return false;
        t.Turns = W.TurnsPerDay;
        t.LastResetDate = today;
        return true;
    }

    /// <summary>
    /// Returns null on success and a failed ActionResult otherwise, which is why callers test "cost
    /// != null &amp;&amp; !cost.Ok". A live PvP fight blocks every spend. A purse smaller than n
    /// fails with nothing deducted. Both stores are saved even on an unmetered road.
    /// </summary>
    private ActionResult Spend(MedievalQuest.Character c, int n)
    {
        Quest.Touch(c);
        if (c.Fight != null && c.Fight.LivePvp) return ActionResult.Fail("Steel is live. Finish the hunt or wait for them to fall or flee.");
        var t = OnRoad(c);
        FillRoadTurns(t);
        if (!RoadClock.Unlimited(W.TurnsPerDay))
        {
            if (t.Turns < n) return ActionResult.Fail("No road turns remain until tomorrow's bell. " + t.Turns + " left. Quest turns are a separate purse.");
            t.Turns -= n;
        }
        SaveBoth();
        return null;
    }

    public ActionResult Look(MedievalQuest.Character c)
    {
        var p = Here(c);
        return ActionResult.Win("Look", RoomText(c, p));
    }

    /// <summary>
    /// Present gives the online roommates; the offline ones are listed as camped. The stall line
    /// comes from the caller's own Traveler, so each player sees only the stall that their own
    /// event opened.
    /// </summary>
    public string RoomText(MedievalQuest.Character c, Place p)
    {
        var ways = string.Join(", ", Atlas.Compass(p).Select(d => Atlas.DirWord(d) + " to " + Atlas.Get(p.Exit(d)).Name));
        if (string.IsNullOrEmpty(ways)) ways = "No open way.";
        var walking = string.Join(", ", Present(c).Select(x => x.Name + " (" + x.Title + ")"));
        var camped = string.Join(", ", RoomMates(c).Where(x => !Quest.Online(x)).Select(x => x.Name));
        var who = string.IsNullOrEmpty(walking) ? "You are alone in the live dust." : "Here now: " + walking + ".";
        if (!string.IsNullOrEmpty(camped)) who += " Camped (away): " + camped + ".";
        var trader = OnRoad(c).StallOpen ? " A wandering stall is still open: " + OnRoad(c).StallName + "." : "";
        return p.Name + " · " + p.Realm + " (" + p.Kind + ") [" + p.Id + "]\n" + p.Flavor + "\nWays: " + ways + "\n" + who + trader;
    }

    /// <summary>
    /// The fight check and the exit check both run before Spend, so a blocked direction costs no
    /// turn. Moving always closes any open stall. If the arrival event starts a fight, the result
    /// takes the event's title instead of the place name.
    /// </summary>
    public ActionResult Walk(MedievalQuest.Character c, string dir)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        var here = Here(c);
        var to = here.Exit(dir);
        if (string.IsNullOrEmpty(to)) return ActionResult.Fail("No way " + Atlas.DirWord(dir) + ".");
        var cost = Spend(c, 1);
        if (cost != null && !cost.Ok) return cost;
        var t = OnRoad(c);
        t.RoomId = to;
        t.ArrivedUtc = DateTime.UtcNow;
        t.StallOpen = false;
        t.StallName = "";
        if (!t.Visited.Contains(to)) t.Visited.Add(to);
        var p = Atlas.Get(to);
        var text = "You go " + Atlas.DirWord(dir) + ".\n\n" + RoomText(c, p);
        if (p.Kind == "wild" || p.Kind == "ruin")
        {
            // Ruins start an event when Dice.NextDouble() is below 0.7, wilds when it is below
            // 0.45; other kinds of place never roll one on arrival.
            var chance = p.Kind == "ruin" ? 0.7 : 0.45;
            if (Dice.NextDouble() < chance)
            {
                var ev = ApplyEvent(c, p);
                t.LastEvent = ev.Title;
                text += "\n\n" + ev.Text;
                if (c.Fight != null) { SaveBoth(); return ActionResult.Win(ev.Title, text); }
            }
        }
        SaveBoth();
        return ActionResult.Win(p.Name, text);
    }

    /// <summary>
    /// Towns and open sea are refused before any turn is spent. Everywhere else, Wait always
    /// applies an event, unlike Walk, which only rolls a chance.
    /// </summary>
    public ActionResult Wait(MedievalQuest.Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        var p = Here(c);
        // Eternal town squares were one-command hoards. Towns only: no Wait roll. Use quests or inn coin.
        if (p.Kind == "town") return ActionResult.Fail("Towns do not roll the hundred. Walk out, or spend coin inside.");
        if (p.Kind == "sea") return ActionResult.Fail("Open water. No Wait here.");
        var spent = Spend(c, 1);
        if (spent != null && !spent.Ok) return spent;
        var ev = ApplyEvent(c, p);
        OnRoad(c).LastEvent = ev.Title;
        SaveBoth();
        return ActionResult.Win(ev.Title, RoomText(c, p) + "\n\nYou wait.\n" + ev.Text);
    }

    /// <summary>
    /// Fight events pick a foe, scaling its level and stats to the character, and set c.Fight.
    /// Merchant events open a stall on the traveler. Every other kind rolls two D(10), plus the
    /// event's stat, plus Perception / 4, against 12 + Level / 3. Example: Level 9, event stat 5,
    /// Perception 8 gives dc 15 and a roll of 2d10 + 5 + 2.
    /// </summary>
    private ActionResult ApplyEvent(MedievalQuest.Character c, Place dest)
    {
        var ev = Events.Roll(dest.Biome);
        var text = ev.Title + ".\n" + ev.Text;
        if (ev.Kind == "fight")
        {
            // An event with a blank Foe gets a random monster from Catalogs.Monsters.
            var foe = string.IsNullOrEmpty(ev.Foe) ? Dice.Pick(Catalogs.Monsters) : ev.Foe.Trim();
            var lvl = WorldGen.DungeonHunterLevel(c.Level, 0);
            var st = WorldGen.ScaledStats(lvl);
            Combat.PrepareRetainers(c);
            c.Fight = Combat.FromStats("encounter", foe, Dice.Pick(Catalogs.Classes), lvl, st, WorldGen.HpOf(st, lvl), lvl / 6);
            text += "\nSteel is drawn.";
            return ActionResult.Win(ev.Title, text);
        }
        // Wandering merchants and wayside tinkers: stalls on the road, may pack when you leave.
        if (ev.Kind == "merchant")
        {
            var t = OnRoad(c);
            t.StallOpen = true;
            t.StallName = ev.Title;
            text += "\nThe stall will pack when you leave.";
            return ActionResult.Win(ev.Title, text);
        }
        var roll = Dice.D(10) + Dice.D(10) + c.Stats.Get(ev.Stat) + c.Stats.Perception / 4;
        var dc = 12 + c.Level / 3;
        var hit = roll >= dc;
        text += "\n" + ev.Stat + " " + roll + " vs " + dc + ". ";
        if (ev.Kind == "trap")
        {
            if (hit) text += "You see it in time.";
            else
            {
                // Damage is 2 + Level / 8 plus a D(6) roll, never below 1. HP is floored at 1, so
                // a trap can leave the character on the edge but cannot kill.
                var dmg = Math.Max(1, 2 + c.Level / 8 + Dice.D(6));
                c.Hp = Math.Max(1, c.Hp - dmg);
                text += "It takes " + dmg + " HP (now " + c.Hp + "/" + c.MaxHp + ").";
                if (c.Hp <= 1) text += " You are on the edge. A chapel, or the Temple of Nyrdriyth if you fall in steel.";
            }
        }
        else if (ev.Kind == "loot")
        {
            if (hit)
            {
                var amt = Coin.Reward(c.Level, Dice.Range(3, 9));
                var xp = 6 + c.Level;
                c.Copper += amt;
                c.Xp += xp;
                text += "It favors you. +" + Coin.Format(amt) + ", +" + xp + " XP.";
            }
            else text += "A glint, then crows. Nothing you can prove.";
        }
        else if (ev.Kind == "omen")
        {
            if (hit)
            {
                var bonus = 4 + c.Level / 5;
                c.Xp += bonus;
                // The mana regained is capped at MaxMana.
                c.Mana = Math.Min(c.MaxMana, c.Mana + Dice.D(4));
                text += "You take the meaning. A little XP. A little mana.";
            }
            else text += "Weather with opinions. You keep walking.";
        }
        else
        {
            // Any kind not handled above pays a flat 3 XP on success.
            if (hit) { c.Xp += 3; text += "You mark it. +3 XP."; }
            else text += "You walk through it.";
        }
        return ActionResult.Win(ev.Title, text);
    }

    public ActionResult TownRest(MedievalQuest.Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("Not while steel is drawn.");
        var p = Here(c);
        if (!p.Inn) return ActionResult.Fail("No inn here.");
        // Cost is twice the missing HP, with a minimum of 50: missing 40 HP costs 80, missing 10
        // costs 50. Missing mana adds nothing to the price, though it is restored as well.
        var cost = Math.Max(50, (c.MaxHp - c.Hp) * 2);
        // Checked before the coin test, so someone already whole is never told about the price.
        if (c.Hp >= c.MaxHp && c.Mana >= c.MaxMana) return ActionResult.Fail("You are already whole.");
        if (c.Copper < cost) return ActionResult.Fail("The inn wants " + Coin.Format(cost) + ".");
        c.Copper -= cost;
        c.Hp = c.MaxHp;
        c.Mana = c.MaxMana;
        SaveBoth();
        return ActionResult.Win("Inn", "A closed door in " + p.Name + ". HP and mana restored. Paid " + Coin.Format(cost) + ".");
    }

    public ActionResult Chapel(MedievalQuest.Character c)
    {
        if (c.Fight != null) return ActionResult.Fail("Not while steel is drawn.");
        var p = Here(c);
        // A place without a chapel gets a refusal that depends on its landmark. Only chapel places
        // go on to Quest.TempleHeal.
        if (!p.Chapel)
        {
            // Galudric's mercy fails in Sharinnor and Na`Ban — enforced doctrine, not "no priest."
            if (p.Landmark == "sharinnor")
                return ActionResult.Fail("Good faiths are banned inside Sharinnor. Paladins of Galudric or Salir, if caught, are killed in the street. Buy a vial if you must. Do not pray.");
            if (p.Landmark == "naban")
                return ActionResult.Fail("Salir’s folk who enter Na`Ban without a caravan writ do not leave it. The Inherited House will take coin for a vial. It will not bless you.");
            return ActionResult.Fail("No honest chapel here.");
        }
        var heal = Quest.TempleHeal(c);
        // A successful heal is retitled with the place's temple name when one is set.
        if (heal.Ok && !string.IsNullOrEmpty(p.Temple)) heal.Title = p.Temple;
        return heal;
    }

    /// <summary>Admin: empty the road and camp chat. Souls (quest stats and gold) are untouched.</summary>
    public ActionResult ResetRoad()
    {
        // With the list empty, the next OnRoad for each character builds a new Traveler at
        // Atlas.Start with a fresh purse and posts a news line.
        W.Travelers.Clear();
        W.Chat.Clear();
        W.News.Insert(0, new NewsItem { Text = "The road forgets every boot." });
        _world.Save();
        return ActionResult.Win("Road reset", "Travelers, camp-talk, and last rooms are gone. Quest souls are untouched. The road is still " + RoadClock.Label(W.TurnsPerDay) + " turns a day.");
    }

    /// <summary>Admin: road turn purse per calendar day (real date).</summary>
    public ActionResult SetTurns(int n)
    {
        // The value goes through RoadClock.Clamp before it is stored. On an unmetered setting
        // Turns is set to 0, which is harmless: Spend skips the debit and TurnsLeft reports
        // int.MaxValue.
        n = RoadClock.Clamp(n);
        W.TurnsPerDay = n;
        W.TurnsChosen = true;
        var today = DateTime.Now.Date;
        foreach (var t in W.Travelers)
        {
            // Stamp every body so nobody eats yesterday's cache on their next walk.
            t.LastResetDate = today;
            t.Turns = RoadClock.Unlimited(n) ? 0 : n;
        }
        _world.Save();
        return ActionResult.Win("Road turns",
            RoadClock.Unlimited(n) ? "The road is unmetered. Walk until the continent ends."
                                   : "The road is " + n + " turns each day. Today's purses are refilled.");
    }

    // --- doors: stalls, vials, steel by geography ---
    public ActionResult BuyItem(MedievalQuest.Character c, string category, int rank)
    {
        var p = Here(c);
        var me = OnRoad(c);
        // Buying is allowed either at a market place or while a stall from a merchant event is
        // open for this traveler. The actual purchase is left to the quest engine.
        if (!p.Market && !me.StallOpen) return ActionResult.Fail("No stall here.");
        return Quest.BuyItem(c, category, rank);
    }

    public ActionResult BuyPotion(MedievalQuest.Character c, int rank)
    {
        var p = Here(c);
        var me = OnRoad(c);
        if (!p.Potions && !me.StallOpen) return ActionResult.Fail("No vials here.");
        return Quest.BuyPotion(c, rank);
    }

    /// <summary>
    /// All refusals come before Spend, so a refused hunt costs no turns; an accepted one costs 3.
    /// The once-a-day limit and the shield both compare local dates: a shield dated today no longer
    /// protects, and only one dated after today does.
    /// </summary>
    public ActionResult HuntHere(MedievalQuest.Character c, int otherId)
    {
        if (c.Fight != null) return ActionResult.Fail("Finish the fight in front of you.");
        var other = G.Characters.FirstOrDefault(x => x.Id == otherId && x.Alive);
        if (other == null) return ActionResult.Fail("They are not on the road.");
        var ot = W.Travelers.FirstOrDefault(x => x.CharacterId == other.Id);
        if (ot == null || ot.RoomId != OnRoad(c).RoomId) return ActionResult.Fail("They are not in this place.");
        if (c.LastPvpDate?.Date == DateTime.Now.Date) return ActionResult.Fail("One hunt per day.");
        if (other.PvpShieldUntil?.Date > DateTime.Now.Date) return ActionResult.Fail("The Cage still covers them until dawn.");
        if (other.Fight != null) return ActionResult.Fail("They are already in a fight.");
        var spent = Spend(c, 3);
        if (spent != null && !spent.Ok) return spent;
        return AfterSteel(c, Quest.Hunt(c, otherId, false));
    }

    public ActionResult FightMove(MedievalQuest.Character c, string move, string extra)
    {
        return AfterSteel(c, Quest.FightMove(c, move, extra));
    }

    /// <summary>
    /// A defeat is detected only by the exact title "Carried to Nyrdriyth". The character then
    /// returns to Atlas.Start with its stall closed. On a metered road its purse drops to 0 and is
    /// stamped with today, so it cannot move again until the next date's refill.
    /// </summary>
    private ActionResult AfterSteel(MedievalQuest.Character c, ActionResult r)
    {
        if (r != null && r.Title == "Carried to Nyrdriyth")
        {
            var t = OnRoad(c);
            t.RoomId = Atlas.Start;
            t.StallOpen = false;
            t.StallName = "";
            // Grace day, but the road is still metered — the clock never leaves the world.
            if (!RoadClock.Unlimited(W.TurnsPerDay)) { t.Turns = 0; t.LastResetDate = DateTime.Now.Date; }
            W.News.Insert(0, new NewsItem { Text = c.Name + " is carried to Tirell." });
            _world.Save();
            r.Text = (r.Text ?? "").Trim() + "\nYou wake in Tirell, at the Posted Court of Salir. Quest turns are untouched.";
        }
        return r;
    }

    // --- chat on the road (cap recent lines) ---
    public ActionResult Speak(MedievalQuest.Character c, string text)
    {
        // Text is trimmed, empty text is refused, and anything longer is cut to 240 characters.
        // Lines are added at index 0, newest first, and the list keeps the first 80: with 85
        // lines, RemoveRange(80, 5) drops the five oldest.
        text = (text ?? "").Trim();
        if (text.Length == 0) return ActionResult.Fail("Say something.");
        if (text.Length > 240) text = text.Substring(0, 240);
        W.Chat.Insert(0, new ChatLine { From = c.Name, Text = text, RoomId = OnRoad(c).RoomId, When = DateTime.UtcNow });
        if (W.Chat.Count > 80) W.Chat.RemoveRange(80, W.Chat.Count - 80);
        _world.Save();
        return ActionResult.Win("Spoken", "The road hears.");
    }
}
