/*
 * Defines the hall's data: each player's Character, the shared GameState that lists every
 * character beside the world's catalogs, and the records a fight, a dungeon room, an initiative
 * roll and a level rise keep. Fight, dungeon, potion and last-rise references on a character have
 * no initializer, so they stay null until something assigns them; the list members start empty
 * instead. The static helpers below supply the numbers these records use: Dice for random rolls,
 * Coin for formatting copper amounts and scaling prices and rewards, StrongholdNames for
 * stronghold costs and daily income, and Titles for the experience curve.
 */
using System;
using System.Collections.Generic;

namespace MedievalQuest;

/// <summary>One player's knight (or thrall) in the hall.</summary>
public sealed class Character
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Gender { get; set; } = "";
    public string Race { get; set; } = "";
    public string ClassName { get; set; } = "";
    /// <summary>The rank a level carries: a Thrall at level 1, a rank every ten levels after.</summary>
    public string Title => Ranks[Math.Clamp((Level - 1) / 10, 0, Ranks.Length - 1)];
    /// <summary>
    /// Title picks from this array by position, so its order is the rank ladder: index (Level - 1)
    /// / 10 clamped to 0..9. Levels 1 to 10 give index 0 (Thrall), 11 gives 1 (Yeoman), 95 gives 9
    /// (Imperator), and anything past 100 stays Imperator. Level 0 gives -1 / 10 = 0 under C#
    /// truncation, so it is a Thrall too.
    /// </summary>
    private static readonly string[] Ranks = { "Thrall", "Yeoman", "Squire", "Man-at-Arms", "Knight", "Banneret", "Baron", "Count", "Duke", "Imperator" };
    public bool Alive { get; set; } = true;
    public int Level { get; set; } = 1;
    public int Xp { get; set; }
    public int Copper { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int Mana { get; set; }
    public int MaxMana { get; set; }
    public int Turns { get; set; }
    public Stats Stats { get; set; } = new();
    public Equipped Gear { get; set; } = new();
    /// <summary>
    /// No initializer, so this is null until a potion is assigned.
    /// </summary>
    public Potion Potion { get; set; }
    public int StrongholdLevel { get; set; }
    public int UnspentAttr { get; set; }
    public int UnspentSkill { get; set; }
    public int TalentPoints { get; set; }
    public List<string> Talents { get; set; } = new();
    public List<string> PendingTalents { get; set; } = new();
    public List<string> Milestones { get; set; } = new();
    public List<string> PendingMilestones { get; set; } = new();
    public List<Spell> Spells { get; set; } = new();
    public List<Spell> PendingSpellChoices { get; set; } = new();
    public int SpellsFound { get; set; }
    public List<Technique> Techniques { get; set; } = new();
    public List<Technique> PendingTechniqueChoices { get; set; } = new();
    public List<Retainer> Retainers { get; set; } = new();
    public List<InboxNote> Inbox { get; set; } = new();
    public List<ArenaNpc> Arena { get; set; } = new();
    public DateTime? ArenaDate { get; set; }
    /// <summary>
    /// Null until a fight is assigned; the FightState then carries both sides' running numbers
    /// between rounds.
    /// </summary>
    public FightState Fight { get; set; }
    /// <summary>
    /// Null until a dungeon is assigned, unlike the list members above, which all start empty.
    /// </summary>
    public List<DungeonRoom> Dungeon { get; set; }
    public int DungeonHere { get; set; }
    public LevelRise LastRise { get; set; }
    public int PveWins { get; set; }
    public int PvpWins { get; set; }
    public int PvpLosses { get; set; }
    public DateTime? PvpShieldUntil { get; set; }
    public DateTime LastResetDate { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime? LastPvpDate { get; set; }
    public DateTime? LastDungeonDate { get; set; }
    public DateTime? LastEncounterDate { get; set; }
    public DateTime? LastDistrictPvpDate { get; set; }
    public DateTime? LastDistrictBenefitDate { get; set; }
}

/// <summary>The whole hall: everyone's characters and the shared world.</summary>
public sealed class GameState
{
    /// <summary>
    /// Defaults to 12; TurnsChosen is a separate flag and starts false.
    /// </summary>
    public int TurnsPerDay { get; set; } = 12;
    public bool TurnsChosen { get; set; }
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Starts at 1, so an id of 0 never comes from this counter.
    /// </summary>
    public int NextCharacterId { get; set; } = 1;
    public List<Character> Characters { get; set; } = new();
    public List<ClassKit> ClassKits { get; set; } = new();
    public List<Spell> Spells { get; set; } = new();
    public List<Technique> Techniques { get; set; } = new();
    public List<MarketItem> Market { get; set; } = new();
    public List<Potion> Potions { get; set; } = new();
    public List<District> Districts { get; set; } = new();
    public List<Hunter> Hunters { get; set; } = new();
    public List<NewsItem> News { get; set; } = new();
    public List<ChatMsg> Chat { get; set; } = new();
    public List<LedgerProof> LedgerProofs { get; set; } = new();
}

/// <summary>
/// The outcome of one player action; Win sets Ok to true, and Fail always uses the title "No" and
/// leaves Flavor null.
/// </summary>
public sealed class ActionResult
{
    public bool Ok { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Flavor { get; set; }

    public static ActionResult Win(string title, string text, string flavor = null) => new() { Ok = true, Title = title, Text = text, Flavor = flavor };
    public static ActionResult Fail(string text) => new() { Ok = false, Title = "No", Text = text };
}

/// <summary>A fight in progress: the foe's sheet and both sides' running state.</summary>
public sealed class FightState
{
    public string Kind { get; set; } = "";
    public int Round { get; set; } = 1;
    public List<string> Log { get; set; } = new();
    /// <summary>
    /// Set to the current UTC time when the FightState is constructed, not when the fight is saved.
    /// </summary>
    public DateTime LastActUtc { get; set; } = DateTime.UtcNow;
    public string FoeName { get; set; } = "";
    public string FoeClass { get; set; } = "";
    public int FoeLevel { get; set; }
    public Stats FoeStats { get; set; } = new();
    public int FoeHp { get; set; }
    public int FoeMaxHp { get; set; }
    public int FoeMana { get; set; }
    public int FoeGear { get; set; }
    public int FoeArmor { get; set; }
    public int FoeMagRes { get; set; }
    public int FoeWeaponDmg { get; set; }
    public int FoeAccMod { get; set; }
    public int FoeEvaPen { get; set; }
    /// <summary>
    /// Starts as "melee" for every new fight unless something overwrites it.
    /// </summary>
    public string FoeWclass { get; set; } = "melee";
    public List<Spell> FoeSpells { get; set; } = new();
    public bool FoeHasPotion { get; set; }
    public string FoePotionKind { get; set; } = "";
    public int FoePotionPower { get; set; }
    public int FoeAtkBuff { get; set; }
    public int FoeDefBuff { get; set; }
    public int FoeHealCount { get; set; }
    public bool FoeUsedHeavy { get; set; }
    public bool FoeUsedDodge { get; set; }
    public bool FoeUsedCharge { get; set; }
    public int AtkBuff { get; set; }
    public int DefBuff { get; set; }
    public int HealCount { get; set; }
    public bool UsedHeavy { get; set; }
    public bool UsedDodge { get; set; }
    public bool UsedCharge { get; set; }
    public int NextYouHitMod { get; set; }
    public int NextFoeHitMod { get; set; }
    public string SummonName { get; set; } = "";
    public int SummonHp { get; set; }
    public int SummonRounds { get; set; }
    public int FoeCharacterId { get; set; }
    public int WhoseId { get; set; }
    public bool LivePvp { get; set; }
    public string ArenaId { get; set; } = "";
    public int DistrictId { get; set; }
    public int RoomIndex { get; set; }
}

/// <summary>One chamber of a character's dungeon.</summary>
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
    public string NpcType { get; set; } = "";
    public int NpcLevel { get; set; }
    public bool NpcDead { get; set; }
}

/// <summary>Who moves first: both rolls, and the line the fight log shows.</summary>
public sealed class InitRoll
{
    /// <summary>
    /// A and B are the two raw rolls; AFirst alone decides the order, and Tied is passed on only to
    /// the flavor line.
    /// </summary>
    public int A { get; set; }
    public int B { get; set; }
    public bool Tied { get; set; }
    public bool AFirst { get; set; }

    /// <summary>
    /// Returns aId when A moves first and bId otherwise, so on a tie the winner is whatever AFirst
    /// was set to.
    /// </summary>
    public int WinnerId(int aId, int bId) => AFirst ? aId : bId;

    /// <summary>
    /// Uses "move" when the first mover's name is exactly "You" and "moves" for any other name. For
    /// round 2, aName "You", bName "Goblin", A 14, B 9 and AFirst true, it gives "Initiative, round
    /// 2: You 14, Goblin 9. You move first." followed by what CombatFlavor.Init returns.
    /// </summary>
    public string Line(int round, string aName, string bName) =>
        $"Initiative, round {round}: {aName} {A}, {bName} {B}. {(AFirst ? aName : bName)} {((AFirst ? aName : bName) == "You" ? "move" : "moves")} first. {CombatFlavor.Init(AFirst, Tied)}";
}

public sealed class EventDef
{
    public string Name { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Stat { get; set; } = "";
}

public sealed class MissionDef
{
    public string Name { get; set; } = "";
    public string StatA { get; set; } = "";
    public string StatB { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Start { get; set; } = "";
    public string Doing { get; set; } = "";
    public string Win { get; set; } = "";
    public string Lose { get; set; } = "";
}

public sealed class RiseLine
{
    public string Name { get; set; } = "";
    public int Before { get; set; }
    public int Gain { get; set; }
    public int After { get; set; }
}

/// <summary>What the last level gained, for the rise dialog.</summary>
public sealed class LevelRise
{
    public int OldLevel { get; set; }
    public int NewLevel { get; set; }
    public string OldTitle { get; set; } = "";
    public string NewTitle { get; set; } = "";
    public int XpSpent { get; set; }
    public int XpLeft { get; set; }
    public int NextXp { get; set; }
    public List<RiseLine> Stats { get; set; } = new();
    public int HpBefore { get; set; }
    public int HpAfter { get; set; }
    public int ManaBefore { get; set; }
    public int ManaAfter { get; set; }
    public int UnspentAttr { get; set; }
    public int UnspentSkill { get; set; }
    public string Gift { get; set; } = "";
}

public static class Dice
{
    /// <summary>
    /// Rolls 1 to sides inclusive, because Random.Next excludes its upper bound; sides below 1
    /// gives 0 rather than throwing. Range below works the same way and returns lo when hi is not
    /// above it.
    /// </summary>
    public static int D(int sides) => sides < 1 ? 0 : Random.Shared.Next(1, sides + 1);

    /// <summary>lo to hi, both included.</summary>
    public static int Range(int lo, int hi) => hi <= lo ? lo : Random.Shared.Next(lo, hi + 1);

    public static double NextDouble() => Random.Shared.NextDouble();

    /// <summary>
    /// Random.Next(0) returns 0, so an empty array reaches items[0] and throws
    /// IndexOutOfRangeException; the List overload throws ArgumentOutOfRangeException the same way.
    /// </summary>
    public static T Pick<T>(params T[] items) => items[Random.Shared.Next(items.Length)];

    public static T Pick<T>(List<T> items) => items[Random.Shared.Next(items.Count)];

    /// <summary>
    /// Raises a value to at least 1 and sets no upper bound.
    /// </summary>
    public static int Clamp1(int v) => Math.Max(1, v);

    /// <summary>
    /// Reorders the array in place and returns nothing.
    /// </summary>
    public static void Shuffle<T>(T[] items) => Random.Shared.Shuffle(items);
}

/// <summary>Money is kept in copper: 100 copper to the silver, 100 silver to the gold.</summary>
public static class Coin
{
    /// <summary>
    /// Splits the absolute amount into gold (10000), silver (100) and copper, drops any zero part,
    /// and puts a minus sign in front for a negative amount. For example 123456 gives "12g 34s
    /// 56c", 10000 gives "1g", -250 gives "-2s 50c", and 0 gives "0c", because the copper part is
    /// always kept when nothing else was added. Math.Abs throws OverflowException for int.MinValue.
    /// </summary>
    public static string Format(int copper)
    {
        var c = Math.Abs(copper);
        var parts = new List<string>();
        if (c >= 10000) parts.Add(c / 10000 + "g");
        if (c % 10000 >= 100) parts.Add(c % 10000 / 100 + "s");
        if (c % 100 > 0 || parts.Count == 0) parts.Add(c % 100 + "c");
        return (copper < 0 ? "-" : "") + string.Join(" ", parts);
    }

    /// <summary>The price of a rank-r item: it doubles every few ranks.</summary>
    public static int FromRank(int rank) => 100 * Math.Max(1, rank) * Math.Max(1, rank);

    /// <summary>A reward scaled by level; roll is how lucky the find was.</summary>
    public static int Reward(int level, int roll) => Math.Max(1, roll) * (20 + Math.Max(1, level) * 10);
}

public static class StrongholdNames
{
    /// <summary>
    /// Ten names in rising order, from "Timber Lean-to" to "Royal Cathedral".
    /// </summary>
    public static readonly string[] Names =
    {
        "Timber Lean-to", "Stone Cottage", "Walled Farmstead", "Watchtower", "Fortified Manor",
        "Motte and Bailey", "Stone Keep", "Curtain Castle", "Great Citadel", "Royal Cathedral"
    };

    /// <summary>The price of the stronghold at level (1 is the lean-to).</summary>
    public static int Cost(int level) => 2000 * level * level;

    /// <summary>
    /// Level 0 or below earns nothing, and income grows with the square of the level: level 2 gives
    /// 600 copper. Cost above follows the same square shape with no guard: level 1 costs 2000,
    /// level 3 costs 18000, and level 0 costs 0.
    /// </summary>
    public static int DailyCopper(int level) => level <= 0 ? 0 : 150 * level * level;
}

/// <summary>
/// XpToNext is 100 × level + 25 × level², with levels below 1 counted as 1. Level 1 needs 125 and
/// level 10 needs 1000 + 2500 = 3500.
/// </summary>
public static class Titles
{
    /// <summary>Experience needed to rise from this level to the next.</summary>
    public static int XpToNext(int level) => 100 * Math.Max(1, level) + 25 * Math.Max(1, level) * Math.Max(1, level);
}
