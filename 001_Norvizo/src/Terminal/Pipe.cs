using System.Text;
using System.Text.RegularExpressions;

namespace Norvizo.Terminal;

/// <summary>
/// Screen codes: "@Xbf" sets colour (b background, f foreground, PC hex digits), "@XX" and "~XX"
/// (two capital letters) are MCI tokens replaced by their values.
/// </summary>
public static class Pipe
{
    /// <summary>PC colour number to ANSI colour number.</summary>
    static readonly int[] Ansi = { 0, 4, 2, 6, 1, 5, 3, 7 };

    static readonly Regex Codes = new(@"@X([0-9A-Fa-f])([0-9A-Fa-f])|[@~]([A-Z]{2})", RegexOptions.Compiled);
    static readonly Regex Sgr = new(@"\x1b\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);

    public static string Expand(string text, Func<string, string> mci)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Codes.Replace(text, m => m.Groups[1].Success
            ? Colour(Convert.ToInt32(m.Groups[1].Value, 16), Convert.ToInt32(m.Groups[2].Value, 16))
            : mci(m.Groups[3].Value));
    }

    static string Colour(int bg, int fg)
    {
        var sb = new StringBuilder("\x1b[0;");
        if (fg >= 8) sb.Append("1;");
        if (bg >= 8) sb.Append("5;");
        sb.Append(30 + Ansi[fg & 7]).Append(';').Append(40 + Ansi[bg & 7]).Append('m');
        return sb.ToString();
    }

    /// <summary>Removes ANSI escape sequences, for callers with ANSI off.</summary>
    public static string Strip(string text) => string.IsNullOrEmpty(text) ? "" : Sgr.Replace(text, "");
}
