/*
 * Holds the fixed map the road travels: a small list of places whose ids are "x,y" grid
 * coordinates, each with a name, kind, realm, biome, flavor text and flags for its services. When
 * the type initializes, Link builds a lookup by id and fills each place's north, east, south and
 * west exits from whichever neighbouring coordinates exist. Lookups resolve an id or a place name,
 * falling back to the start when nothing matches, so Get never returns null. Compass and DirWord
 * turn those exits into direction letters and words.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nortazo;

/// <summary>
/// The road's map: places keyed by "x,y", joined north/east/south/west to the place one step away.
/// Tirell is the start; an unknown id resolves to it.
/// </summary>
public static class Atlas
{
    /// <summary>
    /// The id of the first entry, Tirell, and the fallback Resolve returns for anything it cannot
    /// match.
    /// </summary>
    public const string Start = "86,26";

    /// <summary>
    /// Exits are never written by hand: a new place joins the map just by taking coordinates one
    /// step from an existing one. Ids must be unique, because ToDictionary in Link throws on a
    /// duplicate, and that would fail the whole type initializer.
    /// </summary>
    private static readonly Place[] Places =
    {
        P("86,26", "Tirell", "town", "Meronia", "road", "The crown city. The palace that fell 812 years ago still has a garden.", landmark: "tirell", temple: "Posted Court of Salir", inn: true, chapel: true, market: true, potions: true),
        P("86,25", "King's Road", "wild", "Meronia", "road", "Milestones with the crown's mark, most of them sober."),
        P("86,24", "Glaryn", "town", "Meronia", "farm", "A market town that votes for its governor and argues about the count.", temple: "Chapel of Galudric", inn: true, chapel: true),
        P("86,23", "Dragon Teeth", "wild", "Meronia", "mountain", "Cold stone, thin air, old scorch marks."),
        P("87,26", "East Fields", "wild", "Meronia", "farm", "Barley, scarecrows, a dog with opinions."),
        P("88,26", "Old Watchtower", "ruin", "Meronia", "ruin", "The crown's watch left. The stones stayed."),
        P("89,26", "Red Waste", "wild", "Sharinnor", "waste", "Wind and grit. The road is a rumor here."),
        P("90,26", "Sharinnor", "town", "Sharinnor", "waste", "The senate city. Good faiths are not welcome past the gate.", landmark: "sharinnor", market: true, potions: true, inn: true),
        P("85,26", "Westwood", "wild", "Meronia", "forest", "Old oaks and a path that keeps changing its mind."),
        P("84,26", "Glimmerdelve", "town", "Meronia", "forest", "Tinkers' lanes. Lenses and pump-screws in every window.", market: true, inn: true),
        P("86,27", "Salt Marsh", "wild", "Meronia", "swamp", "Reeds to the shoulder. Something moves against the wind."),
        P("86,28", "Orrukhal", "town", "Orrukhal", "road", "A harbor under its own law. The haven-master counts every sail.", temple: "Sailors' Chapel", inn: true, chapel: true, market: true),
        P("86,29", "Grey Sea", "sea", "Orrukhal", "road", "Open water and a ferry that smells of tar."),
        P("88,27", "Canyon Track", "wild", "Na`Ban", "desert", "Red walls and a trail of temple gems nobody admits to."),
        P("88,28", "Na`Ban", "town", "Na`Ban", "desert", "The inherited houses. Devotion is law; coin is a second law.", landmark: "naban", potions: true, inn: true),
    };

    /// <summary>
    /// This has to stay below Places, because static field initializers run in text order; declared
    /// above it, Link would find Places still null.
    /// </summary>
    private static readonly Dictionary<string, Place> ById = Link();

    /// <summary>
    /// A shorthand constructor; every optional service flag defaults to off, and landmark and
    /// temple default to empty strings.
    /// </summary>
    private static Place P(string id, string name, string kind, string realm, string biome, string flavor,
        string landmark = "", string temple = "", bool inn = false, bool chapel = false, bool market = false, bool potions = false) =>
        new() { Id = id, Name = name, Kind = kind, Realm = realm, Biome = biome, Flavor = flavor, Landmark = landmark, Temple = temple, Inn = inn, Chapel = chapel, Market = market, Potions = potions };

    /// <summary>Each place's exits lead to the place one step away in that direction, where there is one.</summary>
    private static Dictionary<string, Place> Link()
    {
        // Link sets the exits on the same Place objects the Places array holds, so ById and Places
        // see identical data.
        var map = Places.ToDictionary(p => p.Id);
        foreach (var p in Places)
        {
            // The parse result is ignored; an id that does not parse leaves x and y at 0, so its
            // neighbours are looked up around 0,0.
            TryParse(p.Id, out var x, out var y);
            // Gives the neighbour's id, or an empty string when no place sits there.
            string At(int dx, int dy) => map.ContainsKey($"{x + dx},{y + dy}") ? $"{x + dx},{y + dy}" : "";
            // North is y - 1 and south is y + 1. For example Glaryn (86,24) gets north Dragon
            // Teeth (86,23) and south King's Road (86,25), while its east, 87,24, is missing and
            // stays "".
            p.N = At(0, -1);
            p.E = At(1, 0);
            p.S = At(0, 1);
            p.W = At(-1, 0);
        }

        return map;
    }

    /// <summary>
    /// Needs exactly two comma-separated integers. Null becomes "" and gives one part, so the
    /// result is false with x and y at 0. int.TryParse accepts surrounding whitespace, so "86, 26"
    /// also parses.
    /// </summary>
    public static bool TryParse(string id, out int x, out int y)
    {
        x = y = 0;
        var parts = (id ?? "").Split(',');
        return parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y);
    }

    /// <summary>A place id, or a place's name, as the id of a place on the map; anything else is the start.</summary>
    public static string Resolve(string id)
    {
        // The id match is exact and case-sensitive; the name match below ignores case and trims,
        // so "glaryn " resolves to "86,24" and "99,99" falls back to Start.
        if (id != null && ById.ContainsKey(id)) return id;
        var named = Places.FirstOrDefault(p => string.Equals(p.Name, id?.Trim(), StringComparison.OrdinalIgnoreCase));
        return named?.Id ?? Start;
    }

    /// <summary>Never null: an unknown id gives the start.</summary>
    public static Place Get(string id) => ById[Resolve(id)];

    /// <summary>The directions ("n", "e", "s", "w") that lead somewhere from this place.</summary>
    public static IEnumerable<string> Compass(Place p) => new[] { "n", "e", "s", "w" }.Where(d => !string.IsNullOrEmpty(p.Exit(d)));

    /// <summary>
    /// Matching ignores case, so "N" gives "north". Any other value comes back unchanged and not
    /// lowercased: "Up" stays "Up", and null gives "".
    /// </summary>
    public static string DirWord(string dir) => (dir ?? "").ToLowerInvariant() switch
    {
        "n" => "north",
        "e" => "east",
        "s" => "south",
        "w" => "west",
        _ => dir ?? "",
    };
}
