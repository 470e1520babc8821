/*
 * Builds the game's fixed content as static arrays, most of them as cross products of short word
 * lists, so that ten job verbs times ten targets yield a hundred jobs. The market and street-doc
 * stock are instead rebuilt on every call to their generator methods. Small factory helpers at the
 * end fill in each entry's shared story text and derived numbers. FullName and Handle draw random
 * names through Dice, and FillCrew patches crew records that lack some fields. AssertCoverage
 * checks at setup that every roll names a stat and skill the engine knows and that each list
 * reaches its minimum size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberNeonStories;

/// <summary>
/// The street's data: jobs, matrix runs, events, rumors, archetypes, districts, the sewers, the
/// market and the street doc. Large lists are built by combining short ones.
/// </summary>
public static class Catalogs
{
    /// <summary>
    /// Each entry's stat and skill modifiers are written as "Name:value" pairs that Arch parses
    /// into dictionaries; AssertCoverage checks every key against StatNames.All and SkillNames.All,
    /// so a misspelled name stops setup.
    /// </summary>
    public static readonly ArchetypeDef[] Archetypes =
    {
        Arch("Street Samurai", "Chrome reflexes, a blade and a code.", "Strength:2,Reaction:1", "Melee Combat:2,Firearms:1"),
        Arch("Decker", "Jacks into hosts and walks out with paydata.", "Intellect:2,Reaction:1", "Hacking:3,Technical:1"),
        Arch("Joytoy", "Works the floor; hears every secret.", "Luck:2,Awareness:1", "Cool:3,Streetwise:1"),
        Arch("Medic", "Needles, tape and a steady hand.", "Intellect:1,Endurance:2", "Biomed:3,Cool:1"),
        Arch("Ghost", "Nobody sees a ghost twice.", "Reaction:2,Awareness:1", "Security:2,Streetwise:1"),
        Arch("Security Specialist", "Loops cameras and opens doors.", "Intellect:1,Awareness:2", "Security:3,Technical:1"),
        Arch("Wirewitch", "Sparks, charges and brown-outs.", "Intellect:2,Luck:1", "Explosives:3,Hacking:1"),
        Arch("Rigger", "Wheels, drones and the last mile.", "Reaction:2,Endurance:1", "Driving:3,Technical:1"),
    };

    public static readonly string[] Districts =
    {
        "Neon Row", "The Stacks", "Glasswater Docks", "Chrome Market", "Old Kowloon", "Arcology Gate", "The Barrens Edge", "Rainfall Heights"
    };

    /// <summary>
    /// JobVerbs and JobRolls are matched by index, with the verb at position v rolling the entry at
    /// position v of JobRolls, so the two arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] JobVerbs = { "Lift", "Deliver", "Shadow", "Extract", "Torch", "Bribe", "Ambush", "Smuggle", "Tail", "Wipe" };
    private static readonly string[] JobTargets = { "the Arasaka courier", "a black clinic", "the dock manifest", "a corp kid", "the ganger stash", "a Yakuza ledger", "the noodle-bar fence", "a prototype arm", "the mayor's driver", "a data-chip mule" };
    /// <summary>
    /// An empty Gear string means the job asks for no gear; the other values, weapon, armor and
    /// deck, match market category names.
    /// </summary>
    private static readonly (string Stat, string Skill, string Gear)[] JobRolls =
    {
        ("Reaction", "Streetwise", ""), ("Endurance", "Driving", ""), ("Awareness", "Security", "armor"), ("Strength", "Melee Combat", "weapon"),
        ("Intellect", "Explosives", ""), ("Luck", "Cool", ""), ("Reaction", "Firearms", "weapon"), ("Awareness", "Driving", ""),
        ("Awareness", "Streetwise", ""), ("Intellect", "Technical", "deck"),
    };

    private static readonly string[] HostVerbs = { "Crack", "Ghost through", "Spoof", "Drain", "Crash", "Mirror", "Backdoor", "Ransom" };
    private static readonly string[] Hosts = { "the Militech payroll host", "a clinic's patient vault", "the traffic grid", "a bank's ledger spire", "the precinct archive" };

    /// <summary>
    /// Static initializers run in textual order, so these lists must stay below the word lists they
    /// read, or the queries would see null arrays. Every verb pairs with every target for 10 x 10 =
    /// 100 jobs, and each job takes its roll from its verb, so "Torch the ganger stash" rolls
    /// Intellect with Explosives.
    /// </summary>
    public static readonly MissionDef[] Missions =
        (from v in Enumerable.Range(0, JobVerbs.Length)
         from t in JobTargets
         select Job(JobVerbs[v] + " " + t, JobRolls[v])).ToArray();

    /// <summary>
    /// Eight verbs times five hosts give 40 runs; unlike street jobs, all of them roll Intellect
    /// with Hacking, ask for a deck and share one story.
    /// </summary>
    public static readonly MissionDef[] MatrixMissions =
        (from v in HostVerbs from h in Hosts
         select new MissionDef
         {
             Name = v + " " + h, Stat = "Intellect", Skill = "Hacking", Gear = "deck",
             Start = "A fixer's ping: a host, a window, a price.", Doing = "You jack in. Ice hums on the edges of the grid.",
             Win = "Paydata in the buffer. You jack out before the trace closes.", Lose = "Black ice finds your signal and bites down."
         }).ToArray();

    private static readonly string[] EventSubjects = { "A street preacher", "A drone swarm", "A corp patrol", "A vending machine", "A noodle cook", "A wet-eyed kid", "A tour bus", "A chrome dog", "A power cut", "A rain of flyers" };
    private static readonly (string Twist, string Tone)[] EventTwists =
    {
        ("hands you a loose credstick", "good"), ("points you at an open door", "good"), ("owes you a favor", "good"),
        ("marks your face", "bad"), ("blocks the only way out", "bad"), ("calls in your description", "bad"),
        ("splits the block in two", "mixed"), ("starts a fight nobody wins", "mixed"), ("buys you a minute and a bruise", "mixed"),
        ("leaves a rumor in the rain", "mixed"),
    };

    /// <summary>
    /// Ten subjects times ten twists give exactly 100 events, the minimum AssertCoverage demands.
    /// The tone comes from the twist, so each subject gets three good, three bad and four mixed
    /// versions.
    /// </summary>
    public static readonly EventDef[] Events =
        (from s in EventSubjects from t in EventTwists select new EventDef { Name = s + " " + t.Twist, Tone = t.Tone }).ToArray();

    private static readonly string[] RumorSources = { "A bartender", "A taxi AI", "A pit fighter", "A clinic nurse", "A rooftop sniper", "A pawn broker", "A data courier", "A street sweeper" };
    private static readonly (string Kind, string Word)[] RumorKinds =
    {
        ("ease", "knows which guard sleeps on shift"), ("hunt", "saw a bounty drinking in the Barrens"), ("payday", "heard a fixer is paying double"),
        ("ware", "says the doc just got fresh chrome"), ("intel", "sells a map of the sewers"), ("bad", "sold your name to somebody"),
    };

    /// <summary>
    /// Eight sources times six kinds give 48 rumors. Each wording keeps the kind it is paired with,
    /// and every rumor shares one Flavor line.
    /// </summary>
    public static readonly RumorDef[] Rumors =
        (from s in RumorSources from k in RumorKinds
         select new RumorDef { Name = s + " " + k.Word, Kind = k.Kind, Flavor = "Whispers over synth-gin. Some of it is even true." }).ToArray();

    /// <summary>
    /// Five adjectives times five places give exactly 25 flavors, the minimum AssertCoverage
    /// demands, each ending in a full stop, as in "Flooded pump room."
    /// </summary>
    public static readonly string[] DungeonFlavors =
        (from a in new[] { "Dripping", "Humming", "Flooded", "Rat-loud", "Pitch-black" }
         from b in new[] { "maintenance tunnel", "pump room", "cable vault", "storm drain", "junction under a club" }
         select a + " " + b + ".").ToArray();

    /// <summary>
    /// Unlike street events, each sewer event carries its own stat, skill and gear roll.
    /// </summary>
    public static readonly EventDef[] DungeonEvents =
    {
        Sewer("A live cable across the water", "bad", "Reaction", "Technical", ""),
        Sewer("A sealed maintenance locker", "good", "Intellect", "Security", ""),
        Sewer("A scavenger with a grudge", "mixed", "Strength", "Melee Combat", "weapon"),
        Sewer("An old corp terminal, still warm", "good", "Intellect", "Hacking", "deck"),
        Sewer("A gas pocket and a lit match", "bad", "Endurance", "Biomed", ""),
        Sewer("A smuggler's cache", "good", "Awareness", "Streetwise", ""),
        Sewer("A tripwire charge", "bad", "Awareness", "Explosives", ""),
        Sewer("A stranded drone", "mixed", "Intellect", "Technical", ""),
        Sewer("Rats the size of dogs", "bad", "Reaction", "Firearms", "weapon"),
        Sewer("A floating body with a credstick", "mixed", "Luck", "Cool", ""),
    };

    /// <summary>
    /// Each trick names a buff key and a power of 1 or 2; several tricks share a key, such as "atk"
    /// for Quick Draw and Dirty Fighter.
    /// </summary>
    public static readonly StreetTrick[] Tricks =
    {
        Trick("Quick Draw", "atk", 2, "You shoot before the thought."), Trick("Iron Skin", "def", 2, "Hits land softer."),
        Trick("Ghost Protocol", "hack", 2, "Ice forgets you."), Trick("Cold Smile", "cool", 2, "Nobody reads your face."),
        Trick("Meat Discipline", "meat", 2, "The flesh keeps up with the chrome."), Trick("Fixer's Friend", "mission", 2, "Jobs come easier."),
        Trick("Lockpicker", "security", 2, "Doors open for you."), Trick("Bounty Nose", "hunt", 2, "You smell a bounty."),
        Trick("Crew Chief", "crew", 2, "Your crew hits harder."), Trick("Street Lawyer", "cool", 1, "You talk your way out."),
        Trick("Dirty Fighter", "atk", 1, "Knees, elbows, sand."), Trick("Tunnel Rat", "def", 1, "You know where to duck."),
    };

    private static readonly string[] FirstM = { "Jax", "Rico", "Tomo", "Dmitri", "Kofi", "Mateo", "Arjun", "Lars", "Zeke", "Hiro" };
    private static readonly string[] FirstF = { "Mira", "Yuki", "Ines", "Nadia", "Lena", "Ayo", "Priya", "Sasha", "Keiko", "Rosa" };
    private static readonly string[] Last = { "Vance", "Okafor", "Tanaka", "Reyes", "Kowalski", "Sato", "Mbeki", "Novak", "Ortega", "Chen", "Haas", "Ibarra" };
    private static readonly string[] Handles = { "Razor", "Static", "Ghostline", "Vex", "Neon", "Crash", "Lucky", "Wire", "Moth", "Tank", "Sable", "Echo" };

    /// <summary>
    /// The gender must be exactly "Female" or "Male", case included; null, empty or any other value
    /// picks either list with even odds. The result is always a first and last name joined by one
    /// space.
    /// </summary>
    public static string FullName(string gender = null)
    {
        var first = gender == "Female" ? FirstF : gender == "Male" ? FirstM : Dice.NextDouble() < 0.5 ? FirstM : FirstF;
        return Dice.Pick(first) + " " + Dice.Pick(Last);
    }

    public static string Handle() => Dice.Pick(Handles);

    /// <summary>
    /// A new instance is made on each call, so changing one copy never affects another; rank 0
    /// keeps it below every market item, which all start at rank 1.
    /// </summary>
    public static MarketItem BrassKnuckles() =>
        new() { Category = "weapon", Rank = 0, Name = "Brass Knuckles", Power = 4, Skill = "Melee Combat", Summary = "Everybody starts somewhere." };

    /// <summary>
    /// Matches by name only, so any item named Brass Knuckles counts, whatever its other fields;
    /// null gives false.
    /// </summary>
    public static bool IsBrassKnuckles(MarketItem item) => item != null && item.Name == "Brass Knuckles";

    /// <summary>Fills what an older save left empty: role, knack, level and id.</summary>
    public static void FillCrew(Crew cr)
    {
        // Null input returns without doing anything rather than throwing.
        if (cr == null) return;
        if (string.IsNullOrEmpty(cr.Role)) cr.Role = "fixer";
        // The knack depends on the role, so it is filled only after the role default. A member
        // with neither becomes a fixer with Streetwise, while a decker missing only the knack gets
        // Hacking.
        if (string.IsNullOrEmpty(cr.Knack)) cr.Knack = cr.Role switch { "decker" => "Hacking", "samurai" => "Firearms", _ => "Streetwise" };
        // Levels of zero or below become 1; higher levels are kept.
        if (cr.Level < 1) cr.Level = 1;
        // The "N" format gives 32 hex digits without dashes and the first 8 are kept, the same id
        // shape the data classes give new records.
        if (string.IsNullOrEmpty(cr.Id)) cr.Id = Guid.NewGuid().ToString("N")[..8];
    }

    /// <summary>
    /// AssertCoverage checks the market against this list and Ranks, so a category added here also
    /// needs its own case in GenerateMarket, or it falls through to the medical branch.
    /// </summary>
    private static readonly string[] Categories = { "armor", "weapon", "deck", "grenade", "medical" };
    private const int Ranks = 16;

    /// <summary>One item for every category and rank; weapons alternate guns (odd ranks) and blades.</summary>
    public static IEnumerable<MarketItem> GenerateMarket()
    {
        string[] armor = { "Padded Jacket", "Kevlar Vest", "Ballistic Coat", "Armorjack", "Metalgear" };
        string[] guns = { "Holdout Pistol", "Heavy Pistol", "SMG", "Assault Rifle", "Smart Rifle" };
        string[] blades = { "Machete", "Katana", "Mono-knife", "Thermal Blade", "Mantis Edge" };
        string[] decks = { "Junk Deck", "Street Deck", "Pro Deck", "Military Deck", "Black Deck" };
        string[] nades = { "Flashbang", "Frag", "EMP Charge", "Incendiary", "Plasma Charge" };
        string[] meds = { "Stim Patch", "Trauma Kit", "Nano-gel", "Blood Pack", "Regen Shot" };
        foreach (var cat in Categories)
            for (var r = 1; r <= Ranks; r++)
            {
                // Four ranks share a name tier, and the mark counts 1 to 4 within it. Rank 6 gives
                // tier (6-1)/4 = 1 and mark (5 % 4) + 1 = 2, so a rank-6 deck is "Street Deck
                // Mk2".
                var tier = Math.Min(4, (r - 1) / 4);
                var mark = " Mk" + ((r - 1) % 4 + 1);
                // Odd ranks are guns and even ranks blades, so the rank-6 weapon is "Katana Mk2",
                // uses Melee Combat and costs 120 x 6 x 6 = 4320 through Item.
                var gun = r % 2 == 1;
                // Armor and weapon power come from WorldGen; the other categories grow linearly
                // with rank, so a rank-6 grenade has 8 + 18 = 26 power. A category without its own
                // case falls to the medical branch.
                yield return cat switch
                {
                    "armor" => Item(cat, r, armor[tier] + mark, WorldGen.MarketArmor(r), "", 100),
                    "weapon" => Item(cat, r, (gun ? guns : blades)[tier] + mark, WorldGen.MarketWeapon(r), gun ? "Firearms" : "Melee Combat", 120),
                    "deck" => Item(cat, r, decks[tier] + mark, 3 + r * 2, "Hacking", 150),
                    "grenade" => Item(cat, r, nades[tier] + mark, 8 + r * 3, "Explosives", 50),
                    _ => Item(cat, r, meds[tier] + mark, 6 + r * 2, "Biomed", 40),
                };
            }
    }

    /// <summary>The street doc's stock: each implant at two ranks.</summary>
    public static List<WareItem> GenerateStreetDoc()
    {
        (string Name, string Buff, string Skill, int Meat)[] ware =
        {
            ("Reflex Booster", "atk", "", 3), ("Subdermal Plating", "def", "", 3), ("Bone Lacing", "hp", "", 2),
            ("Neural Jack", "hack", "", 2), ("Voice Modulator", "cool", "", 1), ("Luck Chip", "luck", "", 1),
            ("Wired Nerves", "reaction", "", 3), ("Cyber Eyes", "Awareness", "", 2), ("Lockpick Fingers", "", "Security", 1),
            ("Street Sense Chip", "", "Streetwise", 1), ("Tool Hand", "", "Technical", 2), ("Smartlink", "", "Firearms", 2),
        };
        var list = new List<WareItem>();
        // Each implant appears at ranks 1 and 3 only, giving 24 items, and rank 3 adds " II" to
        // the name. Reflex Booster at rank 3 has power 4, meat cost 3 + 3/2 = 4 by integer
        // division and a cost of 250 x 3 x 3 = 2250; at rank 1 it keeps meat cost 3 and costs 250.
        foreach (var w in ware)
            foreach (var r in new[] { 1, 3 })
                list.Add(new WareItem
                {
                    Name = w.Name + (r > 1 ? " II" : ""), Rank = r, Buff = w.Buff, Skill = w.Skill, Power = 1 + r,
                    MeatCost = w.Meat + r / 2, Cost = 250 * r * r, Summary = "Fresh from a black clinic."
                });
        return list;
    }

    /// <summary>Setup stops if the data cannot serve the engine: every roll names a real stat and skill, the market has every category and rank.</summary>
    public static void AssertCoverage()
    {
        // Covers every street job and matrix run. Names must match StatNames.All and
        // SkillNames.All exactly, spaces and case included, even though Stats.Get and Skills.Get
        // ignore both.
        foreach (var m in Missions.Concat(MatrixMissions))
            if (!StatNames.All.Contains(m.Stat) || !SkillNames.All.Contains(m.Skill))
                throw new InvalidOperationException("Job " + m.Name + " rolls an unknown stat or skill.");
        foreach (var a in Archetypes)
            if (a.StatMods.Keys.Any(k => !StatNames.All.Contains(k)) || a.SkillMods.Keys.Any(k => !SkillNames.All.Contains(k)))
                throw new InvalidOperationException("Archetype " + a.Name + " names an unknown stat or skill.");
        // The generator yields 5 categories x 16 ranks = 80 items. The test also requires every
        // category and rank pair to be present, so a market with a gap fails even at full size.
        var market = GenerateMarket().ToList();
        if (market.Count < 76 || Categories.Any(cat => Enumerable.Range(1, Ranks).Any(r => !market.Any(i => i.Category == cat && i.Rank == r))))
            throw new InvalidOperationException("The market lacks a category or rank.");
        // The street doc yields 24 items and the event, rumor and flavor lists 100, 48 and 25. The
        // street doc and rumors therefore have slack, while events and flavors sit exactly at
        // their minimums.
        if (GenerateStreetDoc().Count < 20) throw new InvalidOperationException("The street doc needs 20 pieces.");
        if (Events.Length < 100 || Rumors.Length < 40 || DungeonFlavors.Length < 25) throw new InvalidOperationException("Thin content.");
    }

    /// <summary>
    /// Parses "Strength:2,Reaction:1" into {Strength: 2, Reaction: 1}. A malformed number throws
    /// FormatException and a repeated name throws from ToDictionary, both while the static array is
    /// being built.
    /// </summary>
    private static ArchetypeDef Arch(string name, string blurb, string stats, string skills) => new()
    {
        Name = name, Blurb = blurb,
        StatMods = stats.Split(',').Select(p => p.Split(':')).ToDictionary(p => p[0], p => int.Parse(p[1])),
        SkillMods = skills.Split(',').Select(p => p.Split(':')).ToDictionary(p => p[0], p => int.Parse(p[1])),
    };

    /// <summary>
    /// Every street job shares the same four story lines; only the name and the roll differ.
    /// </summary>
    private static MissionDef Job(string name, (string Stat, string Skill, string Gear) roll) => new()
    {
        Name = name, Stat = roll.Stat, Skill = roll.Skill, Gear = roll.Gear,
        Start = "A fixer slides a chip across the bar. 'Quiet. Quick. Paid.'",
        Doing = "Rain, neon and a plan that lasts until the first corner.",
        Win = "It goes down clean. The fixer pays without counting.",
        Lose = "It goes sideways. You run, and the rain runs with you."
    };

    private static EventDef Sewer(string name, string tone, string stat, string skill, string gear) =>
        new() { Name = name, Tone = tone, Stat = stat, Skill = skill, Gear = gear, Flavor = "Water moves in the dark. So does something else." };

    private static StreetTrick Trick(string name, string buff, int power, string summary) =>
        new() { Name = name, Buff = buff, Power = power, Summary = summary };

    /// <summary>
    /// Cost grows with the square of rank, so a rank-4 armor costs 100 x 4 x 4 = 1600 and its
    /// summary reads "Rank 4 armor."
    /// </summary>
    private static MarketItem Item(string cat, int rank, string name, int power, string skill, int price) =>
        new() { Category = cat, Rank = rank, Name = name, Power = power, Skill = skill, Cost = price * rank * rank, Summary = "Rank " + rank + " " + cat + "." };
}
