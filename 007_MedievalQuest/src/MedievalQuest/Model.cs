/*
 * Plain data types for the quest game: a character's eleven numeric stats with string-keyed read
 * and adjust, and shapes for abilities, spells, market gear, potions, techniques, retainers, arena
 * opponents, districts, news, chat, inbox notes and dungeon doors. Stats is the only type with
 * real behaviour: Get and Add look up a stat by name case-insensitively, and Add passes every new
 * value through Dice.Clamp1. Spell, Technique, Retainer and ArenaNpc each draw a short random Id
 * when constructed. ArenaNpc builds the display name used for an opponent from its Name, Monster,
 * Beast and ClassName fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MedievalQuest;

public static class StatNames
{
    /// <summary>
    /// All holds the eleven stat names in the same order as the Stats properties, and Attributes
    /// plus Skills split that list seven and four. The capitalised spellings can be passed straight
    /// to Stats.Get or Stats.Add because those lowercase their input.
    /// </summary>
    public static readonly string[] All =
        { "Strength", "Agility", "Constitution", "Perception", "Charm", "Intellect", "Wisdom", "Combat", "Archery", "Magick", "Stealth" };

    public static readonly string[] Attributes = { "Strength", "Agility", "Constitution", "Perception", "Charm", "Intellect", "Wisdom" };
    public static readonly string[] Skills = { "Combat", "Archery", "Magick", "Stealth" };
}

public sealed class Stats
{
    public int Strength { get; set; }
    public int Agility { get; set; }
    public int Constitution { get; set; }
    public int Perception { get; set; }
    public int Charm { get; set; }
    public int Intellect { get; set; }
    public int Wisdom { get; set; }
    public int Combat { get; set; }
    public int Archery { get; set; }
    public int Magick { get; set; }
    public int Stealth { get; set; }

    /// <summary>
    /// Matching lowercases the name, so Get("PERCEPTION") and Get("perception") both return
    /// Perception; a null name becomes "" and, like any unknown name such as "Luck", yields 0
    /// instead of throwing.
    /// </summary>
    public int Get(string n) => (n ?? "").ToLowerInvariant() switch
    {
        "strength" => Strength,
        "agility" => Agility,
        "constitution" => Constitution,
        "perception" => Perception,
        "charm" => Charm,
        "intellect" => Intellect,
        "wisdom" => Wisdom,
        "combat" => Combat,
        "archery" => Archery,
        "magick" => Magick,
        "stealth" => Stealth,
        _ => 0
    };

    /// <summary>
    /// Name matching works as in Get, but an unknown or null name changes nothing and reports no
    /// error. Each new value is the old value plus v, passed through Dice.Clamp1: Strength 3 with v
    /// = -5 stores Clamp1(-2).
    /// </summary>
    public void Add(string n, int v)
    {
        switch ((n ?? "").ToLowerInvariant())
        {
            case "strength": Strength = Dice.Clamp1(Strength + v); break;
            case "agility": Agility = Dice.Clamp1(Agility + v); break;
            case "constitution": Constitution = Dice.Clamp1(Constitution + v); break;
            case "perception": Perception = Dice.Clamp1(Perception + v); break;
            case "charm": Charm = Dice.Clamp1(Charm + v); break;
            case "intellect": Intellect = Dice.Clamp1(Intellect + v); break;
            case "wisdom": Wisdom = Dice.Clamp1(Wisdom + v); break;
            case "combat": Combat = Dice.Clamp1(Combat + v); break;
            case "archery": Archery = Dice.Clamp1(Archery + v); break;
            case "magick": Magick = Dice.Clamp1(Magick + v); break;
            case "stealth": Stealth = Dice.Clamp1(Stealth + v); break;
        }
    }

    /// <summary>
    /// MemberwiseClone gives a shallow copy; since every field is an int, the copy can be changed
    /// without touching the original.
    /// </summary>
    public Stats Clone() => (Stats)MemberwiseClone();
}

public sealed class Ability
{
    public string Name { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Combat { get; set; } = "";
    public string Quest { get; set; } = "";
    public int Power { get; set; }
    public int Mana { get; set; }
}

public sealed class ClassKit
{
    public string ClassName { get; set; } = "";
    public List<Ability> Abilities { get; set; } = new();
}

public sealed class Spell
{
    /// <summary>
    /// "N" formats the GUID as 32 hex digits without hyphens, and [..8] keeps the first eight. Each
    /// new instance gets its own id unless the setter overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string School { get; set; } = "";
    public string Kind { get; set; } = "";
    public int Rank { get; set; }
    public int Mana { get; set; }
    public int Power { get; set; }
    public string Summary { get; set; } = "";
}

public sealed class MarketItem
{
    public string Category { get; set; } = "";
    public int Rank { get; set; }
    public int Cost { get; set; }
    public string Name { get; set; } = "";
    public int Power { get; set; }
    public string Summary { get; set; } = "";
    // Combat modifiers.
    public int BaseDamage { get; set; }
    public int AccMod { get; set; }
    public int CritMod { get; set; }
    public int Pen { get; set; }
    public int ArmorValue { get; set; }
    public int MagRes { get; set; }
    public string Slot { get; set; } = "";    // Weapon | Armor | Accessory
    public string Buff { get; set; } = "";
    public string WeaponClass { get; set; } = "";
}

/// <summary>What you are wearing.</summary>
public sealed class Equipped
{
    /// <summary>
    /// The slots have no initialiser, so an empty slot is null and callers must check before
    /// reading its modifiers.
    /// </summary>
    public MarketItem Armor { get; set; }
    public MarketItem Weapon { get; set; }
    public MarketItem Accessory { get; set; }
}

public sealed class Potion
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public int Rank { get; set; }
    public int Power { get; set; }
    public int Cost { get; set; }
}

public sealed class Technique
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string ClassName { get; set; } = "";
    /// <summary>
    /// Defaults to "atk" when nothing else is assigned.
    /// </summary>
    public string Combat { get; set; } = "atk";
    public string Quest { get; set; } = "";
    public int Rank { get; set; }
    public int Power { get; set; }
    public int Mana { get; set; }
    public string Summary { get; set; } = "";
}

public sealed class Retainer
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Knack { get; set; } = "";
    public int Strength { get; set; }
    public int Combat { get; set; }
    public int Perception { get; set; }
    public int Cost { get; set; }
    public string Role { get; set; } = "";
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public bool Fled { get; set; }
}

public sealed class ArenaNpc
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Monster { get; set; } = "";
    public string ClassName { get; set; } = "";
    public int Level { get; set; }
    public Stats Stats { get; set; } = new();
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int Mana { get; set; }
    public int MaxMana { get; set; }
    public bool HasPotion { get; set; }
    public string PotionKind { get; set; } = "";
    public int PotionPower { get; set; }
    public int GearPower { get; set; }
    public bool Beast { get; set; }
    public List<Spell> Spells { get; set; } = new();
    public int ArmorValue { get; set; }
    public int MagRes { get; set; }
    public int WeaponDamage { get; set; }
    public int AccMod { get; set; }
    public int CritMod { get; set; }
    public int Pen { get; set; }
    public int EvaPen { get; set; }
    /// <summary>
    /// Defaults to "melee" when nothing else is assigned.
    /// </summary>
    public string WeaponClass { get; set; } = "melee";
    /// <summary>
    /// Beasts, and anyone with an empty Name, show Monster, or "A beast" if Monster is empty too. A
    /// named non-beast shows Name, so Beast = true with Name "Orla" and Monster "Wolf" gives
    /// "Wolf".
    /// </summary>
    public string SandName() => Beast || string.IsNullOrEmpty(Name)
        ? (string.IsNullOrEmpty(Monster) ? "A beast" : Monster)
        : Name;

    /// <summary>
    /// " · ClassName" is added only for a named non-beast with a class, giving "Orla · Ranger".
    /// Beasts and unnamed opponents get the bare SandName.
    /// </summary>
    public string SandLine()
    {
        var n = SandName();
        return !Beast && !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(ClassName) ? n + " · " + ClassName : n;
    }
}

/// <summary>A holding with its own boss.</summary>
public sealed class District
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int BossLevel { get; set; }
    public string BossName { get; set; } = "";
    public string BossClass { get; set; } = "";
    public Stats BossStats { get; set; } = new();
    public int BossHp { get; set; }
    /// <summary>
    /// Nullable, so a district can have no controller id at all.
    /// </summary>
    public int? ControllerId { get; set; }
    public string ControllerName { get; set; } = "";
    /// <summary>
    /// Nullable, so a district that has never been taken can carry no timestamp.
    /// </summary>
    public DateTime? LastTakenUtc { get; set; }
}

public sealed class Hunter
{
    public string Name { get; set; } = "";
    public int Power { get; set; }
}

/// <summary>One public line of the news feed.</summary>
public sealed class NewsItem
{
    /// <summary>
    /// Set to the current UTC time when the item is constructed, unless a caller assigns another
    /// value.
    /// </summary>
    public DateTime When { get; set; } = DateTime.UtcNow;
    public string Text { get; set; } = "";
}

/// <summary>A public chat line.</summary>
public sealed class ChatMsg
{
    public DateTime When { get; set; } = DateTime.UtcNow;
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class InboxNote
{
    /// <summary>
    /// Starts false, so a new note counts as unread until something sets it.
    /// </summary>
    public bool Read { get; set; }
    public DateTime When { get; set; } = DateTime.UtcNow;
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>A door in the current chamber.</summary>
public sealed class DungeonDoor
{
    public string Dir { get; set; } = "";
    public int ToIndex { get; set; }
    /// <summary>
    /// Secret and Found are kept separately, so a door can be secret and either still hidden or
    /// already discovered.
    /// </summary>
    public bool Secret { get; set; }
    public bool Found { get; set; }
}
