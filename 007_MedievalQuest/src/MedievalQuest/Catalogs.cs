/*
 * Holds the game's fixed reference data (class rosters, race modifiers, name pools, place, monster
 * and equipment names, per-class ability pools, mission writs, and road and dungeon omens) along
 * with the small rules that read it. Class lookups are exact, case-sensitive string matches.
 * CallingAttrs and CallingSkills fall back to a default for unknown names, while AbilityPool falls
 * back to the Witch pool. Missions, Events and DungeonEvents are built once during static
 * initialization from delimited strings, so a malformed entry surfaces as a type-initialization
 * failure on first use of Catalogs. AssertCoverage checks that every stat in StatNames.All is
 * exercised by each of those three tables. ApplyRace hands parsed modifiers to a Stats object,
 * FillRetainer fills unset fields of a Retainer in place, and CanWear only reads its inputs.
 */
namespace MedievalQuest;

/// <summary>
/// Every member is static, and static field initializers run once per process, in declaration
/// order, when the type first initializes.
/// </summary>
public static class Catalogs
{
    /// <summary>
    /// The eleven playable class names; CasterClasses and MartialClasses split them six and five
    /// with no overlap, so each entry here belongs to exactly one of the two. readonly fixes only
    /// the array reference: any caller can still overwrite elements, and that change is seen by all
    /// later readers.
    /// </summary>
    public static readonly string[] Classes =
    {
        "Warrior","Barbarian","Knight","Rogue","Assassin","Bard",
        "Cleric","Druid","Mage","Warlock","Witch"
    };
    public static readonly string[] CasterClasses = { "Bard","Cleric","Druid","Mage","Warlock","Witch" };
    public static readonly string[] MartialClasses = { "Warrior","Barbarian","Knight","Rogue","Assassin" };

    /// <summary>
    /// Attributes each class leans on. Keys use the dictionary's default ordinal, case-sensitive
    /// comparer, so "warrior" is not found. Only CallingAttrs reads this table.
    /// </summary>
    private static readonly Dictionary<string, string[]> ClassAttrs = new()
    {
        ["Warrior"]   = new[] { "Strength", "Constitution" },
        ["Barbarian"] = new[] { "Strength", "Constitution" },
        ["Knight"]    = new[] { "Strength", "Constitution", "Charm" },
        ["Rogue"]     = new[] { "Agility", "Perception" },
        ["Assassin"]  = new[] { "Agility", "Perception" },
        ["Bard"]      = new[] { "Charm", "Perception" },
        ["Cleric"]    = new[] { "Wisdom", "Constitution" },
        ["Druid"]     = new[] { "Wisdom", "Perception" },
        ["Mage"]      = new[] { "Intellect", "Perception" },
        ["Warlock"]   = new[] { "Charm", "Intellect" },
        ["Witch"]     = new[] { "Wisdom", "Charm" }
    };

    /// <summary>
    /// Skills each class leans on: Rogue and Assassin get two, every other class gets one. Keys are
    /// case-sensitive as in ClassAttrs, and the table is read through CallingSkills.
    /// </summary>
    private static readonly Dictionary<string, string[]> ClassSkills = new()
    {
        ["Warrior"] = new[] { "Combat" },
        ["Barbarian"] = new[] { "Combat" },
        ["Knight"] = new[] { "Combat" },
        ["Rogue"] = new[] { "Stealth", "Combat" },
        ["Assassin"] = new[] { "Stealth", "Combat" },
        ["Bard"] = new[] { "Magick" },
        ["Cleric"] = new[] { "Magick" },
        ["Druid"] = new[] { "Magick" },
        ["Mage"] = new[] { "Magick" },
        ["Warlock"] = new[] { "Magick" },
        ["Witch"] = new[] { "Magick" }
    };

    /// <summary>
    /// Exact, case-sensitive membership test via LINQ Contains. Null, an unknown name or a
    /// differently cased name gives false, and IsMartial below behaves the same way.
    /// </summary>
    public static bool IsCaster(string c) => CasterClasses.Contains(c);
    public static bool IsMartial(string c) => MartialClasses.Contains(c);

    /// <summary>
    /// Returns the stored array itself, not a copy, so a caller that writes into it changes the
    /// result of every later call for that class. Null, empty or unrecognised names, or an empty
    /// entry, yield a fresh {Strength, Constitution}. For example, CallingAttrs("Knight") gives
    /// three attributes, while CallingAttrs("knight") gets the default.
    /// </summary>
    public static string[] CallingAttrs(string className)
    {
        // The IsNullOrEmpty test must come first because Dictionary.TryGetValue throws
        // ArgumentNullException on a null key.
        if (!string.IsNullOrEmpty(className) && ClassAttrs.TryGetValue(className, out var a) && a.Length > 0)
            return a;
        return new[] { "Strength", "Constitution" };
    }

    /// <summary>
    /// Same rules as CallingAttrs: it returns the stored array, and null, unknown or empty entries
    /// fall back. The default here is {Combat}, the same single skill Warrior, Barbarian and Knight
    /// carry.
    /// </summary>
    public static string[] CallingSkills(string className)
    {
        if (!string.IsNullOrEmpty(className) && ClassSkills.TryGetValue(className, out var a) && a.Length > 0)
            return a;
        return new[] { "Combat" };
    }

    /// <summary>
    /// Each modifier is "Name+N" or "Name-N" and ApplyRace parses it, so the name part must not
    /// contain '+' or '-' and N must be a valid integer. Human has an empty array, which RaceBlurb
    /// reports as no bonuses. The dictionary is public and mutable, and entries added at runtime
    /// are picked up by both RaceBlurb and ApplyRace.
    /// </summary>
    public static readonly Dictionary<string, string[]> RaceMods = new()
    {
        ["Human"] = Array.Empty<string>(),
        ["Moon Elf"] = new[] { "Magick+2", "Perception+1", "Intellect+1", "Constitution-1", "Strength-1" },
        ["Dark Elf"] = new[] { "Stealth+2", "Magick+1", "Combat+1", "Charm-1", "Constitution-1" },
        ["Wood Elf"] = new[] { "Archery+2", "Agility+1", "Perception+1", "Strength-1", "Constitution-1" },
        ["Hill Dwarf"] = new[] { "Constitution+2", "Wisdom+1", "Charm+1", "Agility-1", "Magick-1" },
        ["Mountain Dwarf"] = new[] { "Strength+2", "Constitution+1", "Combat+1", "Agility-1", "Magick-1" },
        ["Hobbit"] = new[] { "Stealth+2", "Charm+1", "Agility+1", "Strength-1", "Combat-1" },
        ["Gnome"] = new[] { "Intellect+2", "Magick+1", "Perception+1", "Strength-1", "Combat-1" },
        ["Ork"] = new[] { "Strength+2", "Combat+1", "Constitution+1", "Intellect-1", "Charm-1" },
        ["Minotaur"] = new[] { "Strength+2", "Constitution+2", "Combat+1", "Intellect-2", "Magick-1", "Stealth-1" }
    };

    /// <summary>
    /// FullName draws from this pool and FemaleFirst through Dice.Pick; each pool holds 25 names.
    /// </summary>
    public static readonly string[] MaleFirst =
        { "Aldric", "Bram", "Cedric", "Dunstan", "Edric", "Fendrel", "Gareth", "Hadrian", "Ivor", "Joss",
          "Kael", "Leoric", "Merrick", "Osric", "Perrin", "Roderic", "Soren", "Torin", "Ulric", "Wymund",
          "Alaric", "Bertram", "Corwin", "Godric", "Halvard" };

    public static readonly string[] FemaleFirst =
        { "Aelis", "Brienne", "Catrain", "Damaris", "Elowen", "Fiora", "Gwyneth", "Hester", "Isolde", "Jora",
          "Kestra", "Lirael", "Maerwynn", "Nerys", "Odette", "Rowena", "Sable", "Thora", "Una", "Vespera",
          "Ysolde", "Anwen", "Bridget", "Eira", "Morgause" };

    /// <summary>
    /// Fifty surnames, drawn independently of the first name, so each gender pool yields 25 × 50 =
    /// 1,250 possible full names.
    /// </summary>
    public static readonly string[] LastNames =
        { "Ashford", "Blackwood", "Brightlance", "Copperpot", "Dunharrow", "Elderbrook", "Fairweather", "Grimshaw", "Hawthorne", "Ironfoot", "Kestrel", "Longbarrow", "Marsh", "Northgate", "Oakenshield", "Pryor", "Quill", "Ravenscroft", "Stonebridge", "Thornfield", "Underhill", "Vale", "Whitaker", "Yarrow", "Barleywine", "Crowley", "Dale", "Emberfall", "Frost", "Greenhollow", "Hearth", "Inkwell", "Jacks", "Kettle", "Lark", "Moor", "Nettle", "Oxley", "Pike", "Reed", "Shepherd", "Tallow", "Umber", "Voss", "Wainwright", "Yale", "Bramble", "Cask", "Drover", "Fenwick" };

    public static readonly string[] Districts =
        { "Market Ward", "Temple Square", "The Docks", "Highcastle", "The Midden", "Magequarter",
          "Tannery Row", "River Gate", "King's Road", "The Old Bailey", "Green Commons", "The Undercroft",
          "Barracks Row", "Silk Street", "Catacomb Approach", "Harbor Keep", "Westwall", "The Fairgrounds",
          "Scholar's Close", "Cutpurse Alley" };

    /// <summary>
    /// Display names only; nothing in this class attaches stats or difficulty to them.
    /// </summary>
    public static readonly string[] Monsters =
    {
        "Goblin Skirmisher", "Hobgoblin Sergeant", "Orc Raider", "Ogre Brute", "Troll of the Mere", "Gnoll Pack-hunter",
        "Kobold Trapmaster", "Bugbear Ambusher", "Minotaur Exile", "Harpy Shrieker", "Cockatrice", "Basilisk Broodling",
        "Wyvern Whelp", "Young Drake", "Cave Bear", "Dire Wolf", "Warg Rider", "Giant Spider", "Carrion Crawler", "Gelatinous Cube",
        "Skeleton Legionary", "Zombie Thrall", "Ghoul Lurker", "Wight Captain", "Spectre", "Banshee of the Moor", "Vampire Spawn", "Lich Acolyte",
        "Mummy Guardian", "Shadow Mastiff", "Imp", "Hellhound", "Barbazu", "Cult Fanatic", "Bandit Captain", "Highway Knight", "Corrupt Watchman",
        "Hedge Wizard", "Dark Acolyte", "Necromancer's Apprentice", "Hill Giant Youth", "Ettin", "Cyclops Herdsman", "Gargoyle", "Manticore",
        "Chimera Cub", "Hydra Spawn", "Krakenling", "Sahagin", "Lizardfolk Hunter", "Troglodyte", "Myconid Guard", "Dryad Wrath", "Treant Sapling",
        "Unicorn Fallen", "Pegasus Outcast", "Griffon", "Hippogriff", "Owlbear", "Displacer Beast", "Rust Monster", "Stirge Swarm-lord", "Will-o'-Wisp",
        "Doppelganger", "Rakshasa Cub", "Oni", "Yuan-ti Pureblood", "Naga Hatchling", "Medusa Acolyte", "Beholderkin", "Mind Flayer Thrall",
        "Aboleth Spawn", "Elemental of Earth", "Elemental of Fire", "Elemental of Air", "Elemental of Water", "Golem of Clay", "Golem of Iron",
        "Animated Armor", "Helmed Horror", "Death Knight Squire", "Barrow Wight", "Plague Doctor", "Scarecrow", "Werewolf", "Wereboar", "Weretiger",
        "Jackalwere", "Satyr Reveler", "Centaur Outrider", "Faerie Dragon", "Pixie Trickster", "Redcap", "Boggart", "Kelpie", "Nuckelavee Foal",
        "Giant Eagle", "Roc Chick", "Purple Wormling", "Remorhaz Brood", "Frost Giant Scout", "Fire Giant Smith", "Storm Giant Exile", "Cloud Giant Raider",
        "Dracolich Whelp", "Lich-hound"
    };

    public static readonly string[] Schools =
        { "Abjuration", "Conjuration", "Divination", "Enchantment", "Evocation", "Illusion", "Necromancy", "Transmutation" };

    /// <summary>
    /// These three tables are built in declaration order during type initialization, so they are
    /// complete before any static method such as AssertCoverage can run. BuildEvents and
    /// BuildDungeonEvents read StatNames.All, which initializes that class on first access if
    /// needed.
    /// </summary>
    public static readonly MissionDef[] Missions = BuildMissions();
    public static readonly EventDef[] Events = BuildEvents();
    public static readonly EventDef[] DungeonEvents = BuildDungeonEvents();

    /// <summary>
    /// Twenty-five one-line room descriptions with no further structure or keys.
    /// </summary>
    public static readonly string[] DungeonFlavors =
    {
        "Damp stone, old soot, and a draft that should not exist.",
        "A chapel without saints. The paint has flaked into faces anyway.",
        "Roots have opened the ceiling. Rain finds the floor.",
        "Bones stacked like firewood. Someone was tidy.",
        "A well in the dark. The bucket is still wet.",
        "Mosaic of a hunt. The quarry looks back.",
        "Rusted portcullis, half down. You duck or you bleed.",
        "Library of damp vellum. The words have gone to mush.",
        "A kitchen for giants. The hook is man-height.",
        "Chalk marks on the wall: a count, then a smear.",
        "The air smells of coins and mice.",
        "A throne of stacked shields. Empty.",
        "Fungus lights the corners a sick green.",
        "Water to the shins. Something moves when you stop.",
        "A child's shoe. Then another, farther on.",
        "Arrow loops looking inward. This was a prison.",
        "Graffiti in a tongue you almost know.",
        "A cracked bell on its side. It still wants to ring.",
        "Heat without fire. The stone sweats.",
        "The last room smells of outside. Almost.",
        "A stair that goes both down and sideways.",
        "Chains in the floor. The cuffs are open.",
        "A mural of a feast. The painted cups are dry.",
        "Bat guano and a coin from a dead kingdom.",
        "Your own footprints already here. You have not walked this yet."
    };

    /// <summary>
    /// ArmorNames, WeaponNames and AccessoryNames each hold twenty names.
    /// </summary>
    public static readonly string[] ArmorNames =
    {
        "Padded Jack", "Leather Jerkin", "Hide Hauberk", "Ring Shirt", "Scale Vest", "Iron Byrnie", "Steel Hauberk", "Kettle-and-Coat",
        "Baron's Plate", "Knight's Cuirass", "Tourny Harness", "Siege Plate", "Dragon-scale Coat", "Warded Mail", "Saint's Panoply",
        "Giant-rib Armor", "Moon-tempered Plate", "Oathbound Harness", "King's Mirror Armor", "Immortal Carapace"
    };
    public static readonly string[] WeaponNames =
    {
        "Farm Knife", "Short Spear", "Hand Axe", "Hunting Bow", "Arming Sword", "War Hammer", "Longbow", "Pike",
        "Knightly Lance", "Greatsword", "Recurve", "Flanged Mace", "Runed Blade", "Storm Bow", "Reliquary Mace",
        "Wyrm-tongue Spear", "Oathsword", "Heartseeker", "World-Cutter", "Last Argument"
    };
    public static readonly string[] AccessoryNames =
    {
        "Copper Ring", "Wool Gloves", "Iron Circlet", "Prayer Beads", "Hunter's Bracer", "Silver Band", "Scribe's Gloves",
        "Bronze Coronet", "Saint's Token", "Archer's Ring", "Mage's Focus", "Captain's Gorget", "Duchess' Gloves",
        "Seer's Circlet", "Oath Ring", "Dragon-tooth Charm", "Crown of Oak", "Gloves of the Keep", "Diadem of Wards", "The Binding"
    };

    /// <summary>
    /// Packs a flat argument list into Ability records, six values per ability: name, summary, the
    /// Combat tag, the Quest stat, Power and Mana. Power and Mana are unboxed with an (int) cast,
    /// so a long, byte or double in those slots throws InvalidCastException, as does a non-string
    /// in a text slot.
    /// </summary>
    private static Ability[] A(params object[] x)
    {
        var list = new List<Ability>();
        // The i + 5 < x.Length guard enters the loop only while a full group of six remains. With
        // 50 arguments it reads groups starting at 0 through 42 and ignores the last two values.
        // Every class pool below passes 48, giving eight abilities.
        for (int i = 0; i + 5 < x.Length; i += 6)
            list.Add(new Ability
            {
                Name = (string)x[i],
                Summary = (string)x[i + 1],
                Combat = (string)x[i + 2],
                Quest = (string)x[i + 3],
                Power = (int)x[i + 4],
                Mana = (int)x[i + 5]
            });
        return list.ToArray();
    }

    /// <summary>
    /// Builds a new array on every call, so callers may modify the result freely. Matching is exact
    /// and case-sensitive, and the discard arm catches everything else: null, a misspelt class or a
    /// lower-cased martial name all receive the Witch pool rather than an error. In each group the
    /// third value is atk, def, buff or heal, and the fourth names a stat.
    /// </summary>
    public static Ability[] AbilityPool(string className) =>
        className switch
        {
            "Warrior" => A("Shield Wall", "Raise the rim and hold.", "def", "Constitution", 3, 0,
                "Power Strike", "A two-handed blow.", "atk", "Combat", 4, 0,
                "War Cry", "Allies find their feet.", "buff", "Charm", 2, 0,
                "Cleave", "Through one into the next.", "atk", "Strength", 3, 0,
                "Second Wind", "Breathe, bind, stand.", "heal", "Constitution", 3, 0,
                "Taunt", "Draw the foe's eye.", "buff", "Charm", 2, 0,
                "Formation", "Drill pays in the press.", "def", "Combat", 3, 0,
                "Challenge", "Meet them in the open.", "atk", "Strength", 3, 0),
            "Barbarian" => A("Rage", "Pain becomes fuel.", "atk", "Strength", 5, 0,
                "Reckless Blow", "All in, nothing back.", "atk", "Combat", 5, 0,
                "Thick Hide", "The hide is the armor.", "def", "Constitution", 4, 0,
                "Intimidate", "They step back.", "buff", "Charm", 3, 0,
                "Leap", "Clear the ditch.", "atk", "Agility", 3, 0,
                "Bloodied Roar", "Worse when wounded.", "heal", "Constitution", 3, 0,
                "Smash", "Doors, shields, skulls.", "atk", "Strength", 4, 0,
                "Endure", "Still standing.", "def", "Constitution", 3, 0),
            "Knight" => A("Lance Charge", "First blood from horseback memory.", "atk", "Combat", 4, 0,
                "Oathguard", "The vow is a wall.", "def", "Wisdom", 4, 0,
                "Smite", "Judgement in steel.", "atk", "Strength", 4, 1,
                "Rally Banner", "The line holds.", "buff", "Charm", 3, 0,
                "Parry", "Turn the point.", "def", "Combat", 3, 0,
                "Honor Duel", "One against one.", "atk", "Charm", 3, 0,
                "Stalwart", "Unmoved.", "def", "Constitution", 3, 0,
                "Knight's Grace", "Courtesy is a weapon.", "buff", "Charm", 2, 0),
            "Rogue" => A("Backstab", "Where the plates gap.", "atk", "Stealth", 4, 0,
                "Pick Lock", "Wards yield to wire.", "buff", "Agility", 3, 0,
                "Smoke Step", "Gone in the cough.", "def", "Stealth", 3, 0,
                "Mark Purse", "The coin walks.", "buff", "Perception", 3, 0,
                "Feint", "Eyes follow the wrong hand.", "atk", "Agility", 3, 0,
                "Trap Sense", "Wire and click.", "def", "Perception", 3, 0,
                "Climb", "Walls are roads.", "buff", "Agility", 2, 0,
                "Cheap Shot", "Not pretty. Effective.", "atk", "Combat", 3, 0),
            "Assassin" => A("Kill Stroke", "One cut, if true.", "atk", "Stealth", 5, 0,
                "Poison Blade", "A second death later.", "atk", "Magick", 3, 1,
                "Vanish", "No witness, no crime.", "def", "Stealth", 4, 0,
                "Study Mark", "Habits are openings.", "buff", "Perception", 3, 0,
                "Garrote", "Quiet work.", "atk", "Strength", 4, 0,
                "False Face", "A name that is not yours.", "buff", "Charm", 3, 0,
                "Night Walk", "Roofs and alleys.", "def", "Agility", 3, 0,
                "Death Whisper", "Fear before steel.", "buff", "Charm", 2, 0),
            "Bard" => A("Battle Ballad", "Feet keep time with steel.", "buff", "Charm", 3, 1,
                "Cutting Verse", "Pride bleeds.", "atk", "Charm", 3, 1,
                "Soothing Air", "Pain forgets its name.", "heal", "Wisdom", 3, 2,
                "Riddle Gate", "A lock of words.", "buff", "Intellect", 3, 1,
                "Tavern Ear", "Rumors stick to song.", "buff", "Perception", 3, 0,
                "Dissonance", "Their timing breaks.", "atk", "Magick", 3, 2,
                "Inspire", "Courage on loan.", "buff", "Charm", 3, 1,
                "Mask of Many", "A borrowed face.", "def", "Charm", 2, 1),
            "Cleric" => A("Lay On Hands", "The wound closes.", "heal", "Wisdom", 4, 2,
                "Turn Shade", "The unquiet recoil.", "atk", "Magick", 4, 2,
                "Bless", "The next blow true.", "buff", "Wisdom", 3, 2,
                "Shield of Faith", "A pane of will.", "def", "Wisdom", 3, 2,
                "Rebuke", "The wicked flinch.", "atk", "Charm", 3, 1,
                "Sanctuary", "Not this one.", "def", "Wisdom", 3, 2,
                "Detect Ill", "Lies stain the air.", "buff", "Perception", 3, 1,
                "Mend", "Bone remembers shape.", "heal", "Magick", 3, 2),
            "Druid" => A("Thorn Lash", "The hedge strikes.", "atk", "Magick", 3, 2,
                "Barkskin", "Wood over flesh.", "def", "Constitution", 3, 2,
                "Heal Beast-blood", "Wild vitality.", "heal", "Wisdom", 4, 2,
                "Speak Wood", "The trees remember.", "buff", "Perception", 3, 1,
                "Entangle", "Roots take ankles.", "atk", "Magick", 3, 2,
                "Moon Ward", "Silver against the unclean.", "def", "Wisdom", 3, 2,
                "Call Crow", "Eyes in the canopy.", "buff", "Perception", 2, 1,
                "Storm Finger", "A taste of weather.", "atk", "Magick", 4, 3),
            "Mage" => A("Arcane Bolt", "A needle of force.", "atk", "Magick", 4, 2,
                "Mage Armor", "Unseen plates.", "def", "Intellect", 3, 2,
                "Read Aura", "The weave shows.", "buff", "Perception", 3, 1,
                "Counterspell", "Unmake the word.", "def", "Intellect", 4, 3,
                "Missile Fan", "Three sparks, three hurts.", "atk", "Magick", 4, 3,
                "Levitate", "The floor is optional.", "buff", "Agility", 2, 2,
                "Identify", "The thing names itself.", "buff", "Intellect", 3, 1,
                "Force Ward", "A pane that bites.", "def", "Magick", 3, 2),
            "Warlock" => A("Eldritch Spear", "A gift with teeth.", "atk", "Magick", 5, 2,
                "Pact Hide", "Borrowed skin.", "def", "Constitution", 3, 2,
                "Hex", "Their luck sours.", "atk", "Charm", 3, 2,
                "Whisper Patron", "Advice from below.", "buff", "Wisdom", 3, 1,
                "Drain", "Take what they waste.", "heal", "Magick", 3, 2,
                "Fear Gaze", "The eyes are not yours.", "buff", "Charm", 3, 2,
                "Shadow Step", "Between the lamps.", "def", "Stealth", 3, 2,
                "Curse Bolt", "Named and numbered.", "atk", "Magick", 4, 3),
            _ => /* Witch */ A("Hex Doll", "A pin, a gasp.", "atk", "Magick", 4, 2,
                "Brew", "Steam and consequence.", "heal", "Wisdom", 3, 2,
                "Evil Eye", "They miss their step.", "buff", "Charm", 3, 1,
                "Familiar", "A second set of feet.", "buff", "Perception", 3, 1,
                "Night Ride", "The hedge parts.", "def", "Agility", 3, 2,
                "Bone Charm", "Luck from the dead.", "def", "Magick", 3, 2,
                "Cauldron Spark", "Green fire.", "atk", "Magick", 4, 2,
                "Glamour", "Pretty until it isn't.", "buff", "Charm", 3, 1)
        };

    /// <summary>
    /// Accessories suit everyone. Armor is gated by Slot weight and weapons by Slot kind, and any
    /// slot value not listed is allowed for all classes. Any Category other than "accessory" or
    /// "armor" falls through to the weapon rules. Example: a Mage may wear armor whose slot is
    /// neither heavy nor medium, but fails heavy, medium, ranged and melee. Magic weapons are open
    /// only to the six caster classes, Cleric and Druid among them.
    /// </summary>
    public static bool CanWear(string className, MarketItem it)
    {
        if (it == null) return false;
        if (it.Category == "accessory") return true;
        // A null class becomes "" so the is-patterns below compare against a real string. "" then
        // fails heavy armor and magic weapons but passes medium armor, ranged and melee.
        string c = className ?? "";
        if (it.Category == "armor")
        {
            if (it.Slot == "heavy") return c is "Warrior" or "Knight" or "Barbarian";
            // Medium armor is refused only to Mage, Warlock and Witch, so Bard, Cleric and Druid
            // may wear it.
            if (it.Slot == "medium") return c is not "Mage" and not "Warlock" and not "Witch";
            return true;
        }
        // weapon
        if (it.Slot == "magic") return IsCaster(c) || c is "Cleric" or "Druid";
        // Ranged excludes Mage, Warlock, Witch and Cleric; Bard and Druid keep it.
        if (it.Slot == "ranged") return c is not "Mage" and not "Warlock" and not "Witch" and not "Cleric";
        // Melee is refused to Mage alone; Warlock and Witch may still carry melee weapons.
        if (it.Slot == "melee") return c is not "Mage";
        return true;
    }

    /// <summary>
    /// Fills only fields left unset on a retainer and never overwrites an existing Id, Knack, Role
    /// or positive MaxHp. A second call on the same object therefore changes nothing except the Hp
    /// cap below.
    /// </summary>
    public static void FillRetainer(Retainer r)
    {
        if (r == null) return;
        // Eight lowercase hex characters taken from a new Guid in "N" format, which is 32 digits
        // with no hyphens.
        if (string.IsNullOrEmpty(r.Id)) r.Id = Guid.NewGuid().ToString("N")[..8];
        if (string.IsNullOrEmpty(r.Knack))
        {
            // Ties favour the earlier branch. Perception wins if it at least equals both other
            // stats, while Strength must strictly beat Combat. So Perception 4, Strength 4, Combat
            // 4 gives Perception, and Perception 2, Strength 5, Combat 5 gives Combat.
            if (r.Perception >= r.Combat && r.Perception >= r.Strength) r.Knack = "Perception";
            else if (r.Strength > r.Combat) r.Knack = "Strength";
            else r.Knack = "Combat";
        }
        // Role follows Knack: Perception maps to scout and Strength to shieldbearer. Anything
        // else, including a knack the caller preset to another value, maps to man-at-arms.
        if (string.IsNullOrEmpty(r.Role))
            r.Role = r.Knack == "Perception" ? "scout" : (r.Knack == "Strength" ? "shieldbearer" : "man-at-arms");
        // Combat / 2 is integer division. Strength 3 and Combat 5 give 6 + 3 + 2 = 11. Strength 0
        // and Combat 1 give 6, which is raised to the floor of 8. Hp is reset to full only when
        // MaxHp had to be computed.
        if (r.MaxHp <= 0) { r.MaxHp = Math.Max(8, 6 + r.Strength + r.Combat / 2); r.Hp = r.MaxHp; }
        // Otherwise Hp is only capped at MaxHp; a low or negative Hp is left as it is.
        if (r.Hp > r.MaxHp) r.Hp = r.MaxHp;
    }

    /// <summary>
    /// Human and any unknown race read "No bonuses or penalties.". Otherwise the raw modifier
    /// strings are joined, for example "Strength+2, Combat+1, Constitution+1, Intellect-1, Charm-1"
    /// for Ork.
    /// </summary>
    public static string RaceBlurb(string race)
    {
        // race must not be null: Dictionary.ContainsKey throws ArgumentNullException on a null
        // key, here and in ApplyRace.
        if (!RaceMods.ContainsKey(race) || RaceMods[race].Length == 0) return "No bonuses or penalties.";
        return string.Join(", ", RaceMods[race]);
    }

    public static void ApplyRace(Stats s, string race)
    {
        // Unknown races leave the stats untouched.
        if (!RaceMods.ContainsKey(race)) return;
        foreach (var part in RaceMods[race])
        {
            // The sign decides the split character. "Constitution-1" has no '+', splits on '-'
            // into ["Constitution", "1"] and sends -1. "Magick+2" splits on '+' and sends +2.
            // int.Parse throws FormatException if the amount after the sign is not a valid
            // integer.
            bool plus = part.Contains("+");
            var bits = part.Split(plus ? '+' : '-');
            int v = int.Parse(bits[1]);
            // Each name and signed amount is handed to Stats.Add in list order, one call per
            // modifier.
            s.Add(bits[0], plus ? v : -v);
        }
    }

    /// <summary>
    /// gender is matched ignoring case. Null or any other value chooses the male or female pool by
    /// comparing Dice.NextDouble() with 0.5. The surname is drawn independently, so separate calls
    /// can repeat a full name.
    /// </summary>
    public static string FullName(string gender = null)
    {
        bool male = string.Equals(gender, "Male", StringComparison.OrdinalIgnoreCase);
        bool female = string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase);
        string first = male ? Dice.Pick(MaleFirst)
            : female ? Dice.Pick(FemaleFirst)
            : (Dice.NextDouble() < 0.5 ? Dice.Pick(MaleFirst) : Dice.Pick(FemaleFirst));
        return first + " " + Dice.Pick(LastNames);
    }

    /// <summary>
    /// Self-check that every name in StatNames.All appears at least once as a mission's StatA or
    /// StatB, as a road event's Stat, and as a dungeon event's Stat. The comparison ignores case,
    /// and the first gap found throws InvalidOperationException with a message such as "writs never
    /// uses &lt;stat&gt;".
    /// </summary>
    public static void AssertCoverage()
    {
        // Need re-enumerates have for every required name, so its cost is the table size times the
        // number of stat names.
        void Need(string where, IEnumerable<string> have, string[] all)
        {
            foreach (var n in all)
                if (!have.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(where + " never uses " + n);
        }
        // Mission stats are written by hand in BuildMissions, so a stat dropped from every writ
        // fails this check.
        Need("writs", Missions.SelectMany(m => new[] { m.StatA, m.StatB }), StatNames.All);
        // Event stats are assigned round-robin by index. Road events therefore cover every stat as
        // long as StatNames.All has at most 100 names, and dungeon events as long as it has at
        // most 50.
        Need("road omens", Events.Select(e => e.Stat), StatNames.All);
        Need("dungeon omens", DungeonEvents.Select(e => e.Stat), StatNames.All);
    }

    /// <summary>
    /// Turns each "Name|StatA|StatB|Kind" entry into a MissionDef and attaches narration lines by
    /// cycling four fixed pools. Only the name is trimmed, so spaces around the other fields would
    /// stay in StatA, StatB and Kind. An entry with fewer than three '|' throws
    /// IndexOutOfRangeException during type initialization.
    /// </summary>
    private static MissionDef[] BuildMissions()
    {
        // One hundred entries. Kind is one of combat, investigate, steal, subterfuge, explore,
        // recovery or other, and each StatA and StatB must match a stat name for AssertCoverage,
        // which ignores case.
        var names = new[]
        {
            "Clear the Goblin Warren|Combat|Strength|combat","Guard the Tithe Wagon|Perception|Combat|combat","Duel the Lord's Champion|Combat|Strength|combat",
            "Break the Bandit Camp|Combat|Agility|combat","Hunt the Wolf Pack|Archery|Perception|combat","Slay the Mere Troll|Combat|Constitution|combat",
            "Hold the Bridge|Combat|Constitution|combat","Scatter the Cult Circle|Magick|Wisdom|combat","Put Down the Risen Dead|Combat|Magick|combat",
            "Drive Off the Wyvern|Archery|Agility|combat","Find the Missing Heir|Perception|Charm|investigate","Unmask the Poisoner|Perception|Intellect|investigate",
            "Trace the Stolen Relic|Perception|Stealth|investigate","Question the Silent Monk|Charm|Wisdom|investigate","Map the Smuggler's Route|Perception|Agility|investigate",
            "Read the Burned Ledger|Intellect|Perception|investigate","Follow the Blood Trail|Perception|Stealth|investigate","Name the Night Killer|Perception|Wisdom|investigate",
            "Prove the False Saint|Intellect|Charm|investigate","Find the Lost Patrol|Perception|Constitution|investigate","Steal the Tax Seal|Stealth|Agility|steal",
            "Lift the Merchant's Key|Stealth|Charm|steal","Cut the Purse of the Bailiff|Stealth|Agility|steal","Swap the Treaty Scroll|Stealth|Intellect|steal",
            "Burgle the Alchemist|Stealth|Perception|steal","Take Back the Family Sword|Stealth|Combat|steal","Pinch the Harbor Manifest|Stealth|Agility|steal",
            "Filch the Cult's Token|Stealth|Magick|steal","Rob the Tithe Chest|Stealth|Strength|steal","Liberate the Rival's Banner|Stealth|Charm|steal",
            "Plant a False Order|Charm|Stealth|subterfuge","Sow Discord in the Guild|Charm|Intellect|subterfuge","Impersonate a Courier|Charm|Perception|subterfuge",
            "Bribe the Gate Sergeant|Charm|Intellect|subterfuge","Blackmail a Canon|Charm|Wisdom|subterfuge","Forge a Travel Writ|Intellect|Stealth|subterfuge",
            "Spread a Useful Lie|Charm|Perception|subterfuge","Turn a Spy|Charm|Wisdom|subterfuge","Sabotage the Siege Engine|Stealth|Strength|subterfuge",
            "Poison the Officer's Wine|Stealth|Magick|subterfuge","Chart the Old Forest|Perception|Wisdom|explore","Descend the Barrow|Constitution|Perception|explore",
            "Cross the Witchfen|Constitution|Magick|explore","Climb the Watchpeak|Agility|Constitution|explore","Survey the Ruined Keep|Perception|Intellect|explore",
            "Ford the Blackwater|Strength|Constitution|explore","Walk the Sunken Road|Perception|Stealth|explore","Enter the Dwarven Delve|Constitution|Strength|explore",
            "Find the Hidden Shrine|Perception|Wisdom|explore","Map the Catacombs|Perception|Intellect|explore","Recover the Saint's Finger|Perception|Wisdom|recovery",
            "Retrieve the Duke's Ring|Stealth|Charm|recovery","Fetch the Lost Grimoire|Intellect|Magick|recovery","Return the Child|Charm|Agility|recovery",
            "Salvage the Wreck|Strength|Constitution|recovery","Dig Up the Hidden Cache|Perception|Strength|recovery","Reclaim the Ancestral Axe|Combat|Strength|recovery",
            "Bring Back the Census Rolls|Perception|Intellect|recovery","Rescue the Captive Miller|Combat|Agility|recovery","Find the Heirloom Locket|Perception|Charm|recovery",
            "Escort the Pilgrim|Constitution|Charm|other","Mediate the Feud|Charm|Wisdom|other","Bless the New Well|Wisdom|Magick|other",
            "Train the Levy|Combat|Charm|other","Repair the Palisade|Strength|Intellect|other","Calm the Riot|Charm|Constitution|other",
            "Exorcise the Barn|Magick|Wisdom|other","Judge the Cattle Theft|Wisdom|Intellect|other","Win the Tourney Melee|Combat|Strength|other",
            "Win the Archery Butts|Archery|Perception|other","Silence a Herald|Stealth|Charm|subterfuge","Burn the Pirate Sails|Agility|Strength|combat",
            "Infiltrate the Masque|Charm|Stealth|subterfuge","Track the Stag of Horns|Perception|Archery|explore","Break a Hex|Magick|Wisdom|other",
            "Deliver Sealed Orders|Agility|Constitution|other","Hold a Night Watch|Perception|Constitution|other","Catch a Cutpurse Ring|Stealth|Perception|investigate",
            "End a Bear Problem|Combat|Strength|combat","Light the Beacon|Agility|Constitution|other","Audit the Grain Stores|Intellect|Perception|investigate",
            "Convince the Hedge Witch|Charm|Magick|other","Collapse a Tunnel|Strength|Intellect|subterfuge","Swim the Moat|Constitution|Agility|explore",
            "Pick the Reliquary Lock|Stealth|Agility|steal","Endure the Ordeal|Constitution|Wisdom|other","Outwit a Devil's Bargain|Intellect|Charm|other",
            "Quiet a Howling Spirit|Magick|Charm|combat","Shepherd the Taxman|Combat|Perception|other","Decode a Cipher Mass|Intellect|Wisdom|investigate",
            "Ambush the Tribute|Stealth|Combat|combat","Stand Champion in Court|Combat|Charm|combat","Find Water in the Waste|Perception|Wisdom|explore",
            "Mend a Broken Treaty|Charm|Intellect|other","Steal a Kiss and a Key|Charm|Stealth|steal","Bury the Accursed Blade|Magick|Strength|recovery",
            "Count the Dead Honestly|Intellect|Wisdom|investigate","Ride Through the Storm|Constitution|Agility|explore","Unseat a Corrupt Sheriff|Charm|Combat|subterfuge",
            "Light a Candle in the Deep|Wisdom|Perception|explore"
        };
        // Each narration pool holds four lines. The mission at index i uses line i % 4 of every
        // pool, so index 6 gets the third start, doing, win and lose lines, and the four pools
        // stay in step.
        var start = new[]
        {
            "The Lord's clerk sand-dries a writ and slides it across oak.",
            "A sealed ribbon, a tired sergeant, and your name on the docket.",
            "Rain on the bailey. The steward does not look up. 'You. This.'",
            "The horn in the yard means work. The Lord has already decided whose."
        };
        var doing = new[]
        {
            "Mud, iron, and other people's problems. You go.",
            "The road takes the hours. You take the risk.",
            "You keep the writ dry and your mouth shut.",
            "The work is older than the title on the page."
        };
        var win = new[]
        {
            "Done. The steward counts, nods once, and looks to the next name.",
            "The Lord is pleased in the way lords are: briefly.",
            "You come back with proof. The ribbon is cut.",
            "The realm is slightly less broken. Coin follows."
        };
        var lose = new[]
        {
            "The writ is returned unfulfilled. Someone will remember.",
            "You fail in the mud. The steward makes a mark.",
            "Less coin, more bruises. The Lord has other hands.",
            "The work remains. You do not look as tall as you did at dawn."
        };
        // Sized to the name table, so the output keeps the table's order and indexes.
        var list = new MissionDef[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var b = names[i].Split('|');
            list[i] = new MissionDef
            {
                Name = b[0].Trim(),
                StatA = b[1],
                StatB = b[2],
                Kind = b[3],
                Start = start[i % start.Length],
                Doing = doing[i % doing.Length],
                Win = win[i % win.Length],
                Lose = lose[i % lose.Length]
            };
        }
        return list;
    }

    /// <summary>
    /// Road events: names are split from semicolon-delimited strings, tone is fixed by the list a
    /// name comes from, and stat is assigned by position.
    /// </summary>
    private static EventDef[] BuildEvents()
    {
        var good = "Found Coin;Kind Traveler;Fair Weather;A Warm Hearth;Lucky Bargain;Hidden Cache;Blessing at the Shrine;Extra Ration;Friendly Patrol;Song in the Inn;Old Debt Paid;Good Omen;Spare Horse;Herbalist Gift;Clear Road;Market Surplus;A Lost Ring;Pilgrim's Thanks;Dry Kindling;The Lord's Smile;Sturdy Boots;Quiet Night;Favorable Tide;Honest Scale;A Healed Blister;Tailwind;Fresh Bread;Unlooked Ally;Map Fragment;Temple Alms;Soft Rain;Open Gate;Honest Witness;Found Arrow;Cheap Lodging".Split(';');
        var bad = "Cutpurse;Bad Water;Toll Hike;Thrown Shoe;Sour Deal;Rats in the Pack;Ill Omen;Mudslide;Harsh Words;Lost Key;Leaky Tent;Rotten Meat;Spy's Glance;Broken Strap;Cold Snap;Market Gouging;A Lie Believed;Cough in the Chest;Wrong Turn;Temple Tithe;Thorn in the Boot;Noisy Night;Low Tide;False Weight;Blistered Mile;Headwind;Stale Bread;Fair-weather Friend;Torn Map;Closed Gate;False Witness;Bent Arrow;Dear Lodging;Blackmail Note;Cursed Trinket".Split(';');
        var mixed = "Gift With a Price;Won Then Lost;A Kiss and a Cut;Lucky Then Hunted;Secret That Costs;Shelter That Bites;Coin Tainted;A Rescue, a Witness;Feast Then Fast;Praise and Envy;Map With a Trap;Mercy Then Hunger;Beautiful Lie;Stolen Glory;Mixed Omens;Half a Bargain;Borrowed Time;Gilded Cage;Two-Faced Guide;Blessing of Thorns;The Last Cart;Fog Bank Gift;Lord's Thin Smile;Red Wax, Black Seal;A Dance and Dues;Shortcut Through Graves;The Uninvited Toast;Price of Silence;Lantern in the Alley;Unpaid Favor".Split(';');
        // Good names come first, then bad, then mixed, so tone runs in blocks by index. Any
        // shortfall below 100 is padded with "A Day Like Any Other", whose tone cycles on the
        // current count (count 97 gives 97 % 3 = 1, so bad). Take(100) cuts any excess, so the
        // result always holds exactly 100 events.
        var list = new List<EventDef>();
        foreach (var n in good) list.Add(new EventDef { Name = n.Trim(), Tone = "good" });
        foreach (var n in bad) list.Add(new EventDef { Name = n.Trim(), Tone = "bad" });
        foreach (var n in mixed) list.Add(new EventDef { Name = n.Trim(), Tone = "mixed" });
        while (list.Count < 100) list.Add(new EventDef { Name = "A Day Like Any Other", Tone = list.Count % 3 == 0 ? "good" : list.Count % 3 == 1 ? "bad" : "mixed" });
        // Stat cycles through StatNames.All by index: with n stat names, event i gets name i % n.
        // Reordering or inserting a name above therefore shifts the stat of every event after it.
        // An empty StatNames.All throws DivideByZeroException here.
        for (int i = 0; i < list.Count; i++) list[i].Stat = StatNames.All[i % StatNames.All.Length];
        return list.Take(100).ToArray();
    }

    /// <summary>
    /// Same scheme as BuildEvents but without padding or trimming, so the length is exactly the
    /// number of names listed: 15 good, 15 bad and 20 mixed, 50 in all.
    /// </summary>
    private static EventDef[] BuildDungeonEvents()
    {
        var good = "Hidden Niche of Coin;Healing Spring;Abandoned Cache;Friendly Spirit;Old Map;Blessed Alcove;Spare Torch;Unclaimed Blade;Quiet Rest;Rune of Warding;Mushroom Meal;Dry Powder;Secret Door to Light;Pilgrim's Pack;Lucky Die".Split(';');
        var bad = "Dart Trap;Collapsing Slab;Foul Air;Cursed Idol;Swarm of Rats;Grease Pit;Echoing Alarm;Rotten Plank;Drain of Warmth;False Floor;Spores;Haunting;Sticky Web;Rusted Caltrops;Bad Water".Split(';');
        var mixed = "Riddle Door;Mirror that Takes;Offering Bowl;Sleeping Guard;Half-Looted Chest;Talking Skull;Crossroads Mark;Flickering Ward;Hungry Altar;Time-Slip;Borrowed Strength;The Price of Passage;Two Keys One Lock;Whispered Bargain;Blood and Boon;Last Torch;Echoed Footsteps;Warmth Then Cold;A Hand in the Dark;Coin and Cut".Split(';');
        var list = new List<EventDef>();
        foreach (var n in good) list.Add(new EventDef { Name = n.Trim(), Tone = "good" });
        foreach (var n in bad) list.Add(new EventDef { Name = n.Trim(), Tone = "bad" });
        foreach (var n in mixed) list.Add(new EventDef { Name = n.Trim(), Tone = "mixed" });
        // Same round-robin stat assignment. With 50 events, every stat is covered only while
        // StatNames.All has at most 50 names, which AssertCoverage verifies.
        for (int i = 0; i < list.Count; i++) list[i].Stat = StatNames.All[i % StatNames.All.Length];
        return list.ToArray();
    }
}
