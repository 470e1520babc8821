/*
 * Generates the game's world content and new characters from catalogue data and dice rolls.
 * NewGame builds a fresh GameState with class kits, spells, techniques, market gear, potions,
 * district bosses and hunters. MakeFoe underlies both district bosses and arena foes, and draws on
 * ScaledStats, HpOf, ManaOf and GearRank for its numbers. NewCharacter adds a player to an
 * existing state, and GrantLevel raises that character's stats one level at a time. NewDungeon
 * lays out a grid maze of linked rooms. EnsureCatalog repairs a loaded state by migrating the turn
 * default and rebuilding a short technique list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MedievalQuest;

public static class WorldGen
{
    // Technique composition — (head × tail) rank ladder per class × kind
    private static readonly string[] TechHead = new[] { "Lesser","Minor","Common","Proven","Adept",
        "Hardened","Bright","High","Elder","Sovereign" };
    /// <summary>
    /// Kind per technique slot 0..7: slots 0, 2 and 5 attack, 1 and 6 defend, 3 and 7 buff, 4
    /// heals.
    /// </summary>
    private static readonly string[] TechKinds = { "atk","def","atk","buff","heal","atk","def","buff" };
    /// <summary>
    /// Eight names per class, indexed by the same slot as TechKinds; MakeTechnique indexes this by
    /// class, so any class it is given needs an entry here or the lookup throws.
    /// </summary>
    private static readonly Dictionary<string,string[]> TechTails = new()
    {
        ["Warrior"] = new[] { "Cleave","Shield Rim","War Cry","Guard Break","Second Wind","Line Hold","Pommel","Challenge" },
        ["Barbarian"] = new[] { "Rage Blow","Reckless Cut","Thick Hide","Wild Leap","Smash","Bloodied Roar","Endure","Intimidate" },
        ["Knight"] = new[] { "Lance Memory","Oathguard","Smite","Rally","Parry","Honor Duel","Stalwart","Grace" },
        ["Rogue"] = new[] { "Backstab","Smoke Step","Feint","Cheap Shot","Trap Sense","Climb","Mark Purse","Pick" },
        ["Assassin"] = new[] { "Kill Stroke","Poison Edge","Vanish","Study Mark","Garrote","False Face","Night Walk","Death Whisper" },
    };
    /// <summary>
    /// Parallel to TechTails: the stat at a slot is the quest attribute of the technique in that
    /// slot.
    /// </summary>
    private static readonly Dictionary<string,string[]> TechQuest = new()
    {
        ["Warrior"] = new[] { "Combat","Constitution","Charm","Strength","Constitution","Combat","Combat","Charm" },
        ["Barbarian"] = new[] { "Strength","Combat","Constitution","Agility","Strength","Constitution","Constitution","Charm" },
        ["Knight"] = new[] { "Combat","Wisdom","Strength","Charm","Combat","Charm","Constitution","Charm" },
        ["Rogue"] = new[] { "Stealth","Stealth","Agility","Combat","Perception","Agility","Perception","Agility" },
        ["Assassin"] = new[] { "Stealth","Magick","Stealth","Perception","Strength","Charm","Agility","Charm" },
    };

    public static GameState NewGame(int turnsPerDay = 12)
    {
        // A non-positive turns-per-day falls back to 12, so NewGame(0) gives 12 turns.
        var g = new GameState
        {
            TurnsPerDay = turnsPerDay > 0 ? turnsPerDay : 12,
            StartedUtc = DateTime.UtcNow
        };
        Catalogs.AssertCoverage();

        // class kits (3 random abilities per class)
        foreach (var cls in Catalogs.Classes)
        {
            // ToArray gives a fresh array to shuffle; taking the first three then yields up to
            // three distinct entries of the pool, or fewer if the pool is smaller.
            var pool = Catalogs.AbilityPool(cls).ToArray();
            Dice.Shuffle(pool);
            g.ClassKits.Add(new ClassKit { ClassName = cls, Abilities = pool.Take(3).ToList() });
        }

        // spells: 8 schools × 20 ranks
        foreach (var school in Catalogs.Schools)
            for (int rank = 1; rank <= 20; rank++)
                g.Spells.Add(MakeSpell(school, rank));

        // techniques, then 20 weapons × 20 armors × 20 accessories (ranks 1..20)
        FillTechniques(g);
        // MakeMarket returns 60 items: one armor, one weapon and one accessory for each rank
        // 1..20.
        g.Market.AddRange(MakeMarket());

        // 10 potions tiered
        g.Potions.AddRange(MakePotions());

        // districts each with a boss
        for (int d = 0; d < 20; d++)
        {
            // Bosses are built as non-beasts so they get a person's name and race modifiers; the
            // district keeps only the copied name, stats, level and max HP. Catalogs.Districts
            // must hold at least 20 names for this loop.
            int bossLvl = Dice.Range(40, 95);   // districts are high level
            var boss = MakeFoe(bossLvl, Dice.Pick(Catalogs.Classes),
                               Catalogs.FullName(null), beast: false);
            g.Districts.Add(new District
            {
                Id = d + 1, Name = Catalogs.Districts[d],
                BossName = boss.Name + " the " + Dice.Pick(Catalogs.Monsters),
                BossClass = boss.ClassName, BossLevel = bossLvl,
                BossStats = boss.Stats, BossHp = boss.MaxHp
            });
        }

        // hunters
        for (int h = 0; h < 12; h++)
            g.Hunters.Add(new Hunter
            {
                Name = Catalogs.FullName(null) + ", " + Dice.Pick("Bounty Knight","Witchfinder","Reeve","Oathbreaker","Black Rider"),
                Power = Dice.Range(8, 40)
            });

        return g;
    }

    /// <summary>
    /// Kind comes from the school's list, mana and base power from Rules by rank, plus a D(3) roll
    /// on power; the name theme is random, so two spells of the same school and rank can differ.
    /// </summary>
    public static Spell MakeSpell(string school, int rank)
    {
        var kind = Dice.Pick(KindsFor(school));
        int mana = Rules.SpellMana(rank);
        int power = Rules.SpellPower(rank) + Dice.D(3);
        return new Spell
        {
            School = school, Rank = rank, Kind = kind, Mana = mana, Power = power,
            Name = SpellName(school, rank, kind),
            Summary = kind + " · " + school + " " + rank
        };
    }

    /// <summary>
    /// Any school not listed, such as Transmutation, takes the default kinds; Evocation lists
    /// offense twice.
    /// </summary>
    private static string[] KindsFor(string school) => school switch
    {
        "Abjuration" => new[] { "defense", "buff", "info" },
        "Conjuration" => new[] { "summon", "offense", "heal" },
        "Divination" => new[] { "info", "buff", "defense" },
        "Enchantment" => new[] { "buff", "info", "offense" },
        "Evocation" => new[] { "offense", "offense", "defense" },
        "Illusion" => new[] { "info", "defense", "buff" },
        "Necromancy" => new[] { "offense", "heal", "summon" },
        _ => new[] { "buff", "heal", "offense" },
    };

    private static string SpellName(string school, int rank, string kind)
    {
        string[] degree = { "Lesser", "Minor", "Common", "Proven", "Adept", "Warding", "Bright", "High", "Elder", "Sovereign" };
        // spell themes per school
        var themes = new Dictionary<string, string[]>
        {
            ["Abjuration"] = new[] { "Ward","Shield","Aegis","Bastion","Seal" },
            ["Conjuration"] = new[] { "Calling","Fetch","Host","Gate","Pact" },
            ["Divination"] = new[] { "Eye","Omen","True-Name","Augury","Sight" },
            ["Enchantment"] = new[] { "Charm","Geas","Glamour","Bind","Crown" },
            ["Evocation"] = new[] { "Bolt","Fan","Storm","Lance","Judgement" },
            ["Illusion"] = new[] { "Veil","Mirror","Seeming","Phantom","Masque" },
            ["Necromancy"] = new[] { "Drain","Shroud","Thrall","Blight","Requiem" },
            ["Transmutation"] = new[] { "Shift","Temper","Bloom","Ironflesh","Worldshape" },
        };
        // Degree steps every two ranks: ranks 1–2 give Lesser, rank 7 gives (7-1)/2 = 3, Proven,
        // rank 20 gives 9, Sovereign; the cap only matters past rank 20.
        string d = degree[Math.Min(degree.Length - 1, (rank - 1) / 2)];
        // Unlike KindsFor, this lookup has no fallback and throws for a school missing from
        // themes.
        string t = Dice.Pick(themes[school]);
        return d + " " + t + " (" + kind + ")";
    }

    public static List<MarketItem> MakeMarket()
    {
        var list = new List<MarketItem>();
        // per rank 1..20: one armor, one weapon, one accessory, rank_n = n.
        string[] armorSlot = { "cloth", "light", "light", "medium", "medium", "medium", "heavy", "heavy", "heavy", "heavy" };
        string[] weaponSlot = { "melee", "melee", "melee", "melee", "ranged", "ranged", "magic", "melee", "ranged", "magic" };
        string[] accSlot = { "ring", "gloves", "circlet", "ring", "gloves", "circlet", "bracer", "amulet", "ring", "circlet" };

        for (int i = 0; i < 20; i++)
        {
            int rank = i + 1;
            list.Add(Item("armor", Catalogs.ArmorNames[i], armorSlot[i % armorSlot.Length], "def", rank));
            // Magic weapons buff magick; melee and ranged weapons buff atk.
            list.Add(Item("weapon", Catalogs.WeaponNames[i], weaponSlot[i % weaponSlot.Length], weaponSlot[i % weaponSlot.Length] == "magic" ? "magick" : "atk", rank));
            // Accessory buff follows rank mod 3: rank 1 stealth, rank 2 buff, rank 3 quest, then
            // repeating.
            list.Add(Item("accessory", Catalogs.AccessoryNames[i], accSlot[i % accSlot.Length],
                       rank % 3 == 0 ? "quest" : rank % 3 == 1 ? "stealth" : "buff", rank));
        }
        return list;
    }

    /// <summary>
    /// Power equals rank for every category; cost comes from Coin.FromRank, so the same rank costs
    /// the same across categories.
    /// </summary>
    private static MarketItem Item(string cat, string name, string slot, string buff, int rank)
    {
        var m = new MarketItem
        {
            Rank = rank, Category = cat, Name = name, Slot = slot, Buff = buff, Power = rank,
            Cost = Coin.FromRank(rank)
        };
        if (cat == "weapon")
        {
            // Weapon class mirrors the slot, with any slot other than ranged or magic treated as
            // melee.
            m.WeaponClass = slot == "ranged" ? "ranged" : slot == "magic" ? "magic" : "melee";
            m.Summary = m.WeaponClass + " · power " + m.Power;
        }
        else if (cat == "armor")
        {
            m.ArmorValue = rank * 3;
            // Armor is 3 per rank; cloth gets equal magic resistance, other slots two-thirds: rank
            // 1 cloth gives armor 3, mres 3, and rank 5 medium gives armor 15, mres 10.
            m.MagRes = slot == "cloth" ? rank * 3 : rank * 2;
            m.Summary = slot + " · armor " + m.ArmorValue + " (DR) · mres " + m.MagRes;
        }
        else
        {
            m.Summary = cat + " " + slot + " · " + buff + " " + rank;
        }
        return m;
    }

    public static List<Potion> MakePotions()
    {
        string[] names = {
            "Watered Tonic","Field Salve","Sergeant's Draught","Watchman's Cordial","Knight's Flask",
            "Abbot's Mercy","War-Priest's Blood","Dragonbitters","Saint's Tear","Nyrdriyth's Grace"
        };
        // Kinds cycle heal, atk, def by position and line up with names by index.
        string[] kinds = { "heal","atk","def","heal","atk","def","heal","atk","def","heal" };
        var list = new List<Potion>();
        // Power is 4 + 3 × rank, so rank 1 gives 7 and rank 10 gives 34; cost is half the rank's
        // market price.
        for (int i = 0; i < 10; i++)
            list.Add(new Potion
            {
                Rank = i + 1, Name = names[i], Kind = kinds[i],
                Power = 4 + (i + 1) * 3, Cost = Coin.FromRank(i + 1) / 2
            });
        return list;
    }

    /// <summary>Random arena/bounty foe within level band of the player.</summary>
    public static ArenaNpc MakeArenaNpc(int playerLevel, bool preferWeak = false)
    {
        int lo, hi;
        // Low levels use a narrow band: level 3 draws 2..5, while level 30 draws 25..35, capped at
        // 100.
        if (playerLevel <= 4)
        {
            lo = Math.Max(1, playerLevel - 1);
            hi = playerLevel + 2;
        }
        else
        {
            lo = Math.Max(1, playerLevel - 5);
            hi = Math.Min(100, playerLevel + 5);
        }
        // preferWeak limits the top to the player's own level; the Math.Max keeps the range valid
        // when the level is below lo, so level 0 yields level 1.
        int lvl = preferWeak ? Dice.Range(lo, Math.Max(lo, playerLevel)) : Dice.Range(lo, hi);
        // A beast is named from the monster list instead of getting a full person name.
        bool beast = Dice.D(2) == 1;
        return MakeFoe(lvl, Dice.Pick(Catalogs.Classes),
                       beast ? Dice.Pick(Catalogs.Monsters) : Catalogs.FullName(null), beast);
    }

    /// <summary>Build a full NPC, level 1..100.</summary>
    public static ArenaNpc MakeFoe(int level, string className, string name, bool beast)
    {
        // Level is clamped to 1..100 before it drives stats, HP and gear.
        int lvl = Math.Max(1, Math.Min(100, level));
        string cls = string.IsNullOrEmpty(className) ? Dice.Pick(Catalogs.Classes) : className;
        var stats = ScaledStats(lvl);
        // Only non-beasts receive a random race's modifiers.
        if (!beast) Catalogs.ApplyRace(stats, Dice.Pick(Catalogs.RaceMods.Keys.ToArray()));
        int hp = HpOf(stats, lvl);
        int mana = ManaOf(stats);
        int gear = GearRank(lvl);
        // Casters fight with magic; others go ranged only when Archery is strictly above Combat,
        // so ties stay melee.
        string wclass = Catalogs.IsCaster(cls) ? "magic" : stats.Archery > stats.Combat ? "ranged" : "melee";
        // Dummy armor items test wear rights from heaviest down, and the first one worn sets the
        // evasion penalty and magic resistance.
        string armSlot = Catalogs.CanWear(cls, new MarketItem { Category = "armor", Slot = "heavy" }) ? "heavy"
                       : Catalogs.CanWear(cls, new MarketItem { Category = "armor", Slot = "medium" }) ? "medium" : "cloth";
        // Name is blank for beasts and Monster blank for people; a null name falls back to a
        // generated one. Armor follows the market rule for the gear rank. PotionPower is 6 + 3 ×
        // min(10, level/10), so level 45 gives 18 and level 100 gives 36.
        var npc = new ArenaNpc
        {
            Name = beast ? "" : (name ?? Catalogs.FullName(null)),
            Monster = beast ? (name ?? Dice.Pick(Catalogs.Monsters)) : "",
            ClassName = cls, Beast = beast, Level = lvl, Stats = stats,
            Hp = hp, MaxHp = hp, Mana = mana, MaxMana = mana,
            GearPower = gear, WeaponClass = wclass,
            ArmorValue = gear * 3, MagRes = armSlot == "cloth" ? gear * 3 : gear * 2,
            EvaPen = Rules.EvasionPenalty(new MarketItem { Slot = armSlot }),
            HasPotion = Dice.NextDouble() < 0.15,
            PotionKind = Dice.Pick("heal", "atk", "def"),
            PotionPower = 6 + Math.Min(10, lvl / 10) * 3
        };
        // Casters get three spells of rank i + level/8 for i = 1..3, clamped to 1..20: level 40
        // gives ranks 6, 7, 8, and level 100 gives 13, 14, 15.
        if (Catalogs.IsCaster(cls))
            npc.Spells = Enumerable.Range(1, 3).Select(i =>
                MakeSpell(Dice.Pick(Catalogs.Schools), Math.Max(1, Math.Min(20, i + lvl / 8)))).ToList();
        return npc;
    }

    /// <summary>Hunter level in the dungeon: within 1 of the player up to level 4,
    /// otherwise from 3 below to 5 above.</summary>
    public static int DungeonHunterLevel(int playerLevel, int atLevel = 0)
    {
        int pl = Math.Max(1, Math.Min(100, playerLevel));
        int lo, hi;
        // Player level 3 gives band 2..4; player level 10 gives 7..15.
        if (pl <= 4) { lo = Math.Max(1, pl - 1); hi = pl + 1; }
        else { lo = Math.Max(1, pl - 3); hi = Math.Min(100, pl + 5); }
        // A requested level is clamped into the band instead of being drawn: player 10 with
        // atLevel 30 yields 15.
        if (atLevel > 0) return Math.Max(lo, Math.Min(hi, Math.Max(1, Math.Min(100, atLevel))));
        return Dice.Range(lo, hi);
    }

    /// <summary>Gear rank is 1–20 — driven by level. License = gear rank (identical gating).</summary>
    public static int GearRank(int level) => Math.Max(1, Math.Min(20, (Math.Max(1, level) + 4) / 5));

    /// <summary>
    /// Gear rank is (level + 4) / 5 clamped to 1..20: levels 1–5 give 1, 6–10 give 2, 96 and up
    /// give 20.
    /// </summary>
    public static int LicenseRank(int level) => GearRank(level);

    /// <summary>
    /// Level 12 has license rank 3, so ranks 1..3 are allowed.
    /// </summary>
    public static bool Licensed(int level, int rank) => rank <= LicenseRank(level);

    /// <summary>
    /// Inverse of GearRank: the first level whose gear rank reaches r, e.g. rank 3 unlocks at 11.
    /// </summary>
    public static int RankUnlockLevel(int rank) => rank <= 1 ? 1 : rank * 5 - 4;   // r: 1→1, 2→6, …, 20→96

    /// <summary>Random stats scaled by level.</summary>
    public static Stats ScaledStats(int level)
    {
        var s = new Stats();
        int lvl = Math.Max(1, level);
        foreach (var n in StatNames.All)
            s.Add(n, Math.Max(1, Dice.D(10) + (lvl - 1) / 4 + Dice.Range(0, Math.Max(0, lvl / 12))));
        return s;
    }

    public static int HpOf(Stats s, int level)
    {
        // Null stats count as an average of 10. Level 1 with Constitution 12 and Strength 10 gives
        // cst 11 and HP 14 + 5 + 5 = 24.
        int cst = s != null ? (s.Constitution + s.Strength) / 2 : 10;
        return Math.Max(12, 14 + Math.Max(1, level) * 5 + cst / 2);
    }

    /// <summary>
    /// Magick 10, Perception 6, Intellect 8, Wisdom 7 give 8 + 8 + 7 = 23 mana; null stats give 8.
    /// </summary>
    public static int ManaOf(Stats s)
        => Math.Max(2, s != null ? (s.Magick + s.Perception) / 2 + s.Intellect + s.Wisdom : 8);

    /// <summary>Small vitality bump on level-up.</summary>
    public static int LevelHpGain(Character c)
    {
        // Gain is 2 + Constitution/8 + D(2), at least 1: Constitution 16 gives 4 + D(2).
        if (c?.Stats == null) return 2;
        return Math.Max(1, 2 + c.Stats.Constitution / 8 + Dice.D(2));
    }

    private static bool IsFightStat(string n)
    {
        // Case-insensitive match; null becomes empty and is not a fight stat.
        string s = (n ?? "").ToLowerInvariant();
        return s is "combat" or "archery";
    }

    /// <summary>One point each: (1) your class calls a governing attribute, (2) any other attribute,
    /// (3) your class calls one skill; a second point comes from Combat/Archery only when the calling
    /// skill was not one of them — otherwise a second random skill (which may be a fight skill).
    /// Vitality refreshed; the lines returned carry before/after for the report.</summary>
    public static int GrantLevel(Character c) => GrantLevel(c, out _);
    public static int GrantLevel(Character c, out List<RiseLine> lines)
    {
        var moved = new List<RiseLine>();
        // Records one line per stat name, so a stat raised twice shows Gain 2 with its first
        // Before value.
        void Bump(string? n)
        {
            if (string.IsNullOrEmpty(n)) return;
            int was = c.Stats.Get(n);
            c.Stats.Add(n, 1);
            var hit = moved.FirstOrDefault(x => x.Name == n);
            if (hit != null) { hit.Gain++; hit.After = c.Stats.Get(n); }
            else moved.Add(new RiseLine { Name = n, Before = was, Gain = 1, After = c.Stats.Get(n) });
        }
        // The out list is bound before the null check so callers always get a list, empty when
        // there are no stats.
        lines = moved;
        if (c?.Stats == null) return 0;
        string[] fight = { "Combat", "Archery" };
        Bump(Dice.Pick(Catalogs.CallingAttrs(c.ClassName)));
        Bump(Dice.Pick(StatNames.Attributes));
        string sk = Dice.Pick(Catalogs.CallingSkills(c.ClassName));
        Bump(sk);
        // A non-fight calling skill is topped up with Combat or Archery; a fight calling skill
        // instead gets any stat, which can repeat one already raised.
        if (!IsFightStat(sk)) Bump(Dice.Pick(fight));
        else Bump(Dice.Pick(StatNames.All));
        int gain = LevelHpGain(c);
        // HP gain raises the maximum and refills fully; MaxMana never drops, even if recomputed
        // mana is lower.
        c.MaxHp += gain; c.Hp = c.MaxHp;
        c.MaxMana = Math.Max(c.MaxMana, ManaOf(c.Stats));
        c.Mana = c.MaxMana;
        return gain;
    }

    public static Character NewCharacter(GameState g, int userId, string userName,
        string name, string gender, string race, string className)
    {
        var stats = new Stats();
        // The birth pool is applied first, then race modifiers, so HP and mana see both.
        Rules.BirthPool(stats);
        Catalogs.ApplyRace(stats, race);

        int hp = HpOf(stats, 1);
        int mana = ManaOf(stats);
        // Ids come from the state's counter, post-incremented. Any gender other than Female is
        // stored as Male, though a blank name is generated from the raw gender. The reset date is
        // local while last-seen is UTC.
        var ch = new Character
        {
            Id = g.NextCharacterId++, UserId = userId, UserName = userName,
            Name = string.IsNullOrWhiteSpace(name) ? Catalogs.FullName(gender) : name.Trim(),
            Gender = gender == "Female" ? "Female" : "Male", Race = race, ClassName = className,
            Level = 1, Copper = 4000,
            Stats = stats, Hp = hp, MaxHp = hp, Mana = mana, MaxMana = mana,
            Turns = g.TurnsPerDay, LastResetDate = DateTime.Now.Date, LastSeenUtc = DateTime.UtcNow,
            Talents = new(), Milestones = new()
        };
        // casters start with 3 random rank-1 spells
        if (Catalogs.IsCaster(className) && g.Spells != null)
        {
            // Three rank-1 spells are drawn from the world list in random order and copied, so the
            // character's spells are separate objects from the catalogue.
            var pick = g.Spells.Where(x => x.Rank == 1).OrderBy(_ => Dice.NextDouble()).Take(3).ToList();
            foreach (var sp in pick)
                ch.Spells.Add(new Spell
                {
                    Id = sp.Id, Name = sp.Name, School = sp.School, Rank = sp.Rank,
                    Mana = sp.Mana, Power = sp.Power, Kind = sp.Kind, Summary = sp.Summary
                });
        }
        g.Characters.Add(ch);
        // News is newest-first, so the entry goes to index 0.
        g.News.Insert(0, new NewsItem { Text = $"{ch.Name} the {ch.Race} {ch.ClassName} takes the road as a Thrall." });
        return ch;
    }

    /// <summary>Build a ~25-room maze from multiple directions with reciprocal corridors.</summary>
    public static List<DungeonRoom> NewDungeon(int playerLevel = 1)
    {
        // (dir, dx, dy) for every step we may take
        var steps = new[] { ("n", 0, -1), ("e", 1, 0), ("s", 0, 1), ("w", -1, 0) };
        // Flavors are shuffled and then reused in rotation by room count; the start room needs at
        // least one flavor.
        var flav = Catalogs.DungeonFlavors.OrderBy(_ => Dice.NextDouble()).ToList();
        var map = new Dictionary<(int, int), DungeonRoom>();
        var list = new List<DungeonRoom>();

        // spine: grow rooms 1..n, each off a random existing room
        var start = new DungeonRoom { Index = 1, X = 0, Y = 0, Flavor = flav[0], Doors = new() };
        list.Add(start); map[(0, 0)] = start;
        // The guard caps passes at 20000 so the loop always ends.
        int guard = 0;
        while (list.Count < 25 && guard++ < 20000)
        {
            // A random existing room grows toward its first free neighbor in random order; if all
            // four cells are taken, the pass adds nothing.
            var from = list[Dice.Range(0, list.Count - 1)];
            foreach (var (dir, dx, dy) in steps.OrderBy(_ => Dice.NextDouble()).ToList())
            {
                int nx = from.X + dx, ny = from.Y + dy;
                if (map.ContainsKey((nx, ny))) continue;
                var nr = new DungeonRoom { Index = list.Count + 1, X = nx, Y = ny, Flavor = flav[list.Count % flav.Count], Doors = new() };
                // Doors are added in both directions, so the spine is a connected tree the player
                // can walk both ways.
                from.Doors.Add(new DungeonDoor { Dir = dir, ToIndex = nr.Index });
                nr.Doors.Add(new DungeonDoor { Dir = Opp(dir), ToIndex = from.Index });
                list.Add(nr); map[(nx, ny)] = nr;
                break;
            }
        }
        // loops: extra exits between adjacent cells (cycles → real maze)
        foreach (var r in list)
            foreach (var (dir, dx, dy) in steps)
            {
                // Each free side facing an existing room gets an extra door with 18% chance,
                // creating cycles; the back door is added only if that side of the neighbor is
                // still free.
                if (r.Doors.Any(x => x.Dir == dir)) continue;
                if (!map.TryGetValue((r.X + dx, r.Y + dy), out var other)) continue;
                if (Dice.NextDouble() > 0.18) continue;
                r.Doors.Add(new DungeonDoor { Dir = dir, ToIndex = other.Index });
                if (!other.Doors.Any(x => x.Dir == Opp(dir)))
                    other.Doors.Add(new DungeonDoor { Dir = Opp(dir), ToIndex = r.Index });
            }
        // secret passages ("Seek Rumors" reveals)
        var all = list.SelectMany(r => r.Doors).ToList();
        // About 10% of doors, at least one, turn secret: 30 doors gives 3. Each side of a corridor
        // is its own door, so one side can be secret while the other is not.
        int secretCount = Math.Max(1, (int)Math.Round(all.Count * 0.10));
        foreach (var d in all.OrderBy(_ => Dice.NextDouble()).Take(secretCount)) d.Secret = true;
        // the start gate always has a declared way (first door)
        if (start.Doors.Count > 0 && start.Doors.All(d => d.Secret)) start.Doors[0].Secret = false;

        // hunters: random type, level near the player
        var types = new[] { "loud", "normal", "stealth" };
        // A quarter of the non-start rooms, rounded, hold a hunter: 25 rooms gives round(24 ×
        // 0.25) = 6. The start room never does.
        int npcs = Math.Max(1, (int)Math.Round((list.Count - 1) * 0.25));   // ~¼ of the rooms
        foreach (var r in list.Where(x => x.Index != 1).OrderBy(_ => Dice.NextDouble()).Take(npcs))
        {
            r.HasNpc = true;
            r.NpcType = Dice.Pick(types);
            r.NpcName = Dice.Pick(Catalogs.Monsters);
            r.NpcLevel = DungeonHunterLevel(playerLevel);     // caller may override
        }
        return list;
    }

    /// <summary>When the user never chose a turns/day, move the old default (10) to 12.</summary>
    public static bool ApplyTurnDefault(GameState g)
    {
        // Only a state whose turns were never chosen and sit at exactly 10 migrates.
        if (g == null || g.TurnsChosen) return false;
        if (g.TurnsPerDay != 10) return false;
        g.TurnsPerDay = 12;
        var today = DateTime.Now.Date;
        // Characters already reset today get the two extra turns now, so today's allowance matches
        // 12.
        if (g.Characters != null)
            foreach (var c in g.Characters)
                if (c.LastResetDate.Date == today) c.Turns += 2;
        return true;
    }

    /// <summary>Refill the per-class technique catalogue when missing or short
    /// (characters untouched). Returns true if it changed state.</summary>
    public static bool EnsureCatalog(GameState g)
    {
        Catalogs.AssertCoverage();
        if (g == null) return false;
        // Turn migration runs first and its result is kept, so a true return can come from either
        // change.
        bool mutated = ApplyTurnDefault(g);
        // A catalogue of 100 or more techniques is kept as is; otherwise the whole list is
        // rebuilt.
        if (g.Techniques != null && g.Techniques.Count >= 100) return mutated;
        FillTechniques(g);
        return true;
    }

    private static void FillTechniques(GameState g)
    {
        // The list is replaced, not appended to, so rebuilding never duplicates techniques.
        g.Techniques = new List<Technique>();
        foreach (var cls in Catalogs.MartialClasses)
            for (int rank = 1; rank <= 20; rank++)      // 20 ranks × 8 = 160 techs per class
                for (int j = 0; j < 8; j++)
                    g.Techniques.Add(MakeTechnique(cls, rank, j));
    }

    /// <summary>Earnable technique by class + rank + index (0..7). Kind cycles atk/def/atk/buff/heal/…</summary>
    public static Technique MakeTechnique(string cls, int rank, int index)
    {
        // Normalizes any index into 0..7: 9 gives 1 and -1 gives 7.
        int slot = ((index % 8) + 8) % 8;
        string kind = TechKinds[slot];
        string tail = TechTails[cls][slot];
        string quest = TechQuest[cls][slot];
        string head = TechHead[Math.Min(TechHead.Length - 1, (rank - 1) / 2)];
        // Power is 2 + 2 × rank + slot mod 3: rank 5, slot 4 gives 2 + 10 + 1 = 13. Only heals
        // cost mana, rank/5, so rank 12 costs 2.
        int power = 2 + rank * 2 + (slot % 3);
        int mana = kind == "heal" ? Math.Max(0, rank / 5) : 0;
        return new Technique
        {
            Name = head + " " + tail, ClassName = cls, Rank = rank,
            Combat = kind, Quest = quest, Power = power, Mana = mana,
            Summary = kind + " · rank " + rank + " · " + quest
        };
    }

    /// <summary>
    /// Any direction other than n, s or e maps to e, which covers w.
    /// </summary>
    internal static string Opp(string d) => d switch { "n" => "s", "s" => "n", "e" => "w", _ => "e" };
}
