/*
 * Defines the mutable records the game keeps: the shared GameState with its runners, market,
 * districts, duels and news, and per-runner Character data including an active fight, a sewer map
 * and per-day timestamps. Stats and Skills map free-form names onto fixed properties through one
 * normalizing key, so catalog strings like "Melee Combat" reach MeleeCombat. Small static helpers
 * supply randomness through Dice, money formatting, level titles and experience curves, and home
 * costs and income. They also hold the canonical stat and skill name lists that
 * Catalogs.AssertCoverage checks content against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberNeonStories
{
    /// <summary>One runner on the street.</summary>
    public sealed class Character
    {
        /// <summary>
        /// Id is separate from UserId; GameState.NextCharacterId, starting at 1, is the counter
        /// kept alongside the Characters list.
        /// </summary>
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        public string Name { get; set; } = "";
        public string Gender { get; set; } = "";
        public string Archetype { get; set; } = "";
        /// <summary>
        /// Computed on every read from Level, so it is never stored and always follows the current
        /// level.
        /// </summary>
        public string Title => Titles.For(Level);
        public bool Alive { get; set; } = true;
        /// <summary>
        /// Level starts at 1, the lowest level Titles knows; title and XP lookups clamp any value
        /// outside 1 to 50.
        /// </summary>
        public int Level { get; set; } = 1;
        public int Xp { get; set; }
        public int Nuyen { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public int Turns { get; set; }
        public Stats Stats { get; set; } = new();
        public Skills Skills { get; set; } = new();
        public Equipped Gear { get; set; } = new();
        /// <summary>
        /// Explosive and Medical start null, while the weapon, armor and deck slots sit inside a
        /// non-null Equipped.
        /// </summary>
        public MarketItem Explosive { get; set; }
        public MarketItem Medical { get; set; }
        public List<WareItem> Ware { get; set; } = new();
        /// <summary>Meat the installed ware takes out of the body's Meat stat.</summary>
        public int MeatUsed => Ware?.Sum(w => w.MeatCost) ?? 0;
        /// <summary>
        /// Not clamped: ware whose meat costs exceed the Meat stat gives a negative value, and a
        /// null Stats counts as zero Meat.
        /// </summary>
        public int MeatLeft => (Stats?.Meat ?? 0) - MeatUsed;
        public List<Crew> Crew { get; set; } = new();
        public List<StreetTrick> LearnedTricks { get; set; } = new();
        public List<StreetTrick> PendingTricks { get; set; } = new();
        public List<HuntNpc> Barrens { get; set; } = new();
        public DateTime? BarrensDate { get; set; }
        public List<InboxNote> Inbox { get; set; } = new();
        /// <summary>
        /// Fight and Dungeon have no initializer and stay null until assigned, unlike the lists
        /// above.
        /// </summary>
        public FightState Fight { get; set; }
        public List<DungeonRoom> Dungeon { get; set; }
        public int DungeonHere { get; set; }
        public int HomeLevel { get; set; }
        public bool HomeWard { get; set; }
        public int DeckHeat { get; set; }
        public int MissionEase { get; set; }
        public int HuntBuff { get; set; }
        public int CombatAtkBuff { get; set; }
        public int CombatDefBuff { get; set; }
        public string CombatBuffFrom { get; set; } = "";
        public bool FightSkip { get; set; }
        public bool FightGlitched { get; set; }
        public bool FightPowerUsed { get; set; }
        public int FightArmorDrop { get; set; }
        public int PveWins { get; set; }
        public int PvpWins { get; set; }
        public int PvpLosses { get; set; }
        public DateTime? PvpShieldUntil { get; set; }
        /// <summary>
        /// LastResetDate and LastSeenUtc are plain DateTime and start at DateTime.MinValue; the
        /// other dates below are nullable and start null.
        /// </summary>
        public DateTime LastResetDate { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public DateTime? LastPvpDate { get; set; }
        public DateTime? LastDungeonDate { get; set; }
        public DateTime? LastEncounterDate { get; set; }
        public DateTime? LastDistrictPvpDate { get; set; }
        public DateTime? LastCallingDate { get; set; }
    }

    public sealed class GameState
    {
        /// <summary>
        /// TurnsPerDay defaults to 12. Districts alone among the lists has no initializer, so it is
        /// null on a new GameState.
        /// </summary>
        public int TurnsPerDay { get; set; } = 12;
        public bool TurnsChosen { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime ShopDate { get; set; }
        public int NextCharacterId { get; set; } = 1;
        public List<Character> Characters { get; set; } = new();
        public List<MarketItem> Market { get; set; } = new();
        public List<WareItem> StreetDoc { get; set; } = new();
        public List<District> Districts { get; set; }
        public List<Duel> Duels { get; set; } = new();
        public List<NewsItem> News { get; set; } = new();
        public List<ChatMsg> Chat { get; set; } = new();
        public List<LedgerProof> LedgerProofs { get; set; } = new();
    }

    public sealed class ActionResult
    {
        public bool Ok { get; set; }
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Flavor { get; set; }

        /// <summary>
        /// Win sets Ok to true; Fail always titles the result "No" and leaves Flavor null.
        /// </summary>
        public static ActionResult Win(string title, string text, string flavor) => new() { Ok = true, Title = title, Text = text, Flavor = flavor };
        public static ActionResult Fail(string text) => new() { Ok = false, Title = "No", Text = text };
    }

    /// <summary>
    /// The Foe fields and the unprefixed fields such as AtkBuff, DefBuff and YouSkip mirror each
    /// other as the two sides of one fight. LastActUtc is stamped with the UTC time the state is
    /// created, and Round starts at 1.
    /// </summary>
    public sealed class FightState
    {
        public string Kind { get; set; } = "";
        public string Where { get; set; } = "";
        public int Round { get; set; } = 1;
        public List<string> Log { get; set; } = new();
        public DateTime LastActUtc { get; set; } = DateTime.UtcNow;
        public string FoeName { get; set; } = "";
        public string FoeHandle { get; set; } = "";
        public int FoeLevel { get; set; }
        public int FoeHp { get; set; }
        public int FoeMaxHp { get; set; }
        public Stats FoeStats { get; set; } = new();
        public Skills FoeSkills { get; set; } = new();
        public int FoeWeapon { get; set; }
        public int FoeArmor { get; set; }
        public string FoeWeaponSkill { get; set; } = "";
        public int FoeAtkBuff { get; set; }
        public int FoeDefBuff { get; set; }
        public int FoeArmorDrop { get; set; }
        public bool FoeSkip { get; set; }
        public int FoeSkipFromRound { get; set; }
        public bool FoeGlitched { get; set; }
        public bool FoeActedThisRound { get; set; }
        public int AtkBuff { get; set; }
        public int DefBuff { get; set; }
        public int YourArmorDrop { get; set; }
        public bool YouSkip { get; set; }
        public bool YouGlitched { get; set; }
        public bool PowerUsed { get; set; }
        public string BarrensId { get; set; } = "";
        public int DistrictId { get; set; }
        public int RoomIndex { get; set; }
    }

    /// <summary>
    /// Rooms sit on an X, Y grid and connect through DungeonDoor entries, each holding a direction
    /// and a ToIndex; secret doors carry a separate Found flag.
    /// </summary>
    public sealed class DungeonRoom
    {
        public int Index { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string Flavor { get; set; } = "";
        public List<DungeonDoor> Doors { get; set; } = new();
        public bool Visited { get; set; }
        public bool Listened { get; set; }
        public bool Searched { get; set; }
        public bool Done { get; set; }
        public string Kind { get; set; } = "";
        public string Result { get; set; } = "";
        public bool HasNpc { get; set; }
        public string NpcName { get; set; } = "";
        public string NpcHandle { get; set; } = "";
        public string NpcType { get; set; } = "";
        public int NpcLevel { get; set; }
        public bool NpcDead { get; set; }
    }

    public sealed class DungeonDoor
    {
        public string Dir { get; set; } = "";
        public int ToIndex { get; set; }
        public bool Secret { get; set; }
        public bool Found { get; set; }
    }

    /// <summary>The seven body stats.</summary>
    public sealed class Stats
    {
        public int Strength { get; set; }
        public int Endurance { get; set; }
        public int Reaction { get; set; }
        public int Awareness { get; set; }
        public int Intellect { get; set; }
        public int Luck { get; set; }
        public int Meat { get; set; }

        /// <summary>
        /// Unknown names and null read as 0 instead of throwing.
        /// </summary>
        public int Get(string name) => Key(name) switch
        {
            "strength" => Strength, "endurance" => Endurance, "reaction" => Reaction, "awareness" => Awareness,
            "intellect" => Intellect, "luck" => Luck, "meat" => Meat, _ => 0
        };

        /// <summary>
        /// An unknown name matches no case and changes nothing; v may be negative to lower a stat.
        /// </summary>
        public void Add(string name, int v)
        {
            switch (Key(name))
            {
                case "strength": Strength += v; break;
                case "endurance": Endurance += v; break;
                case "reaction": Reaction += v; break;
                case "awareness": Awareness += v; break;
                case "intellect": Intellect += v; break;
                case "luck": Luck += v; break;
                case "meat": Meat += v; break;
            }
        }

        /// <summary>
        /// Removes spaces and lowercases with the invariant culture, so "Melee Combat",
        /// "meleecombat" and "MELEE COMBAT" all become "meleecombat", and null becomes the empty
        /// string. Skills uses this same key.
        /// </summary>
        internal static string Key(string name) => (name ?? "").Replace(" ", "").ToLowerInvariant();
    }

    /// <summary>The street skills; names match with or without spaces, in any case.</summary>
    public sealed class Skills
    {
        public int Firearms { get; set; }
        public int MeleeCombat { get; set; }
        public int UnarmedCombat { get; set; }
        public int Hacking { get; set; }
        public int Security { get; set; }
        public int Streetwise { get; set; }
        public int Cool { get; set; }
        public int Biomed { get; set; }
        public int Driving { get; set; }
        public int Explosives { get; set; }
        public int Technical { get; set; }

        /// <summary>
        /// Uses Stats.Key, so catalog skill names with spaces reach the properties without them;
        /// unknown names read as 0.
        /// </summary>
        public int Get(string name) => Stats.Key(name) switch
        {
            "firearms" => Firearms, "meleecombat" => MeleeCombat, "unarmedcombat" => UnarmedCombat, "hacking" => Hacking,
            "security" => Security, "streetwise" => Streetwise, "cool" => Cool, "biomed" => Biomed, "driving" => Driving,
            "explosives" => Explosives, "technical" => Technical, _ => 0
        };

        /// <summary>
        /// As in Stats.Add, an unknown name is ignored.
        /// </summary>
        public void Add(string name, int v)
        {
            switch (Stats.Key(name))
            {
                case "firearms": Firearms += v; break;
                case "meleecombat": MeleeCombat += v; break;
                case "unarmedcombat": UnarmedCombat += v; break;
                case "hacking": Hacking += v; break;
                case "security": Security += v; break;
                case "streetwise": Streetwise += v; break;
                case "cool": Cool += v; break;
                case "biomed": Biomed += v; break;
                case "driving": Driving += v; break;
                case "explosives": Explosives += v; break;
                case "technical": Technical += v; break;
            }
        }
    }

    /// <summary>A bounty in the Barrens or a hunter in the sewers.</summary>
    public sealed class HuntNpc
    {
        /// <summary>
        /// Each new instance gets the first 8 hex digits of a fresh GUID as its id, and Duel,
        /// WareItem and Crew do the same.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Name { get; set; } = "";
        public string Handle { get; set; } = "";
        public int Level { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public Stats Stats { get; set; } = new();
        public Skills Skills { get; set; } = new();
        public int WeaponPower { get; set; }
        public int ArmorPower { get; set; }
        public int GearPower { get; set; }
        public string WeaponSkill { get; set; } = "";
    }

    public sealed class MarketItem
    {
        /// <summary>armor, weapon, deck, grenade or medical.</summary>
        public string Category { get; set; } = "";
        public int Rank { get; set; }
        public int Cost { get; set; }
        public string Name { get; set; } = "";
        public int Power { get; set; }
        public string Summary { get; set; } = "";
        public string Skill { get; set; } = "";
        public string Buff { get; set; } = "";
    }

    public sealed class Equipped
    {
        public MarketItem Weapon { get; set; }
        public MarketItem Armor { get; set; }
        public MarketItem Deck { get; set; }
    }

    public sealed class District
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int BossLevel { get; set; }
        public string BossName { get; set; } = "";
        public Stats BossStats { get; set; } = new();
        public Skills BossSkills { get; set; } = new();
        public int BossHp { get; set; }
        /// <summary>
        /// ControllerId is nullable, so a district held by nobody has no id rather than 0.
        /// </summary>
        public int? ControllerId { get; set; }
        public string ControllerName { get; set; } = "";
        public DateTime? LastTakenUtc { get; set; }
    }

    /// <summary>A fight between two runners, in the pit or for a district, turn by turn.</summary>
    public sealed class Duel
    {
        /// <summary>
        /// Turn starts at 1, and both timestamps take the UTC time the duel is created.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public int AttackerId { get; set; }
        public string AttackerName { get; set; } = "";
        public int AttackerHp { get; set; }
        public int DefenderId { get; set; }
        public string DefenderName { get; set; } = "";
        public int DefenderHp { get; set; }
        public int DistrictId { get; set; }
        public int WhoseId { get; set; }
        public int Turn { get; set; } = 1;
        public int ActsThisRound { get; set; }
        public bool Live { get; set; }
        public List<string> Log { get; set; } = new();
        public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastActUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A and B hold the two initiative scores. AFirst alone decides who goes first, and Tied is
    /// only passed on to the flavor line, so a tie still has a first mover.
    /// </summary>
    public sealed class InitRoll
    {
        public int A { get; set; }
        public int B { get; set; }
        public bool Tied { get; set; }
        public bool AFirst { get; set; }

        /// <summary>
        /// Returns aId when AFirst is set, otherwise bId, so the ids must be passed in the same A,
        /// B order as the scores.
        /// </summary>
        public int WinnerId(int aId, int bId) => AFirst ? aId : bId;

        /// <summary>
        /// The verb depends on whether the first mover is the literal name "You". With A = 7, B = 9
        /// and AFirst false, Line(2, "You", "Mira") starts "Initiative, round 2: You 7, Mira 9.
        /// Mira moves first." and then appends the CombatFlavor text.
        /// </summary>
        public string Line(int round, string aName, string bName) =>
            $"Initiative, round {round}: {aName} {A}, {bName} {B}. {(AFirst ? aName : bName)} {((AFirst ? aName : bName) == "You" ? "move" : "moves")} first. {CombatFlavor.Init(AFirst, Tied)}";
    }

    /// <summary>Cyberware from the street doc.</summary>
    public sealed class WareItem
    {
        /// <summary>
        /// In the street-doc stock each item sets exactly one of Buff and Skill and leaves the
        /// other empty.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Name { get; set; } = "";
        public int Rank { get; set; }
        public int Cost { get; set; }
        public int Power { get; set; }
        public int MeatCost { get; set; }
        public string Buff { get; set; } = "";
        public string Skill { get; set; } = "";
        public string Summary { get; set; } = "";
    }

    /// <summary>
    /// Catalogs.FillCrew fills Role, Knack, Level and Id when a loaded record leaves them empty or
    /// zero.
    /// </summary>
    public sealed class Crew
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";
        public string Knack { get; set; } = "";
        public int Level { get; set; }
        public int Strength { get; set; }
        public int Combat { get; set; }
        public int Hacking { get; set; }
        public int Streetwise { get; set; }
    }

    /// <summary>
    /// Buff holds a short key such as "atk", "def" or "hack", as the Tricks catalog sets it.
    /// </summary>
    public sealed class StreetTrick
    {
        public string Name { get; set; } = "";
        public string Summary { get; set; } = "";
        public string Buff { get; set; } = "";
        public int Power { get; set; }
    }

    public sealed class InboxNote
    {
        public bool Read { get; set; }
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
    }

    public sealed class NewsItem
    {
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string Text { get; set; } = "";
    }

    public sealed class ChatMsg
    {
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string From { get; set; } = "";
        public string Text { get; set; } = "";
    }

    /// <summary>A fixer job or a matrix run: the stat and skill it rolls, and its story.</summary>
    public sealed class MissionDef
    {
        public string Name { get; set; } = "";
        public string Stat { get; set; } = "";
        public string Skill { get; set; } = "";
        public string Gear { get; set; } = "";
        public string Start { get; set; } = "";
        public string Doing { get; set; } = "";
        public string Win { get; set; } = "";
        public string Lose { get; set; } = "";
    }

    /// <summary>A street event, and an event down in the sewers.</summary>
    public sealed class EventDef
    {
        public string Name { get; set; } = "";
        public string Tone { get; set; } = "";
        public string Flavor { get; set; } = "";
        public string Stat { get; set; } = "";
        public string Skill { get; set; } = "";
        public string Gear { get; set; } = "";
    }

    public sealed class RumorDef
    {
        public string Name { get; set; } = "";
        public string Flavor { get; set; } = "";
        public string Kind { get; set; } = "";
    }

    /// <summary>
    /// Keys are stat and skill names as written in the catalog strings, spaces included, such as
    /// "Melee Combat".
    /// </summary>
    public sealed class ArchetypeDef
    {
        public string Name { get; set; } = "";
        public string Blurb { get; set; } = "";
        public Dictionary<string, int> StatMods { get; set; } = new();
        public Dictionary<string, int> SkillMods { get; set; } = new();
    }

    public static class Dice
    {
        /// <summary>
        /// Returns 1 to sides inclusive, or 0 when sides is below 1, so D(6) gives 1 through 6 and
        /// D(0) gives 0.
        /// </summary>
        public static int D(int sides) => sides < 1 ? 0 : Random.Shared.Next(1, sides + 1);

        /// <summary>lo to hi, both included.</summary>
        public static int Range(int lo, int hi) => hi <= lo ? lo : Random.Shared.Next(lo, hi + 1);

        public static double NextDouble() => Random.Shared.NextDouble();

        /// <summary>
        /// Draws uniformly from the list. On an empty list Random.Next(0) returns 0 and indexing
        /// element 0 then throws.
        /// </summary>
        public static T Pick<T>(IList<T> items) => items[Random.Shared.Next(items.Count)];

        /// <summary>
        /// Sums two d8 rolls for 2 to 16, weighted toward the middle: 9 is the most likely total,
        /// and 2 and 16 are the least likely.
        /// </summary>
        public static int TwoD8() => D(8) + D(8);
    }

    public static class Coin
    {
        /// <summary>
        /// Groups thousands with commas under the invariant culture, whatever the server's locale,
        /// so 12345 becomes "12,345¥" and -500 becomes "-500¥".
        /// </summary>
        public static string Format(int nuyen) => nuyen.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "¥";
    }

    public static class Titles
    {
        public const int MaxLevel = 50;

        /// <summary>
        /// For picks by clamped level / 5, capped at the second-to-last name, and keeps the last
        /// name for level 50 alone. Level 4 gives index 0, "Street Meat"; 12 gives 2, "Runner"; 49
        /// gives min(8, 9) = 8, "Street Legend".
        /// </summary>
        private static readonly string[] Names =
        {
            "Street Meat", "Gutter Punk", "Runner", "Ganger", "Fixer's Pet", "Operator",
            "Shadowrunner", "Professional", "Street Legend", "Edgerunner"
        };

        /// <summary>
        /// Levels below 1 or above 50 are pulled into range before any title or XP lookup.
        /// </summary>
        public static int ClampLevel(int level) => Math.Clamp(level, 1, MaxLevel);

        /// <summary>Level 1 is Street Meat, the top level an Edgerunner.</summary>
        public static string For(int level) =>
            ClampLevel(level) == MaxLevel ? Names[^1] : Names[Math.Min(Names.Length - 2, ClampLevel(level) / 5)];

        /// <summary>
        /// Grows with the square of level: level 3 needs 80 x 3 + 20 x 9 = 420 XP and level 10
        /// needs 2800, while levels past 50 are priced as 50.
        /// </summary>
        public static int XpToNext(int level) => 80 * ClampLevel(level) + 20 * ClampLevel(level) * ClampLevel(level);
    }

    public static class HomeNames
    {
        public static readonly string[] Names =
        {
            "Capsule Stack", "Squat Loft", "Container Flat", "Coffin Suite", "Safehouse",
            "Rooftop Den", "Clinic Backroom", "Arcology Unit", "Penthouse Nest", "Neon Citadel"
        };

        /// <summary>
        /// Level 2 costs 1500 x 4 = 6000, and level 0 costs 0.
        /// </summary>
        public static int Cost(int level) => 1500 * level * level;

        /// <summary>
        /// Level 3 pays 20 x 9 = 180 a day; zero or negative levels pay nothing.
        /// </summary>
        public static int DailyNuyen(int level) => level <= 0 ? 0 : 20 * level * level;
    }

    public static class StatNames
    {
        /// <summary>
        /// This exact spelling, capitalized, is what AssertCoverage requires of catalog rolls and
        /// archetype keys.
        /// </summary>
        public static readonly string[] All = { "Strength", "Endurance", "Reaction", "Awareness", "Intellect", "Luck", "Meat" };
    }

    public static class SkillNames
    {
        /// <summary>Each skill with the two stats it starts from.</summary>
        public static readonly (string Skill, string A, string B)[] Pairs =
        {
            ("Firearms", "Reaction", "Awareness"), ("Melee Combat", "Strength", "Reaction"),
            ("Unarmed Combat", "Strength", "Endurance"), ("Hacking", "Intellect", "Reaction"),
            ("Security", "Intellect", "Awareness"), ("Streetwise", "Awareness", "Luck"),
            ("Cool", "Luck", "Endurance"), ("Biomed", "Intellect", "Endurance"),
            ("Driving", "Reaction", "Awareness"), ("Explosives", "Intellect", "Strength"),
            ("Technical", "Intellect", "Endurance"),
        };

        /// <summary>
        /// Must stay below Pairs because static initializers run in order, and above Pairs it would
        /// read a null array. The list keeps the order of Pairs, with Firearms first.
        /// </summary>
        public static readonly string[] All = Pairs.Select(p => p.Skill).ToArray();
    }
}
