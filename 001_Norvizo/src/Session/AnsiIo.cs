/*
 * Wraps a byte pipe as the session's terminal. Outgoing text passes through pipe-code and MCI
 * expansion and gets CRLF line ends. Unless the user has ANSI off, each write also ends with an
 * attribute reset. Incoming bytes are decoded into Stroke values, with CR/LF pairs, control keys
 * and ESC sequences mapped to editing kinds. ReadKeyAsync, ReadLineAsync, YesNoAsync and
 * PauseAsync all read through ReadStrokeAsync, so they share its CR/LF state and LastInputUtc
 * stamp. LinesSincePause is the shared paging counter: WriteAsync adds to it, ClearAsync and
 * PauseAsync zero it, and MoreAsync compares it to the page length.
 */
using System.Text;
using Norvizo.Data;
using Norvizo.Host;
using Norvizo.Options;

namespace Norvizo.Session;

/// <summary>
/// The terminal as the session sees it. Output has pipe and MCI codes
/// expanded inline; input is read byte-wise and decoded into editing
/// strokes.
/// </summary>
public sealed class AnsiIo : Norvizo.Sdk.IDoorTerminal
{
    readonly IBbsPipe _sock;
    readonly BbsOptions _opt;
    /// <summary>
    /// Set after a CR so that the LF of a CRLF pair is swallowed on the next read; it is a field
    /// because the pair can be split across two ReadStrokeAsync calls.
    /// </summary>
    bool _eatLf;

    public AnsiIo(IBbsPipe sock, BbsOptions opt) { _sock = sock; _opt = opt; }

    public User? User { get; set; }
    public int Node { get; set; }
    public int Width => _sock.Width;
    public int Height => _sock.Height;
    public string Status { get; set; } = "logon";
    public string Ip { get; set; } = "";
    /// <summary>
    /// Fixed when the object is built; TimeLeft counts this session's minutes from this moment.
    /// </summary>
    public DateTime ConnectedUtc { get; } = DateTime.UtcNow;
    /// <summary>
    /// Stamped on each byte ReadStrokeAsync reads; the bytes after an ESC, read in ReadEscapeAsync,
    /// do not update it.
    /// </summary>
    public DateTime LastInputUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// MCI substitutions available anywhere a pipe code appears.
    /// </summary>
    public string Mci(string key) => key switch
    {
        "PA" => "",
        "CS" => User?.Calls.ToString() ?? "0",
        "CC" => User?.Credits.ToString() ?? "0",
        "CR" => "\r\n",
        "CL" => "\x1b[2J\x1b[H",
        "BN" => _opt.BoardName,
        "SN" => _opt.SysopName,
        "DT" => DateTime.Now.ToString("yyyy-MM-dd"),
        "TI" => DateTime.Now.ToString("HH:mm"),
        "LN" => User?.Location ?? _opt.Location,
        "UN" => User?.Handle ?? "Guest",
        "ND" => Node.ToString(),
        "SL" => (User?.Security ?? 0).ToString(),
        "TL" => TimeLeft().ToString(),
        _ => "",
    };

    /// <summary>
    /// Returns the minutes left today. A guest gets DailyMinutes and Access.Admin or above gets
    /// 999. Anyone else gets the allowance plus TimeBank minus minutes used, floored at 0. Example:
    /// 60 daily, 10 banked, 20 used earlier and 15 minutes into this call gives 70 - 35 = 35.
    /// </summary>
    public int TimeLeft()
    {
        if (User is null) return _opt.DailyMinutes;
        if (User.Security >= Access.Admin) return 999;
        // The int cast truncates this session's minutes, so 14.9 minutes counts as 14.
        int used = (int)(DateTime.UtcNow - ConnectedUtc).TotalMinutes + User.MinutesToday;
        return Math.Max(0, _opt.DailyMinutes + User.TimeBank - used);
    }

    /// <summary>
    /// Expansion always runs so MCI values are filled in; with ANSI off the result then goes
    /// through Terminal.Pipe.Strip. Example of the line-end step: "a\nb" becomes "a\r\nb", while
    /// "a\r\nb" first becomes "a\r\r\nb" and is then folded back to "a\r\nb".
    /// </summary>
    string Paint(string text)
    {
        text = (User?.Ansi ?? true) ? Terminal.Pipe.Expand(text, Mci)
                                    : Terminal.Pipe.Strip(Terminal.Pipe.Expand(text, Mci));
        // Lone LFs leave the column where it was - the classic staircase.
        // Send CRLF; text that already has CRLF is not doubled.
        return text.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
    }

    public async Task WriteAsync(string text, CancellationToken ct = default)
    {
        text = Paint(text);
        // Each write ends with an attribute reset (ANSI callers only) so colour never carries into
        // the next write. Lines are counted from the painted text, where each CRLF holds one LF.
        await _sock.WriteAsync(text + ((User?.Ansi ?? true) ? "\x1b[0m" : ""), ct);
        LinesSincePause += text.Count(c => c == '\n');
    }

    /// <summary>
    /// Same expansion as WriteAsync, but no attribute reset is appended and LinesSincePause is left
    /// unchanged.
    /// </summary>
    public Task PaintAsync(string text, CancellationToken ct = default)
        => _sock.WriteAsync(Paint(text), ct);

    public Task WriteLineAsync(string text = "", CancellationToken ct = default)
        => WriteAsync(text + "\r\n", ct);

    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Zeroed first because a cleared screen starts a fresh page; the clear sequence goes
        // through Paint and gets none of the reset suffix WriteAsync adds.
        LinesSincePause = 0;
        await _sock.WriteAsync(Paint("\x1b[2J\x1b[H"), ct);
    }

    // ------------------------------------------------------------------
    //  Keys
    // ------------------------------------------------------------------

    public async Task<Stroke> ReadStrokeAsync(CancellationToken ct = default)
    {
        while (true)
        {
            int b = await _sock.ReadByteAsync(ct);
            // A negative value is the pipe's end of input and ends the session as a hangup.
            if (b < 0) throw new HangupException();
            LastInputUtc = DateTime.UtcNow;
            // Only the LF right after a CR is dropped, and a lone LF is still Enter, so CR, LF and
            // CRLF each give exactly one Enter.
            if (b == '\n' && _eatLf) { _eatLf = false; continue; }
            // Any byte other than CR, ESC included, clears the pending LF skip.
            _eatLf = b == '\r';
            switch (b)
            {
                case '\n': return new Stroke(StrokeKind.Enter, '\0');
                case '\r':  return new Stroke(StrokeKind.Enter, '\0');
                case 0x03:  throw new HangupException();            // ^C
                case 0x08 or 0x7f: return new Stroke(StrokeKind.Backspace, '\0');
                case 0x09:  return new Stroke(StrokeKind.Tab, '\0');
                case 0x01:  return new Stroke(StrokeKind.Abort, '\0');  // ^A
                case 0x13 or 0x1a: return new Stroke(StrokeKind.Save, '\0');  // ^S ^Z
                case 0x0b:  return new Stroke(StrokeKind.KillEol, '\0');  // ^K
                case 0x19:  return new Stroke(StrokeKind.KillLine, '\0'); // ^Y
                case 0x0e:  return new Stroke(StrokeKind.InsertLine, '\0'); // ^N
                case 0x07:  return new Stroke(StrokeKind.Help, '\0');  // ^G
                // ANSI cursor keys (ESC [ ...) and application mode
                // (ESC O H/F).
                case 0x1b:  return await ReadEscapeAsync(ct);
            }
            // Control bytes below 32 with no case above land here, are dropped, and the loop reads
            // on.
            if (b >= 32)
            {
                // CP437 on the wire. ASCII passes through.
                var ch = Terminal.Cp437.GetString(new[] { (byte)b }, 0, 1)[0];
                return new Stroke(StrokeKind.Char, ch);
            }
        }
    }

    async Task<Stroke> ReadEscapeAsync(CancellationToken ct)
    {
        int b = await _sock.ReadByteAsync(ct);
        if (b < 0) throw new HangupException();
        // Two ESC bytes in a row give Abort, the same stroke as ^A.
        if (b == 0x1b) return new Stroke(StrokeKind.Abort, '\0');   // ESC ESC
        if (b == 'O')
        {
            int c = await _sock.ReadByteAsync(ct);
            if (c < 0) throw new HangupException();
            return (char)c switch
            {
                'H' => new Stroke(StrokeKind.Home,  '\0'),
                'F' => new Stroke(StrokeKind.End,   '\0'),
                _   => new Stroke(StrokeKind.Ignore, '\0'),
            };
        }
        // An ESC followed by anything but O or [ yields Ignore, and that second byte is consumed.
        if (b != '[') return new Stroke(StrokeKind.Ignore, '\0');
        var seq = new StringBuilder();
        int final;
        while (true)
        {
            int c = await _sock.ReadByteAsync(ct);
            if (c < 0) throw new HangupException();
            // Bytes 0x40 to 0x7E end a CSI sequence; everything before them is collected as
            // parameter text.
            if (c >= 0x40 && c <= 0x7e) { final = c; break; }       // terminator
            // Only the leading parameter is used; longer runs are read
            // through to the terminator but not kept.
            if (seq.Length < MaxCsiParams) seq.Append((char)c);
        }
        // Example: ESC [ 5 ~ gives parts {"5"} and PageUp; ESC [ 1 ; 5 A ends in A and gives Up,
        // with its parameters unused.
        var parts = seq.ToString().Split(';');
        return (char)final switch
        {
            'A' => new Stroke(StrokeKind.Up,    '\0'),
            'B' => new Stroke(StrokeKind.Down,  '\0'),
            'C' => new Stroke(StrokeKind.Right, '\0'),
            'D' => new Stroke(StrokeKind.Left,  '\0'),
            'H' => new Stroke(StrokeKind.Home,  '\0'),
            'F' => new Stroke(StrokeKind.End,   '\0'),
            '~' => Param(parts, 0) switch
            {
                1 or 7 => new Stroke(StrokeKind.Home,     '\0'),
                2      => new Stroke(StrokeKind.Ignore,   '\0'),  // insert
                3      => new Stroke(StrokeKind.Delete,   '\0'),
                4 or 8 => new Stroke(StrokeKind.End,      '\0'),
                5      => new Stroke(StrokeKind.PageUp,   '\0'),
                6      => new Stroke(StrokeKind.PageDown, '\0'),
                _      => new Stroke(StrokeKind.Ignore,   '\0'),
            },
            _ => new Stroke(StrokeKind.Ignore, '\0'),
        };
    }

    /// <summary>
    /// Caps the parameter characters buffered per CSI sequence, so the StringBuilder stays bounded
    /// however long the sequence runs.
    /// </summary>
    const int MaxCsiParams = 32;

    /// <summary>
    /// Missing or non-numeric entries read as 0, so ESC [ ~ maps to Ignore.
    /// </summary>
    static int Param(string[] parts, int i)
        => i < parts.Length && int.TryParse(parts[i], out var n) ? n : 0;

    // ------------------------------------------------------------------
    //  Higher level prompts.
    //
    //  ReadKeyAsync returns a single keystroke: characters, CR and BS
    //  pass through; cursor, page and control editing keys are skipped.
    // ------------------------------------------------------------------

    public async Task<char> ReadKeyAsync(CancellationToken ct = default)
    {
        // ReadStrokeAsync already drops unhandled control bytes, so the caller only ever sees a
        // printable char, CR or BS; ^C still escapes as HangupException.
        while (true)
        {
            var k = await ReadStrokeAsync(ct);
            switch (k.Kind)
            {
                case StrokeKind.Char:      return k.Char;
                case StrokeKind.Enter:     return '\r';
                case StrokeKind.Backspace: return '\x08';
                case StrokeKind.Delete:
                case StrokeKind.Left:
                case StrokeKind.Right:
                case StrokeKind.Up:
                case StrokeKind.Down:
                case StrokeKind.Home:
                case StrokeKind.End:
                case StrokeKind.PageUp:
                case StrokeKind.PageDown:
                case StrokeKind.Tab:
                case StrokeKind.Save:
                case StrokeKind.Abort:
                case StrokeKind.KillEol:
                case StrokeKind.KillLine:
                case StrokeKind.InsertLine:
                case StrokeKind.Help:
                case StrokeKind.Ignore:    continue;
            }
        }
    }

    /// <summary>
    /// Edits one line in place, with buf as the text and cur as the cursor index from 0 to
    /// buf.Length; the terminal cursor is kept in step by writing characters and backspaces.
    /// </summary>
    public async Task<string> ReadLineAsync(int max = 80, bool password = false,
                                            CancellationToken ct = default)
    {
        var buf = new StringBuilder();
        int cur = 0;

        // Redraw the tail after the cursor then restore position - for
        // in-line inserts and deletes.
        async Task Redraw(bool pad)
        {
            // Example: with buf "acd", cur 1 and pad true, it writes "cd " then three backspaces.
            // That blanks the stale last cell and leaves the cursor back on the c.
            var tail   = buf.ToString(cur, buf.Length - cur);
            var shown  = password ? new string('*', tail.Length) : tail;
            await _sock.WriteAsync(shown + (pad ? " " : "")
                                   + new string('\b', tail.Length + (pad ? 1 : 0)), ct);
        }

        while (true)
        {
            var k = await ReadStrokeAsync(ct);
            switch (k.Kind)
            {
                // Once buf holds max characters no case matches a Char stroke, so further typing
                // is dropped without echo.
                case StrokeKind.Char when buf.Length < max:
                    if (k.Char >= ' ')
                    {
                        buf.Insert(cur, k.Char);
                        await _sock.WriteAsync(password ? "*" : k.Char.ToString(), ct);
                        cur++;
                        // Inserting mid-line repaints the shifted tail so the screen matches buf.
                        if (cur < buf.Length) await Redraw(false);
                    }
                    break;

                case StrokeKind.Backspace:
                    if (cur == 0) break;
                    // The cursor steps back one cell, then Redraw(true) shifts the tail left and
                    // blanks the freed cell.
                    buf.Remove(--cur, 1);
                    await _sock.WriteAsync("\b", ct);
                    await Redraw(true);
                    break;

                case StrokeKind.Delete:
                    // In password mode cur always sits at the end of buf, so Delete removes
                    // nothing there.
                    if (cur >= buf.Length) break;
                    buf.Remove(cur, 1);
                    await Redraw(true);
                    break;

                case StrokeKind.Left:
                    // Cursor keys do nothing for passwords, which keeps cur at the end of buf so
                    // edits only happen there.
                    if (!password && cur > 0) { cur--; await _sock.WriteAsync("\b", ct); }
                    break;

                case StrokeKind.Right:
                    if (!password && cur < buf.Length)
                        { await _sock.WriteAsync(buf[cur].ToString(), ct); cur++; }
                    break;

                case StrokeKind.Home:
                    if (!password && cur > 0)
                        { await _sock.WriteAsync(new string('\b', cur), ct); cur = 0; }
                    break;

                case StrokeKind.End:
                    if (!password && cur < buf.Length)
                    {
                        await _sock.WriteAsync(buf.ToString(cur, buf.Length - cur), ct);
                        cur = buf.Length;
                    }
                    break;

                case StrokeKind.Enter:
                    // WriteAsync is used so the newline counts toward LinesSincePause and
                    // attributes are reset.
                    await WriteAsync("\r\n", ct);
                    return buf.ToString();

                case StrokeKind.Abort:
                    // Abort discards whatever was typed and returns an empty string.
                    await WriteAsync("\r\n", ct);
                    return "";
            }
        }
    }

    public async Task<bool> YesNoAsync(string prompt, bool defaultYes = true,
                                       CancellationToken ct = default)
    {
        await WriteAsync($"@X0B{prompt} @X08(@X0B{(defaultYes ? "Y" : "y")}/@X0B{(defaultYes ? "n" : "N")}@X08)@X07 ", ct);
        var c = char.ToUpperInvariant(await ReadKeyAsync(ct));
        if (c is not ('Y' or 'N' or '\r')) await WriteAsync(c.ToString(), ct);
        await WriteLineAsync(ct: default);
        // Enter takes the default, Y gives true and any other key false. Example: with defaultYes
        // false, both Enter and a typed Q return false.
        return c == '\r' ? defaultYes : c == 'Y';
    }

    public async Task PauseAsync(CancellationToken ct = default)
    {
        await WriteAsync("@X08[@X0Dpause@X08]@X07 ", ct);
        await ReadKeyAsync(ct);
        await WriteLineAsync(ct: default);
        // Zeroed after the trailing newline, so the prompt's own line does not count toward the
        // next page.
        LinesSincePause = 0;
    }

    /// <summary>Lines written since the last pause; paging pauses every screenful.</summary>
    public int LinesSincePause { get; set; }
    public async Task MoreAsync(CancellationToken ct = default)
    {
        // Page length is the user's ScreenLength when positive, else the pipe height. The pause
        // comes two lines short of it, but never below 8, so 25 gives 23 and 5 gives 8.
        int page = User?.ScreenLength is > 0 and var n ? n : Height;
        if (LinesSincePause >= Math.Max(8, page - 2)) await PauseAsync(ct);
    }

    /// <summary>
    /// Defaults are 200 lines and wrap column 79; all three overloads hand off to
    /// TextEditor.RunAsync.
    /// </summary>
    public Task<string> ReadMultilineAsync(CancellationToken ct = default)
        => TextEditor.RunAsync(this, seed: null, maxLines: 200, wrapCol: 79, ct);
    public Task<string> ReadMultilineAsync(string seed, CancellationToken ct = default)
        => TextEditor.RunAsync(this, seed, maxLines: 200, wrapCol: 79, ct);
    public Task<string> ReadMultilineAsync(string seed, int maxLines, int wrapCol,
                                            CancellationToken ct = default)
        => TextEditor.RunAsync(this, seed, maxLines, wrapCol, ct);

    /// <summary>
    /// Print a long body line by line, pausing every screenful.
    /// </summary>
    public async Task PrintWrappedAsync(string body, CancellationToken ct = default)
    {
        // CRLF is folded to LF before splitting, so no CR is left at the end of a line. Each line
        // gets an @X07 prefix and a MoreAsync check after it.
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
        {
            await WriteLineAsync("@X07" + line, ct);
            await MoreAsync(ct);
        }
    }
}

/// <summary>
/// Thrown by the reading methods on ^C or when the pipe returns a negative byte, including partway
/// through an escape sequence.
/// </summary>
public sealed class HangupException : Exception { }
