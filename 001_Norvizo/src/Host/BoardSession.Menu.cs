/*
 * Carries the main menu's simpler commands: paged lists, bulletins and news, the one-liner wall,
 * and the BBS list with voting. It also covers polls, the time bank, comments to the sysop,
 * settings and the expert toggle. Most screens print through ListLinesAsync for paging, read and
 * write data through Db, and save the caller's record with Db.SaveUser after changing it. Numbers
 * are read with AskNumberAsync and checked against the shown list or a range before use.
 */
using Norvizo.Data;
using Norvizo.Terminal;

namespace Norvizo.Host;

/// <summary>The main menu's own commands.</summary>
public sealed partial class BoardSession
{
    private async Task ListLinesAsync(string header, IEnumerable<string> lines, CancellationToken ct)
    {
        await _io.WriteLineAsync("@CR@X0F" + header, ct);
        // Reset after the header so MoreAsync counts the listed lines from here, not lines printed
        // earlier.
        _io.LinesSincePause = 0;
        foreach (var line in lines)
        {
            await _io.WriteLineAsync(line, ct);
            await _io.MoreAsync(ct);
        }
    }

    /// <summary>Bulletins and news: a numbered list, then one read in full.</summary>
    private async Task ReadItemsAsync(string what, List<(int Id, string Title, DateTime When, string Body)> items, CancellationToken ct)
    {
        Status(what.ToLowerInvariant());
        await ListLinesAsync($"  {what}", items.Select(i => $"@X0B{i.Id,4}  @X0F{i.Title,-40} @X08{i.When:yyyy-MM-dd}"), ct);
        if (items.Count == 0)
        {
            await _io.WriteLineAsync("@X08  Nothing here yet.", ct);
            return;
        }

        // Matches by bulletin or news id, not by list position.
        var n = await AskNumberAsync("Read # @X08(Enter to skip)", ct);
        // A value tuple is never null, so a miss yields the default tuple, whose Title is null;
        // the next test checks exactly that.
        var item = items.FirstOrDefault(i => i.Id == n);
        if (item.Title is not null)
        {
            await _io.ClearAsync(ct);
            await _io.WriteLineAsync($"@X0E{item.Title}  @X08{item.When:yyyy-MM-dd}", ct);
            await _io.PrintWrappedAsync(item.Body, ct);
        }
    }

    private Task BulletinsAsync(CancellationToken ct) =>
        ReadItemsAsync("Bulletins", Db.Bulletins().Select(b => (b.Id, b.Title, b.CreatedUtc, b.Body)).ToList(), ct);

    private Task NewsAsync(CancellationToken ct) =>
        ReadItemsAsync("News", Db.NewsList().Select(n => (n.Id, n.Title, n.CreatedUtc, n.Body)).ToList(), ct);

    private async Task OneLinersAsync(CancellationToken ct)
    {
        Status("one-liners");
        await ListLinesAsync("  The wall", Db.OneLiners().Select(o => $"@X0B{o.Handle,-16} @X07{o.Text}"), ct);
        if (!await _io.YesNoAsync("Add a line?", false, ct))
        {
            return;
        }

        var text = await AskAsync("Say", ct, 70);
        if (text.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  An empty line is not added.", ct);
            return;
        }

        Db.AddOneLiner(Me.Handle, text);
        await _io.WriteLineAsync("@X0A  On the wall.", ct);
    }

    /// <summary>
    /// Times are stored in UTC and shown in the host's local time zone.
    /// </summary>
    private Task LastCallersAsync(CancellationToken ct) =>
        ListLinesAsync("  Last callers", Db.LastCallers().Select(l => $"@X0B{l.Handle,-16} @X07{l.Location,-20} @X08node {l.Node,-3} {l.OnUtc.ToLocalTime():yyyy-MM-dd HH:mm}"), ct);

    private Task WhosOnAsync(CancellationToken ct) =>
        ListLinesAsync("  Node  Handle           Status", _rt.Nodes.All().Select(n => $"@X0B{n.Node,6}  @X0F{n.Handle,-16} @X07{n.Status}"), ct);

    private Task UsersAsync(CancellationToken ct) =>
        ListLinesAsync("  Handle           Location             Calls  Last on",
            Db.AllUsers().Select(u => $"@X0B  {u.Handle,-16} @X07{u.Location,-20} {u.Calls,5}  @X08{u.LastOnUtc:yyyy-MM-dd}"), ct);

    private Task StatsAsync(CancellationToken ct) =>
        ListLinesAsync($"  {Me.Handle}", new[]
        {
            $"@X08  calls     @X0F{Me.Calls,-8} @X08posts     @X0F{Me.Posts}",
            $"@X08  uploads   @X0F{Me.Uploads,-8} @X08downloads @X0F{Me.Downloads}",
            $"@X08  credits   @X0F{Me.Credits,-8} @X08time left @X0F{_io.TimeLeft()}m @X08bank @X0F{Me.TimeBank}m",
            $"@X08  security  @X0F{Me.Security,-8} @X08flags     @X0F{Me.Flags}",
            $"@X08  first on  @X0F{Me.FirstOnUtc:yyyy-MM-dd}   @X08last on @X0F{Me.LastOnUtc:yyyy-MM-dd HH:mm}"
        }, ct);

    private async Task InterBbsAsync(CancellationToken ct)
    {
        while (true)
        {
            Status("bbs list");
            var list = Db.BbsList();
            await ListLinesAsync("  #   Board                    Address                  Sysop         Votes",
                list.Select(e => $"@X0B{e.Id,3}  @X0F{e.Name,-24} @X07{e.Address,-24} {e.Sysop,-13} @X0E{e.Votes}"), ct);
            await _io.WriteAsync("@CR@X0B[A]@X07dd @X0B[V]@X07ote @X0B[Q]@X07uit@X08: @X07", ct);
            switch (await ReadCommandAsync(ct))
            {
                case 'A':
                    var name = await AskAsync("Board name", ct, 40);
                    // An empty name skips the address prompt, so either missing field gives the
                    // same message.
                    var address = name.Length == 0 ? "" : await AskAsync("Address", ct, 60);
                    if (address.Length == 0)
                    {
                        await _io.WriteLineAsync("@X0C  A board needs a name and an address.", ct);
                        break;
                    }

                    // The remaining prompts run inside the initializer, in order, only after the
                    // name and address have passed; Phone is not asked.
                    Db.AddBbs(new BbsEntry
                    {
                        Name = name, Address = address, Sysop = await AskAsync("Sysop", ct, 30),
                        Software = await AskAsync("Software", ct, 30), Location = await AskAsync("Location", ct, 40),
                        AddedBy = Me.Handle
                    });
                    await _io.WriteLineAsync("@X0A  Added.", ct);
                    break;
                case 'V':
                    var n = await AskNumberAsync("Vote for #", ct);
                    // The id must be one on the list shown, which was read at the top of this
                    // pass.
                    if (list.All(e => e.Id != n))
                    {
                        await _io.WriteLineAsync("@X0C  No such board.", ct);
                    }
                    else
                    {
                        // VoteBbs returns false for a second vote by the same user.
                        await _io.WriteLineAsync(Db.VoteBbs(n, Me.Id) ? "@X0A  Vote counted." : "@X0C  You have voted for that board already.", ct);
                    }

                    break;
                // Any key other than A or V, not only Q, leaves the list.
                default:
                    return;
            }

            await _io.PauseAsync(ct);
        }
    }

    private async Task VoteAsync(CancellationToken ct)
    {
        Status("voting booth");
        var polls = Db.Polls();
        await ListLinesAsync("  Polls", polls.Select(p => $"@X0B{p.Id,4}  @X0F{p.Question}{(p.Closed ? " @X08(closed)" : "")}"), ct);
        var n = await AskNumberAsync("Poll #", ct);
        // A number not on the list returns silently.
        var poll = polls.FirstOrDefault(p => p.Id == n);
        if (poll is null)
        {
            return;
        }

        // A closed poll skips voting and goes straight to the totals.
        if (!poll.Closed)
        {
            for (var i = 0; i < poll.Options.Count; i++)
            {
                await _io.WriteLineAsync($"@X0B{i + 1,4}  @X07{poll.Options[i]}", ct);
            }

            var pick = await AskNumberAsync("Your choice", ct);
            // Choices are shown from 1, so a pick of 2 stores option index 1; out-of-range picks
            // are ignored and the totals still print.
            if (pick >= 1 && pick <= poll.Options.Count)
            {
                await _io.WriteLineAsync(Db.VotePoll(poll.Id, Me.Id, pick - 1) ? "@X0A  Vote counted." : "@X0C  You have voted in this poll already.", ct);
            }
        }

        // Counts come back one per option, indexed like poll.Options.
        var counts = Db.PollCounts(poll.Id, poll.Options.Count);
        await _io.WriteLineAsync($"@CR@X0F  {poll.Question}{(poll.Closed ? " @X08(closed)" : "")}", ct);
        for (var i = 0; i < poll.Options.Count; i++)
        {
            await _io.WriteLineAsync($"@X0E{counts[i],6}  @X07{poll.Options[i]}", ct);
        }
    }

    /// <summary>
    /// AnsiIo.TimeLeft counts banked minutes as spendable, so a deposit moves unused minutes of
    /// today into the bank (kept for later days), and a withdrawal moves them back into today.
    /// </summary>
    private async Task TimeBankAsync(CancellationToken ct)
    {
        Status("time bank");
        // Minutes from earlier calls today plus the whole minutes of this call, truncated: 20
        // earlier and 15.7 now give 35.
        var usedToday = Me.MinutesToday + (int)(DateTime.UtcNow - _io.ConnectedUtc).TotalMinutes;
        // Only today's unspent allowance may be deposited, and never below zero: with 60 daily
        // minutes and 35 used, the limit is 25.
        var canDeposit = Math.Max(0, Opt.DailyMinutes - usedToday);
        await _io.WriteLineAsync($"@CR@X08  In the bank @X0F{Me.TimeBank}m@X08, time left @X0F{_io.TimeLeft()}m@X08, today's own minutes left @X0F{canDeposit}m", ct);
        await _io.WriteAsync("@X0B[D]@X07eposit @X0B[W]@X07ithdraw @X0B[Q]@X07uit@X08: @X07", ct);
        var key = await ReadCommandAsync(ct);
        if (key is not ('D' or 'W'))
        {
            return;
        }

        var n = await AskNumberAsync("Minutes", ct);
        // Withdrawals are capped by the bank balance.
        var most = key == 'D' ? canDeposit : Me.TimeBank;
        if (n <= 0 || n > most)
        {
            await _io.WriteLineAsync($"@X0C  You can {(key == 'D' ? "deposit" : "withdraw")} 1 to {most} minutes.", ct);
            return;
        }

        var sign = key == 'D' ? 1 : -1;
        Me.TimeBank += sign * n;
        // Moving the same amount into MinutesToday shifts the minutes rather than creating them.
        // Depositing 10 of those 25 raises used-today to 45, leaving 15 depositable, while the
        // bank grows by 10. A withdrawal lowers MinutesToday by the same amount.
        Me.MinutesToday += sign * n;
        Db.SaveUser(Me);
        await _io.WriteLineAsync($"@X0A  Done. The bank holds {Me.TimeBank}m.", ct);
    }

    private async Task KommentAsync(CancellationToken ct)
    {
        Status("comment");
        await _io.WriteLineAsync("@CR@X0F  A note to the sysop.", ct);
        // An empty body aborts and nothing is stored.
        var body = await _io.ReadMultilineAsync(ct);
        if (body.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  Aborted.", ct);
            return;
        }

        Db.AddFeedback(Me.Handle, body);
        await _io.WriteLineAsync("@X0A  The sysop will read it.", ct);
    }

    private async Task SettingsAsync(CancellationToken ct)
    {
        while (true)
        {
            Status("settings");
            await ListLinesAsync("  Settings", new[]
            {
                $"@X0B[T]@X07heme       @X0F{Me.Theme}",
                $"@X0B[A]@X07NSI        @X0F{(Me.Ansi ? "on" : "off")}",
                $"@X0B[L]@X07ength      @X0F{Me.ScreenLength}",
                $"@X0B[H]@X07ot keys    @X0F{(Me.HotKeys ? "on" : "off")}",
                $"@X0B[P]@X07assword",
                $"@X0B[O]@X07 location  @X0F{Me.Location}",
                $"@X0B[G]@X07 signature @X0F{Me.Signature}",
                $"@X0B[Q]@X07uit"
            }, ct);
            await _io.WriteAsync("@X0FSettings@X08: @X07", ct);
            // Each handled key leads to one save at the end of the loop; Q returns and unknown
            // keys continue, and both skip the save.
            switch (await ReadCommandAsync(ct))
            {
                case 'T':
                    var packs = ThemeSeed.Catalog(Opt);
                    for (var i = 0; i < packs.Count; i++)
                    {
                        await _io.WriteLineAsync($"@X0B{i + 1,3}  @X0F{packs[i].Name,-20} @X08{packs[i].Blurb}", ct);
                    }

                    var t = await AskNumberAsync("Theme #", ct);
                    if (t >= 1 && t <= packs.Count)
                    {
                        // The theme is stored by the pack's Id, not by the number typed.
                        Me.Theme = packs[t - 1].Id;
                    }

                    break;
                case 'A': Me.Ansi = !Me.Ansi; break;
                case 'H': Me.HotKeys = !Me.HotKeys; break;
                case 'L':
                    var len = await AskNumberAsync("Screen length @X08(10-99)", ct);
                    // Lengths outside 10 to 99 leave the setting unchanged.
                    if (len is >= 10 and <= 99)
                    {
                        Me.ScreenLength = len;
                    }

                    break;
                case 'P':
                    // The current password must verify against the stored hash before a new one is
                    // asked for.
                    if (!Db.Hasher.Verify(await AskAsync("Current password", ct, 40, true), Me.PasswordHash))
                    {
                        await _io.WriteLineAsync("@X0C  Wrong password.", ct);
                        break;
                    }

                    var pw = await AskAsync("New password", ct, 40, true);
                    // A blank or whitespace password and a mismatched repeat both leave the hash
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(pw) || await AskAsync("Again", ct, 40, true) != pw)
                    {
                        await _io.WriteLineAsync("@X0C  Password not changed.", ct);
                        break;
                    }

                    // Only the hash is kept; it is written by the SaveUser call after the switch.
                    Me.PasswordHash = Db.Hasher.Hash(pw);
                    await _io.WriteLineAsync("@X0A  Password changed.", ct);
                    break;
                // Location and signature take whatever is typed, including an empty line.
                case 'O': Me.Location = await AskAsync("Location", ct, 40); break;
                case 'G': Me.Signature = await AskAsync("Signature @X08(Enter clears)", ct, 70); break;
                case 'Q': return;
                default: continue;
            }

            Db.SaveUser(Me);
        }
    }

    private async Task ExpertAsync(CancellationToken ct)
    {
        Me.Expert = !Me.Expert;
        Db.SaveUser(Me);
        await _io.WriteLineAsync(Me.Expert ? "@X0A  Expert mode: a one-line prompt." : "@X0A  Menus are back.", ct);
    }

    private async Task HelpAsync(CancellationToken ct)
    {
        await ShowAsync("help.ans", ct);
        await _io.WriteLineAsync(ct: ct);
    }
}
