/*
 * Builds a new GameState, repairs a loaded one, and holds the number formulas that play relies on.
 * NewGame checks catalog sizes, fills the shops and rolls one boss district per catalog entry.
 * EnsureWorld makes a repair pass: it restocks stale shops, raises a 10-turn day to 12, caps
 * levels, fills missing gear and appends any catalog district the state lacks. It reports through
 * its result whether anything changed. The remaining methods derive bonuses, HP, ranks and
 * difficulty from stats and levels, and use Dice to roll characters, opponents and a grid dungeon.
 */
namespace CyberNeonStories;

public static class WorldGen
{
    public static GameState NewGame(int turnsPerDay = 12)
    {
        // Every size check runs before any state is built, so a short catalog throws
        // InvalidOperationException and no GameState is returned.
        if (Catalogs.Missions.Length < 100)
            throw new InvalidOperationException("Need 100 missions, have " + Catalogs.Missions.Length);
        if (Catalogs.MatrixMissions.Length < 40)
            throw new InvalidOperationException("Need 40 matrix jobs, have " + Catalogs.MatrixMissions.Length);
        if (Catalogs.Events.Length < 100)
            throw new InvalidOperationException("Need 100 events, have " + Catalogs.Events.Length);
        if (Catalogs.Rumors.Length < 40)
            throw new InvalidOperationException("Need 40+ rumors");
        Catalogs.AssertCoverage();
        var g = new GameState
        {
            TurnsPerDay = turnsPerDay > 0 ? turnsPerDay : 12,
            StartedUtc = DateTime.UtcNow,
        };
        // The shop lists are forced here because the ShopDate check in RestockShops could
        // otherwise skip them.
        RestockShops(g, true);
        g.Districts = MakeDistricts();
        g.News.Add(new NewsItem { Text = "A new chronicle of CyberNeon Stories begins. The rain does not stop. The grid does not sleep." });
        return g;
    }

    public static bool ApplyTurnDefault(GameState g)
    {
        if (g == null || g.TurnsChosen) return false;
        // Only a state still set to 10 turns, with TurnsChosen false, is changed. The true result
        // tells EnsureWorld that something was modified.
        if (g.TurnsPerDay != 10) return false;
        g.TurnsPerDay = 12;
        var today = DateTime.Now.Date;
        // With no character list, the method still reports true because TurnsPerDay itself
        // changed.
        if (g.Characters == null) return true;
        foreach (var c in g.Characters)
            if (c.LastResetDate.Date == today) c.Turns += 2;
        return true;
    }

    public static bool EnsureWorld(GameState g)
    {
        if (g == null) return false;
        // The unforced call regenerates only when the shops are stale, and its result seeds the
        // changed flag.
        var changed = RestockShops(g);
        if (ApplyTurnDefault(g)) changed = true;
        if (g.Characters != null)
        {
            foreach (var c in g.Characters)
            {
                // Levels are capped at 50, which matches the upper clamp used in MakeWanted and
                // SewerHunterLevel.
                if (c.Level > 50) { c.Level = 50; changed = true; }
                if (c.Gear == null) { c.Gear = new Equipped(); changed = true; }
                if (c.Gear.Weapon == null) { c.Gear.Weapon = Catalogs.BrassKnuckles(); changed = true; }
            }
        }
        if (g.Districts == null)
        {
            g.Districts = MakeDistricts();
            // A missing list is replaced outright and the method returns early, so the name merge
            // below only runs on an existing list.
            return true;
        }
        // Names are compared case-insensitively, so a stored district whose name differs only in
        // case counts as present.
        var have = new HashSet<string>(g.Districts.Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
        // New ids continue after the highest existing one: with ids 1, 2 and 7 the next is 8, so
        // gaps cannot cause collisions.
        int next = g.Districts.Count == 0 ? 1 : g.Districts.Max(d => d.Id) + 1;
        for (int i = 0; i < Catalogs.Districts.Length; i++)
        {
            var name = Catalogs.Districts[i];
            if (have.Contains(name)) continue;
            // The boss level roll, stats, skills and HP follow the same recipe as MakeDistricts.
            int lv = Dice.Range(8, 42);
            var st = ScaledStats(lv);
            var sk = ScaledSkills(st, lv);
            g.Districts.Add(new District
            {
                Id = next++,
                Name = name,
                BossName = Catalogs.FullName(),
                BossLevel = lv,
                BossStats = st,
                BossSkills = sk,
                BossHp = SeriousHp(st, lv),
            });
            changed = true;
        }
        return changed;
    }

    public static List<District> MakeDistricts()
    {
        var list = new List<District>();
        for (int i = 0; i < Catalogs.Districts.Length; i++)
        {
            int lv = Dice.Range(8, 42);
            var st = ScaledStats(lv);
            var sk = ScaledSkills(st, lv);
            list.Add(new District
            {
                Id = i + 1,
                Name = Catalogs.Districts[i],
                BossName = Catalogs.FullName(),
                BossLevel = lv,
                BossStats = st,
                BossSkills = sk,
                BossHp = SeriousHp(st, lv),
            });
        }
        return list;
    }

    // ── meat ─────────────────────────────────────────────
    /// <summary>Penalty from empty belly. 0 comfortable, up to 4 collapse.</summary>
    public static int MeatStrain(Character c)
    {
        if (c?.Stats == null) return 0;
        int s;
        // Stats.Meat is the full capacity, and a zero or negative capacity counts as full
        // collapse. Example with Meat 20: MeatLeft 5 gives 5*4=20<=20, so 3; MeatLeft 10 gives
        // 10*2=20, so 2; MeatLeft 15 with some used gives 1.
        if (c.Stats.Meat <= 0) s = 4;
        else if (c.MeatLeft <= 0) s = 4;
        else if (c.MeatLeft * 4 <= c.Stats.Meat) s = 3;       // <=25%
        else if (c.MeatLeft * 2 <= c.Stats.Meat) s = 2;       // <=50%
        else if (c.MeatUsed > 0) s = 1;        // starting to feel it
        else s = 0;
        // Street tricks can soak a little hunger.
        s -= TrickPower(c, "meat") / 2;
        // A trick power of 3 removes only 1 through integer division. The clamp keeps strain from
        // going below zero.
        return Math.Max(0, s);
    }

    // ── trick powers ─────────────────────────────────────
    public static int TrickPower(Character c, string buff)
    {
        if (c?.LearnedTricks == null) return 0;
        // Sums Power over every learned trick whose Buff matches, ignoring case. The result is 0
        // when no trick matches.
        return c.LearnedTricks.Where(t => string.Equals(t.Buff, buff, StringComparison.OrdinalIgnoreCase)).Sum(t => t.Power);
    }

    // ── ware and gear ────────────────────────────────────
    public static int WareBuff(Character c, string buff)
    {
        if (c?.Ware == null) return 0;
        return c.Ware.Where(w => string.Equals(w.Buff, buff, StringComparison.OrdinalIgnoreCase)).Sum(w => w.Power);
    }

    public static int SkillWare(Character c, string skill)
    {
        if (c?.Ware == null) return 0;
        // An item counts if either its Skill or its Buff matches. An item that matches on both
        // fields is still summed once.
        return c.Ware.Where(w => string.Equals(w.Skill, skill, StringComparison.OrdinalIgnoreCase)
            || string.Equals(w.Buff, skill, StringComparison.OrdinalIgnoreCase)).Sum(w => w.Power);
    }

    public static (int bonus, string brief) GearBonus(Character c, string skill, string gearTag)
    {
        // gearTag adds gear that can flex on this roll (deck/weapon/armor).
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // gearTag is a comma list that is trimmed and lowercased; a null or empty value adds no
        // tags.
        foreach (var raw in (gearTag ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            tags.Add(raw.Trim().ToLowerInvariant());
        var skillLower = (skill ?? "").ToLowerInvariant();
        // The skill name also adds tags by substring: "hack" adds deck, and firearm, melee or
        // explosive add weapon.
        if (skillLower.Contains("hack")) tags.Add("deck");
        if (skillLower.Contains("firearm") || skillLower.Contains("melee") || skillLower.Contains("explosive")) tags.Add("weapon");
        int extra = 0;
        var bits = new List<string>();
        if (tags.Contains("deck"))
        {
            var deck = c.Gear?.Deck;
            int ware = WareBuff(c, "hack");
            if (deck != null)
            {
                // Deck bonus is max(1, Power/3) minus DeckHeat, with the result floored at 0 and
                // negative heat ignored. Example: Power 9 with heat 2 gives 3-2=1, and heat 5
                // gives 0.
                var b = Math.Max(0, Math.Max(1, deck.Power / 3) - Math.Max(0, c.DeckHeat));
                extra += b; bits.Add($"{deck.Name} +{b}");
                if (c.DeckHeat > 0) bits.Add($"heat −{c.DeckHeat}");
            }
            else bits.Add("no cyberdeck");
            if (ware > 0)
            {
                var b = Math.Max(1, ware / 3);
                extra += b; bits.Add($"jackware +{b}");
            }
        }
        if (tags.Contains("weapon"))
        {
            var w = c.Gear?.Weapon;
            // Melee rolls use the weapon chosen by Combat.StrikeWeapon instead of the equipped
            // one, and a null choice adds no weapon bonus.
            if (skillLower.Contains("melee")) w = Combat.StrikeWeapon(c);
            // Every piece that is present gives at least +1, even at Power 0 to 2.
            if (w != null) { var b = Math.Max(1, w.Power / 3); extra += b; bits.Add($"{w.Name} +{b}"); }
        }
        if (tags.Contains("armor"))
        {
            var a = c.Gear?.Armor;
            if (a != null) { var b = Math.Max(1, a.Power / 3); extra += b; bits.Add($"{a.Name} +{b}"); }
        }
        // Medical and explosive bonuses depend only on the skill name, not the tags. An explosive
        // roll can therefore gain both the weapon bonus and the explosive bonus.
        if (skillLower.Contains("biomed") && c.Medical != null) { var b = Math.Max(1, c.Medical.Power / 3); extra += b; bits.Add($"{c.Medical.Name} +{b}"); }
        if (skillLower.Contains("explosive") && c.Explosive != null) { var b = Math.Max(1, c.Explosive.Power / 3); extra += b; bits.Add($"{c.Explosive.Name} +{b}"); }
        // The brief starts with a newline so it can be appended to roll text, and it is empty when
        // nothing applied.
        var brief = bits.Count == 0 ? "" : "\nGear: " + string.Join(", ", bits) + ".";
        return (extra, brief);
    }

    // ── background crew ──────────────────────────────────
    public static int CrewHelp(Character c, string skill)
    {
        if (c?.Crew == null || c.Crew.Count == 0) return 0;
        int bonus = 0;
        foreach (var cr in c.Crew)
        {
            Catalogs.FillCrew(cr);
            // A member helps when its Knack equals the skill, or when its role matches a substring
            // of the skill name.
            bool helps = string.Equals(cr.Knack, skill, StringComparison.OrdinalIgnoreCase)
                || (cr.Role == "decker" && skill.IndexOf("hack", StringComparison.OrdinalIgnoreCase) >= 0)
                || (cr.Role == "fixer" && skill.IndexOf("street", StringComparison.OrdinalIgnoreCase) >= 0)
                || (cr.Role == "samurai" && (skill.IndexOf("firearm", StringComparison.OrdinalIgnoreCase) >= 0 || skill.IndexOf("melee", StringComparison.OrdinalIgnoreCase) >= 0));
            // Each helping member adds 1 + Level/8 + key stat/6, where the key stat is Streetwise
            // for a fixer, Hacking for a decker and Combat for any other role. Example: a level 16
            // fixer with Streetwise 12 gives 1+2+2=5.
            if (helps) bonus += 1 + cr.Level / 8 + (cr.Role == "fixer" ? cr.Streetwise : cr.Role == "decker" ? cr.Hacking : cr.Combat) / 6;
        }
        return bonus;
    }

    public static int Jackpoint(Character c)
    {
        // HomeLevel below 5 gives nothing. From 5 up, the result is HomeLevel plus a quarter of
        // the hack trick power.
        if (c == null || c.HomeLevel < 5) return 0;
        return c.HomeLevel + TrickPower(c, "hack") / 4;
    }

    // ── shops ────────────────────────────────────────────
    public static bool RestockShops(GameState g, bool force = false)
    {
        var today = DateTime.Now.Date;
        // Regeneration is skipped only when unforced, dated today and both lists meet their
        // minimum sizes of 76 and 20. A short list is rebuilt even on the same day.
        if (!force && g.ShopDate.Date == today && g.Market != null && g.Market.Count >= 76 && g.StreetDoc != null && g.StreetDoc.Count >= 20)
            return false;
        g.Market = Catalogs.GenerateMarket().ToList();
        g.StreetDoc = Catalogs.GenerateStreetDoc();
        g.ShopDate = today;
        return true;
    }

    // ── new character ────────────────────────────────────
    public static Character NewCharacter(GameState g, int userId, string userName, string name, string gender, string archetype)
    {
        // The archetype match here is exact and case-sensitive, and an unknown name falls back to
        // the first archetype.
        var arch = Catalogs.Archetypes.FirstOrDefault(a => a.Name == archetype) ?? Catalogs.Archetypes[0];
        var st = new Stats();
        foreach (var s in StatNames.All) st.Add(s, Dice.TwoD8());
        foreach (var kv in arch.StatMods) st.Add(kv.Key, kv.Value);
        var sk = new Skills();
        // Skills average two stats after the archetype mods but before the Strength and Endurance
        // floors of 5, so those floors do not raise skills.
        foreach (var p in SkillNames.Pairs) sk.Add(p.Skill, (st.Get(p.A) + st.Get(p.B)) / 2);
        foreach (var kv in arch.SkillMods) sk.Add(kv.Key, kv.Value);
        st.Strength = Math.Max(5, st.Strength);
        st.Endurance = Math.Max(5, st.Endurance);
        // HP is max(18, Meat*2 + Endurance*2) using the floored stats.
        int hp = HpOf(st, 0);
        var ch = new Character
        {
            Id = g.NextCharacterId++,
            UserId = userId,
            UserName = userName,
            Name = string.IsNullOrWhiteSpace(name) ? Catalogs.FullName() : name.Trim(),
            Gender = string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase) ? "Female" : "Male",
            Archetype = arch.Name,
            Level = 1,
            Nuyen = 400 + Dice.D(100) + Dice.D(100),
            Stats = st,
            Skills = sk,
            Hp = hp,
            MaxHp = hp,
            Turns = g.TurnsPerDay,
            LastResetDate = DateTime.Now.Date,
            LastSeenUtc = DateTime.UtcNow,
            Gear = new Equipped { Weapon = Catalogs.BrassKnuckles() },
        };
        g.Characters.Add(ch);
        // Inserting at index 0 keeps the newest news first.
        g.News.Insert(0, new NewsItem { Text = ch.Name + " the " + ch.Archetype + " hits the rain as Street Meat." });
        return ch;
    }

    // ── opponents ────────────────────────────────────────
    public static HuntNpc MakeWanted(int playerLevel, bool preferWeak = false)
    {
        int lo, hi;
        // Up to level 4 the band is narrow: level 3 gives 2..5. Above that it is ±5 clamped to
        // 1..50, so level 48 gives 43..50.
        if (playerLevel <= 4)
        {
            lo = Math.Max(1, playerLevel - 1);
            hi = playerLevel + 2;
        }
        else
        {
            lo = Math.Max(1, playerLevel - 5);
            hi = Math.Min(50, playerLevel + 5);
        }
        // preferWeak caps the roll at the player's level. The Math.Max keeps the range ordered
        // when lo exceeds playerLevel, as at level 0.
        int lv = preferWeak ? Dice.Range(lo, Math.Max(lo, playerLevel)) : Dice.Range(lo, hi);
        var st = ScaledStats(lv);
        var sk = ScaledSkills(st, lv);
        int hp = StreetHp(st, lv);
        return new HuntNpc
        {
            Name = Catalogs.FullName(),
            Handle = Catalogs.Handle(),
            Level = lv,
            Stats = st,
            Skills = sk,
            Hp = hp,
            MaxHp = hp,
            GearPower = Dice.Range(0, 2),
        };
    }

    public static int SewerHunterLevel(int playerLevel, int atLevel = 0)
    {
        int lv = Titles.ClampLevel(playerLevel);
        int lo, hi;
        // The band is ±1 up to level 4, ±4 up to level 20 and ±2 above that.
        if (lv <= 4)
        {
            lo = Math.Max(1, lv - 1);
            hi = lv + 1;
        }
        else if (lv <= 20)
        {
            lo = Math.Max(1, lv - 4);
            hi = Math.Min(50, lv + 4);
        }
        else
        {
            lo = Math.Max(1, lv - 2);
            hi = Math.Min(50, lv + 2);
        }
        // A positive atLevel skips the roll and is clamped into the band. Example: level 10 gives
        // a band of 6..14, so atLevel 20 returns 14.
        if (atLevel > 0) return Math.Max(lo, Math.Min(hi, Titles.ClampLevel(atLevel)));
        return Dice.Range(lo, hi);
    }

    public static HuntNpc MakeSewerHunter(int playerLevel, int atLevel = 0)
    {
        int lv = SewerHunterLevel(playerLevel, atLevel);
        var st = new Stats();
        // Hunter stats are 2d8 plus a quarter of the level, with a minimum of 1.
        foreach (var s in StatNames.All) st.Add(s, Math.Max(1, Dice.TwoD8() + lv / 4));
        var sk = ScaledSkills(st, lv);
        // The combat skills gain 1 + lv/10 on top of their scaled values.
        int fight = 1 + lv / 10;
        sk.Add("Firearms", fight);
        sk.Add("Melee Combat", fight);
        sk.Add("Unarmed Combat", fight);
        int hp = SeriousHp(st, lv);
        // Weapon and armor follow the market formulas at the rank for the hunter's level, and the
        // weapon gets 0 to 1 extra.
        int rank = GearRank(lv);
        return new HuntNpc
        {
            Name = Catalogs.FullName(),
            Handle = Catalogs.Handle(),
            Level = lv,
            Stats = st,
            Skills = sk,
            Hp = hp,
            MaxHp = hp,
            GearPower = Math.Max(1, Dice.Range(1, 3)),
            WeaponPower = MarketWeapon(rank) + Dice.Range(0, 1),
            ArmorPower = MarketArmor(rank),
        };
    }

    // ── numbers ──────────────────────────────────────────
    public static int HpOf(Stats s, int extra = 0)
    {
        if (s == null) return 18;
        // HP never goes below 18, including when the stats are null.
        return Math.Max(18, s.Meat * 2 + s.Endurance * 2 + extra);
    }

    public static int GearRank(int level)
        => Math.Max(1, Math.Min(20, (Math.Max(1, level) + 4) / 5));

    public static int LicenseRank(int level) => GearRank(level);

    public static bool Licensed(int level, int rank) => rank <= LicenseRank(level);

    public static int RankUnlockLevel(int rank)
    {
        if (rank <= 1) return 1;
        // This inverts GearRank: rank 2 unlocks at 6 and rank 3 at 11, which are the first levels
        // whose GearRank reaches those ranks.
        return rank * 5 - 4;
    }

    public static int JobDc(int level, bool matrix = false)
    {
        // Example: level 10 gives 16+5=21, and 23 for matrix jobs.
        int dc = 16 + Math.Max(1, level) / 2;
        if (matrix) dc += 2;
        return dc;
    }

    public static int MarketWeapon(int rank) => 6 + rank * 2;

    public static int MarketArmor(int rank) => 3 + rank;

    public static int StreetHp(Stats s, int level)
    {
        int body = s == null ? 16 : s.Meat + s.Endurance;
        // Example: level 10 with Meat plus Endurance of 20 gives 14+20+10=44.
        return Math.Max(16, 14 + level * 2 + body / 2);
    }

    public static int SeriousHp(Stats s, int level)
    {
        int body = s == null ? 16 : s.Meat + s.Endurance;
        // Same level and body as StreetHp give 18+30+10=58, so district bosses and sewer hunters
        // end up sturdier.
        return Math.Max(22, 18 + level * 3 + body / 2);
    }

    // ── levelling ────────────────────────────────────────
    public static int LevelHpGain(Character c)
    {
        if (c?.Stats == null) return 2;
        // The gain is 2 + Endurance/8 + D(2), plus a tenth of the hp ware power, with a minimum of
        // 1.
        int gain = 2 + c.Stats.Endurance / 8 + Dice.D(2);
        gain += WareBuff(c, "hp") / 10;
        return Math.Max(1, gain);
    }

    public static int GrantLevel(Character c)
        => GrantLevel(c, out _, out _, out _, out _);

    static bool IsCombatSkill(string name)
    {
        var lower = (name ?? "").ToLowerInvariant();
        return lower.Contains("firearm") || lower.Contains("melee") || lower.Contains("unarmed");
    }

    public static int GrantLevel(Character c, out string statA, out string statB, out string skillA, out string skillB)
    {
        // This archetype lookup ignores case, unlike the one in NewCharacter.
        var arch = c == null ? null : Catalogs.Archetypes.FirstOrDefault(a => string.Equals(a.Name, c.Archetype, StringComparison.OrdinalIgnoreCase));
        var favStats = arch == null ? new string[0] : arch.StatMods.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToArray();
        var favSkills = arch == null ? new string[0] : arch.SkillMods.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToArray();
        var combatSkills = new[] { "Firearms", "Melee Combat" };
        // statA comes from the archetype's positively modded stats when there are any, and statB
        // from all stats. When both picks coincide, that stat gains 2.
        statA = favStats.Length != 0 ? Dice.Pick(favStats) : Dice.Pick(StatNames.All);
        statB = Dice.Pick(StatNames.All);
        skillA = favSkills.Length != 0 ? Dice.Pick(favSkills) : Dice.Pick(combatSkills);
        // This guarantees at least one combat skill: if skillA is already combat, skillB may be
        // anything, otherwise it is Firearms or Melee Combat.
        skillB = IsCombatSkill(skillA) ? Dice.Pick(SkillNames.All) : Dice.Pick(combatSkills);
        c.Stats.Add(statA, 1);
        c.Stats.Add(statB, 1);
        c.Skills.Add(skillA, 1);
        c.Skills.Add(skillB, 1);
        int gain = LevelHpGain(c);
        c.MaxHp += gain;
        // Levelling refills HP to the new maximum.
        c.Hp = c.MaxHp;
        return gain;
    }

    public static Stats ScaledStats(int level)
    {
        var st = new Stats();
        foreach (var s in StatNames.All)
            st.Add(s, Math.Max(1, Dice.TwoD8() / 2 + 4 + level / 4 + Dice.Range(0, Math.Max(0, level / 12))));
        return st;
    }

    public static Skills ScaledSkills(Stats st, int level)
    {
        var sk = new Skills();
        foreach (var p in SkillNames.Pairs)
            sk.Add(p.Skill, Math.Max(1, (st.Get(p.A) + st.Get(p.B)) / 2 + level / 8));
        return sk;
    }

    // ── dungeon ──────────────────────────────────────────
    public static List<DungeonRoom> NewDungeon(int playerLevel = 1)
    {
        var dirs = new (string Dir, int Dx, int Dy)[] { ("n", 0, -1), ("e", 1, 0), ("s", 0, 1), ("w", -1, 0) };
        // Flavors are shuffled once, and each new room cycles through them by room count.
        var flavors = Catalogs.DungeonFlavors.OrderBy(_ => Dice.NextDouble()).ToList();
        var rooms = new List<DungeonRoom>();
        var grid = new Dictionary<(int, int), DungeonRoom>();
        var start = new DungeonRoom { Index = 1, X = 0, Y = 0, Flavor = flavors[0], Doors = new List<DungeonDoor>() };
        rooms.Add(start);
        grid[(0, 0)] = start;
        int tries = 0;
        // Growth stops at 25 rooms or after 20000 attempts. An attempt whose chosen room has no
        // free neighbour adds nothing.
        while (rooms.Count < 25 && tries++ < 20000)
        {
            // A random existing room grows one new room into its first free neighbouring cell,
            // with directions tried in random order, so the map stays connected.
            var from = rooms[Dice.Range(0, rooms.Count - 1)];
            foreach (var d in dirs.OrderBy(_ => Dice.NextDouble()).ToList())
            {
                int x = from.X + d.Dx;
                int y = from.Y + d.Dy;
                if (grid.ContainsKey((x, y))) continue;
                var room = new DungeonRoom { Index = rooms.Count + 1, X = x, Y = y, Flavor = flavors[rooms.Count % flavors.Count], Doors = new List<DungeonDoor>() };
                from.Doors.Add(new DungeonDoor { Dir = d.Dir, ToIndex = room.Index });
                // Every growth door is paired with a door back in the opposite direction.
                room.Doors.Add(new DungeonDoor { Dir = Opposite(d.Dir), ToIndex = from.Index });
                rooms.Add(room);
                grid[(x, y)] = room;
                break;
            }
        }
        // Occasional extra doors between neighbouring rooms.
        foreach (var room in rooms)
        {
            foreach (var d in dirs)
            {
                // Extra doors appear only on a side with no door that faces an existing room, and
                // only about 18 percent of the time. The reverse door is added only if that side
                // of the other room is still free.
                if (room.Doors.Any(x => x.Dir == d.Dir)) continue;
                if (!grid.TryGetValue((room.X + d.Dx, room.Y + d.Dy), out var other)) continue;
                if (Dice.NextDouble() > 0.18) continue;
                room.Doors.Add(new DungeonDoor { Dir = d.Dir, ToIndex = other.Index });
                if (!other.Doors.Any(x => x.Dir == Opposite(d.Dir)))
                    other.Doors.Add(new DungeonDoor { Dir = Opposite(d.Dir), ToIndex = room.Index });
            }
        }
        var doors = rooms.SelectMany(r => r.Doors).ToList();
        // About a tenth of all doors become secret, with at least one. Example: 60 door entries
        // give 6. Each side of a passage is a separate entry, so one side may be hidden while the
        // other is not.
        int secretCount = Math.Max(1, (int)Math.Round(doors.Count * 0.1));
        foreach (var door in doors.OrderBy(_ => Dice.NextDouble()).Take(secretCount))
            door.Secret = true;
        // The start room keeps at least one visible door.
        if (start.Doors.Count > 0 && start.Doors.All(d => d.Secret))
            start.Doors[0].Secret = false;
        var npcTypes = new[] { "loud", "normal", "stealth" };
        // A quarter of the non-start rooms get NPCs, with at least one: 24 such rooms give 6. The
        // start room never gets one.
        int npcCount = Math.Max(1, (int)Math.Round((rooms.Count - 1) * 0.25));
        foreach (var room in rooms.Where(x => x.Index != 1).OrderBy(_ => Dice.NextDouble()).Take(npcCount))
        {
            // Only the name, handle and level of the generated hunter are kept on the room.
            var npc = MakeSewerHunter(playerLevel, 0);
            room.HasNpc = true;
            room.NpcType = Dice.Pick(npcTypes);
            room.NpcName = npc.Name;
            room.NpcHandle = npc.Handle;
            room.NpcLevel = npc.Level;
        }
        return rooms;
    }

    /// <summary>
    /// Any direction other than n, s or e maps to "e", which covers "w".
    /// </summary>
    internal static string Opposite(string dir) => dir switch
    {
        "n" => "s",
        "s" => "n",
        "e" => "w",
        _ => "e",
    };
}
