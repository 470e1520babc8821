using System.Text;

namespace Norvizo.Session;

/// <summary>
/// The message editor: full screen for ANSI callers, one line at a time for the rest. Returns the
/// text, or "" when the caller aborts.
/// </summary>
public static class TextEditor
{
    const string FullHelp =
        "@X0F  Full-screen editor@CR" +
        "@X07  arrows, Home/End, PgUp/PgDn move   Enter splits a line   Backspace/Del erase@CR" +
        "@X07  ^S or ^Z save   ^A or ESC ESC abort   ^K kill to end of line   ^Y kill line@CR" +
        "@X07  ^N insert a line   ^G this help";

    const string LineHelp =
        "@X0F  Line editor@X07: type a line and press Enter. @X0F/S@X07 saves, @X0F/A@X07 aborts, @X0F/H@X07 help.";

    public static Task<string> RunAsync(AnsiIo io, string? seed, int maxLines, int wrapCol, CancellationToken ct)
    {
        // CRLF becomes LF and each line gets its own builder. A null seed gives one empty line, so
        // the list never starts empty.
        var lines = (seed ?? "").Replace("\r\n", "\n").Split('\n').Select(l => new StringBuilder(l)).ToList();
        // Drops the empty line left by a trailing newline, but never the only line.
        if (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // A session with no user is treated as ANSI.
        return (io.User?.Ansi ?? true)
            ? new FullScreen(io, lines, Math.Max(1, maxLines), Math.Max(10, wrapCol)).RunAsync(ct)
            : LineEditorAsync(io, lines, Math.Max(1, maxLines), Math.Max(10, wrapCol), ct);
    }

    static string Join(List<StringBuilder> lines)
    {
        // Trailing spaces and trailing blank lines are dropped, so an all-blank message joins to
        // "".
        var all = lines.Select(l => l.ToString().TrimEnd()).ToList();
        while (all.Count > 0 && all[^1].Length == 0) all.RemoveAt(all.Count - 1);
        return string.Join("\n", all);
    }

    static async Task<string> LineEditorAsync(AnsiIo io, List<StringBuilder> lines, int maxLines, int wrapCol, CancellationToken ct)
    {
        // An empty seed starts from zero lines so numbering begins at 1.
        if (lines.Count == 1 && lines[0].Length == 0) lines.Clear();
        await io.WriteLineAsync(LineHelp, ct);
        for (var i = 0; i < lines.Count; i++) await io.WriteLineAsync($"{i + 1,2}: {lines[i]}", ct);
        while (true)
        {
            await io.WriteAsync($"{lines.Count + 1,2}: ", ct);
            var line = await io.ReadLineAsync(wrapCol, false, ct);
            // Commands match after trimming, in any case. Every other line, blank included, is
            // added as text.
            switch (line.Trim().ToUpperInvariant())
            {
                case "/S": return Join(lines);
                case "/A": return "";
                case "/H": await io.WriteLineAsync(LineHelp, ct); continue;
            }
            // When the message is full the typed line is dropped, but /S, /A and /H still work.
            if (lines.Count >= maxLines) { await io.WriteLineAsync($"@X0C  The message is full ({maxLines} lines). /S saves.", ct); continue; }
            lines.Add(new StringBuilder(line));
        }
    }

    sealed class FullScreen(AnsiIo io, List<StringBuilder> lines, int maxLines, int wrapCol)
    {
        /// <summary>
        /// Screen row 1 is the header and row 2 the rule, so text starts on row 3.
        /// </summary>
        const int Top = 3;
        int _row, _col, _scroll;

        /// <summary>
        /// At least 4 text rows, even on a short terminal.
        /// </summary>
        int Visible => Math.Max(4, io.Height - Top);
        StringBuilder Line => lines[_row];

        public async Task<string> RunAsync(CancellationToken ct)
        {
            await RedrawAsync(ct);
            while (true)
            {
                var k = await io.ReadStrokeAsync(ct);
                var full = false;
                switch (k.Kind)
                {
                    case StrokeKind.Save: return Join(lines);
                    case StrokeKind.Abort:
                        // Moves below the text area so later output does not overwrite it.
                        await io.WriteAsync($"\x1b[{Top + Visible};1H\r\n", ct);
                        return "";
                    case StrokeKind.Help:
                        await io.ClearAsync(ct);
                        await io.WriteLineAsync(FullHelp, ct);
                        await io.PauseAsync(ct);
                        full = true;
                        break;
                    case StrokeKind.Char:
                        if (_col > Line.Length) _col = Line.Length;
                        Line.Insert(_col++, k.Char);
                        // Typing past wrapCol wraps and repaints. Otherwise only this line is
                        // redrawn, and since the row is unchanged the scroll check is skipped.
                        if (Line.Length > wrapCol) full = Wrap();
                        else { await DrawLineAsync(_row, ct); continue; }
                        break;
                    case StrokeKind.Tab:
                        continue;
                    case StrokeKind.Enter:
                        if (lines.Count >= maxLines) continue;
                        // Enter splits at the cursor: the tail moves to a new line below and the
                        // cursor goes to its start.
                        var tail = Line.ToString(_col, Line.Length - _col);
                        Line.Remove(_col, Line.Length - _col);
                        lines.Insert(++_row, new StringBuilder(tail));
                        _col = 0;
                        full = true;
                        break;
                    case StrokeKind.Backspace:
                        if (_col > 0) { Line.Remove(--_col, 1); await DrawLineAsync(_row, ct); continue; }
                        if (_row == 0) continue;
                        // At column 0, Backspace joins this line onto the previous one and leaves
                        // the cursor where they meet.
                        _col = lines[_row - 1].Length;
                        lines[_row - 1].Append(Line);
                        lines.RemoveAt(_row--);
                        full = true;
                        break;
                    case StrokeKind.Delete:
                        if (_col < Line.Length) { Line.Remove(_col, 1); await DrawLineAsync(_row, ct); continue; }
                        if (_row + 1 >= lines.Count) continue;
                        Line.Append(lines[_row + 1]);
                        lines.RemoveAt(_row + 1);
                        full = true;
                        break;
                    case StrokeKind.KillEol:
                        // Relies on _col never exceeding the line length between strokes, which
                        // the clamp after the switch keeps.
                        Line.Remove(_col, Line.Length - _col);
                        await DrawLineAsync(_row, ct);
                        continue;
                    case StrokeKind.KillLine:
                        // The last remaining line is emptied rather than removed, so lines is
                        // never empty.
                        if (lines.Count == 1) Line.Clear(); else lines.RemoveAt(_row);
                        _row = Math.Min(_row, lines.Count - 1);
                        _col = 0;
                        full = true;
                        break;
                    case StrokeKind.InsertLine:
                        if (lines.Count >= maxLines) continue;
                        lines.Insert(_row, new StringBuilder());
                        _col = 0;
                        full = true;
                        break;
                    case StrokeKind.Up: _row = Math.Max(0, _row - 1); break;
                    case StrokeKind.Down: _row = Math.Min(lines.Count - 1, _row + 1); break;
                    case StrokeKind.Left:
                        if (_col > 0) _col--;
                        else if (_row > 0) { _row--; _col = lines[_row].Length; }
                        break;
                    case StrokeKind.Right:
                        if (_col < Line.Length) _col++;
                        else if (_row + 1 < lines.Count) { _row++; _col = 0; }
                        break;
                    case StrokeKind.Home: _col = 0; break;
                    case StrokeKind.End: _col = Line.Length; break;
                    case StrokeKind.PageUp: _row = Math.Max(0, _row - Visible); break;
                    case StrokeKind.PageDown: _row = Math.Min(lines.Count - 1, _row + Visible); break;
                    default: continue;
                }
                // Up, Down and page moves can land past the end of a shorter line.
                _col = Math.Min(_col, Line.Length);
                if (_row < _scroll) { _scroll = _row; full = true; }
                // Keeps the cursor row in view: with 20 visible rows and _row 25, _scroll becomes
                // 6.
                if (_row >= _scroll + Visible) { _scroll = _row - Visible + 1; full = true; }
                if (full) await RedrawAsync(ct); else await PlaceAsync(ct);
            }
        }

        /// <summary>Moves the words past wrapCol to a new line below. False when the message is full.</summary>
        bool Wrap()
        {
            var text = Line.ToString();
            // Looks back for a space from wrapCol. With wrapCol 10, "hello world" cuts at 5:
            // "hello" stays, "world" moves down, and a cursor at 11 lands at column 5 of the new
            // line.
            var cut = text.LastIndexOf(' ', Math.Min(wrapCol, text.Length - 1));
            // With no usable space, cut hard at wrapCol.
            if (cut <= 0) cut = wrapCol;
            // When the message is full, take back the character just typed.
            if (lines.Count >= maxLines) { Line.Remove(--_col, 1); return true; }
            var rest = text[cut..].TrimStart();
            Line.Remove(cut, text.Length - cut);
            lines.Insert(_row + 1, new StringBuilder(rest));
            if (_col > cut) { _row++; _col = Math.Max(0, _col - (text.Length - rest.Length)); }
            return true;
        }

        /// <summary>
        /// ANSI positions are 1-based, hence _col + 1. Rows are offset by Top and the scroll.
        /// </summary>
        Task PlaceAsync(CancellationToken ct) =>
            io.PaintAsync($"\x1b[{Top + _row - _scroll};{_col + 1}H", ct);

        async Task DrawLineAsync(int row, CancellationToken ct)
        {
            // Erase to end of line so a shorter line leaves no old characters behind.
            await io.PaintAsync($"\x1b[{Top + row - _scroll};1H@X07{lines[row]}\x1b[K", ct);
            await PlaceAsync(ct);
        }

        async Task RedrawAsync(CancellationToken ct)
        {
            await io.ClearAsync(ct);
            await io.PaintAsync($"@X0F  Editor @X08» @X07{lines.Count}/{maxLines} lines   @X0B^S@X08 save  @X0B^A@X08 abort  @X0B^G@X08 help\r\n@X08{new string('─', Math.Min(79, io.Width - 1))}", ct);
            for (var i = 0; i < Visible && _scroll + i < lines.Count; i++)
                await io.PaintAsync($"\x1b[{Top + i};1H@X07{lines[_scroll + i]}\x1b[K", ct);
            await PlaceAsync(ct);
        }
    }
}
