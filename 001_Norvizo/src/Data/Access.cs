/*
 * Holds the security-level constants and A–Z flag checks that gate menu commands, along with small
 * data shapes for menu access rules, gallery areas and news items. NormalizeFlags turns any flag
 * text into a sorted, duplicate-free uppercase string. HasFlags and MissingFlags both normalize
 * the user's flags and the required flags before comparing them letter by letter.
 */
namespace Norvizo.Data;

public static class Access
{
    public const int Member = 20;
    public const int Moderator = 200;
    public const int CoSysop = 225;
    public const int Admin = 255;

    /// <summary>26 classic flag letters A–Z.</summary>
    public const string AllFlags =  "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Normalize a flags string to sorted A–Z uppercase letters (duplicates removed).
    /// </summary>
    public static string NormalizeFlags(string? raw)
    {
        // Null, empty or blank input yields an empty string, which HasFlags treats as "nothing
        // required".
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var set = new SortedSet<char>();
        foreach (var ch in raw.ToUpperInvariant())
        {
            // Anything outside plain A–Z is dropped after uppercasing, so "cba a1!" normalizes to
            // "ABC".
            if (ch is >= 'A' and <= 'Z')
            {
                set.Add(ch);
            }
        }

        return new string(set.ToArray());
    }

    /// <summary>True when every required flag is present in the user's flags.</summary>
    public static bool HasFlags(string? userFlags, string? required)
    {
        var need = NormalizeFlags(required);
        // An empty requirement passes regardless of the user's flags, even if the user has none.
        if (need.Length == 0)
        {
            return true;
        }

        var have = NormalizeFlags(userFlags);
        foreach (var ch in need)
        {
            if (have.IndexOf(ch) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Which required flags the user is missing (empty if none).</summary>
    public static string MissingFlags(string? userFlags, string? required)
    {
        var need = NormalizeFlags(required);
        var have = NormalizeFlags(userFlags);
        // The result keeps the sorted order of the requirement. For example, user "ca" with
        // required "dcba" gives "BD".
        return new string(need.Where(c => have.IndexOf(c) < 0).ToArray());
    }

    public static readonly (char Key, string Name)[] MenuCommands =
    {
        ('M', "Messages"),
        ('A', "Gallery"),
        ('B', "Bulletins"),
        ('U', "Users"),
        ('T', "Time bank"),
        ('E', "Email"),
        ('C', "Chat"),
        ('N', "News"),
        ('P', "Page sysop"),
        ('F', "Files"),
        ('V', "Vote"),
        ('O', "One-liners"),
        ('K', "Comment"),
        ('D', "Doors")
    };
}

public sealed class MenuAcl
{
    public char Key { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// New entries require Member level (20) unless it is set otherwise.
    /// </summary>
    public int MinSl { get; set; } = Access.Member;
    public bool Enabled { get; set; } = true;
    public string Flags { get; set; } = "";
}

public sealed class GalleryArea
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int MinSl { get; set; }
    public string Flags { get; set; } = "";
}

public sealed class NewsItem
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}
