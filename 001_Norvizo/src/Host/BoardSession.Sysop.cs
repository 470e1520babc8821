/*
 * Runs the sysop console, which is open from Access.CoSysop up. SysopAsync reads one command at a
 * time and hands it to editors for users, validation, message, file and gallery areas, news,
 * polls, echo peers and the menu ACL, alongside kick, broadcast, feedback and log views. Most
 * editors follow one pattern: list the rows, choose Add, Edit or Delete through SubMenuAsync, fill
 * the fields with AskKeepAsync so that Enter keeps each old value, then save through Db. User
 * edits go through Live, so a caller who is on line has their in-memory record changed.
 */
using Norvizo.Data;
using Norvizo.Options;

namespace Norvizo.Host;

/// <summary>[Z] the sysop console (Access.CoSysop and up).</summary>
public sealed partial class BoardSession
{
    /// <summary>
    /// Shows the title and key list as a single prompt, then returns one command key read the same
    /// way as at the main menu.
    /// </summary>
    private async Task<char> SubMenuAsync(string title, string keys, CancellationToken ct)
    {
        await _io.WriteAsync($"@CR@X0F{title}@X08: {keys}: @X07", ct);
        return await ReadCommandAsync(ct);
    }

    private async Task SysopAsync(CancellationToken ct)
    {
        // This level check is separate from the menu ACL on Z, so lowering that ACL still does not
        // open the console below CoSysop.
        if (Me.Security < Access.CoSysop)
        {
            await _io.WriteLineAsync($"@X0C  The sysop console needs SL {Access.CoSysop}.", ct);
            await _io.PauseAsync(ct);
            return;
        }

        while (true)
        {
            Status("sysop console");
            await ShowAsync("sysop.ans", ct);
            await _io.WriteAsync("@CR@X0CSysop@X08: @X07", ct);
            switch (await ReadCommandAsync(ct))
            {
                case 'Q': return;
                case 'U': await EditUserAsync(ct); break;
                case 'V': await ValidateAsync(ct); break;
                case 'K':
                    await WhosOnAsync(ct);
                    var node = await AskNumberAsync("Kick node", ct);
                    // The sysop's own node cannot be kicked, and a false result from Kick reports
                    // that nobody is there.
                    await _io.WriteLineAsync(node != _io.Node && _rt.Nodes.Kick(node) ? $"@X0A  Node {node} hung up." : "@X0C  Nobody to kick there.", ct);
                    break;
                case 'B':
                    var line = await AskAsync("Broadcast", ct, 70);
                    // Because line.Length > 0 is part of the filter, an empty answer sends
                    // nothing; the sender's own node is always skipped.
                    foreach (var n in _rt.Nodes.All().Where(n => n.Node != _io.Node && line.Length > 0))
                    {
                        _rt.SendToNode(n.Node, $"@X0E*** {Me.Handle} (sysop): @X0F{line}");
                    }

                    break;
                case 'F':
                    await ListLinesAsync("  Feedback", Db.FeedbackList().Select(f => $"@X0B{f.Handle,-16} @X08{f.PostedUtc:yyyy-MM-dd HH:mm}{(f.Read ? "" : " @X0Enew")}@CR@X07{f.Body}"), ct);
                    // All feedback is marked read once the list has been shown.
                    Db.MarkFeedbackRead();
                    break;
                case 'L': await ListLinesAsync("  Syslog", Db.RecentLog().Select(l => "@X07" + l), ct); break;
                case 'A': await AreasAsync(ct); break;
                case 'N': await EditNewsAsync(ct); break;
                case 'P': await EditPollsAsync(ct); break;
                case 'E': await EchoPeersAsync(ct); break;
                // Reloads the doors and reports how many were loaded.
                case 'D': await _io.WriteLineAsync($"@X0A  {_rt.ReloadDoors()} doors loaded.", ct); break;
                case 'C': await ConfigAsync(ct); break;
                case 'M': await MenuAclAsync(ct); break;
                // An unknown key repaints the console without pausing.
                default: continue;
            }

            await _io.PauseAsync(ct);
        }
    }

    private async Task EditUserAsync(CancellationToken ct)
    {
        var users = Db.AllUsers();
        await ListLinesAsync("  #    Handle           SL   Flags      Valid Banned",
            users.Select(u => $"@X0B{u.Id,4}  @X0F{u.Handle,-16} @X07{u.Security,3}  {u.Flags,-10} {(u.Validated ? "yes" : "no"),-5} {(u.Banned ? "yes" : "no")}"), ct);
        if (await PickAsync("User", users, u => u.Id, ct) is not { } u)
        {
            return;
        }

        // Edits go to the copy Live returns, which falls back to the listed record when the user
        // is not among the current callers.
        u = Live(u);
        // Security is clamped to 0..Access.Admin, so a typed value above Admin saves as Admin and
        // a negative value saves as 0.
        u.Security = Math.Clamp(await AskKeepAsync("Security", u.Security, ct), 0, Access.Admin);
        // Flags pass through Access.NormalizeFlags before they are stored.
        u.Flags = Access.NormalizeFlags(await AskKeepAsync("Flags", u.Flags, ct, 26));
        u.Credits = await AskKeepAsync("Credits", u.Credits, ct);
        // A negative time bank is raised to 0.
        u.TimeBank = Math.Max(0, await AskKeepAsync("Time bank", u.TimeBank, ct));
        u.Note = await AskKeepAsync("Note", u.Note, ct);
        u.Banned = await _io.YesNoAsync("Banned?", u.Banned, ct);
        u.Validated = await _io.YesNoAsync("Validated?", u.Validated, ct);
        // The changes are saved at once, so they hold for a user who is off line.
        Db.SaveUser(u);
        await _io.WriteLineAsync($"@X0A  {u.Handle} saved.", ct);
    }

    /// <summary>A caller on line saves their own copy at logoff, so the sysop edits that copy.</summary>
    private User Live(User u) => _rt.Callers().Select(c => c.User!).FirstOrDefault(x => x.Id == u.Id) ?? u;

    private async Task ValidateAsync(CancellationToken ct)
    {
        // Each waiting user is mapped through Live, so validating a caller who is on line also
        // changes their session record.
        var waiting = Db.AllUsers().Where(u => !u.Validated).Select(Live).ToList();
        if (waiting.Count == 0)
        {
            await _io.WriteLineAsync("@X08  Nobody is waiting.", ct);
        }

        // With nobody waiting this loop does nothing, and the note above is the only output.
        foreach (var u in waiting)
        {
            await _io.WriteLineAsync($"@CR@X0F  {u.Handle} @X08({u.RealName}, {u.Location}) first on {u.FirstOnUtc:yyyy-MM-dd}", ct);
            // Defaults to yes. Validation also sets the user's security level to
            // Opt.ValidatedSecurity, replacing whatever level they had.
            if (await _io.YesNoAsync("Validate?", true, ct))
            {
                u.Validated = true;
                u.Security = Opt.ValidatedSecurity;
                Db.SaveUser(u);
            }
        }
    }

    private async Task AreasAsync(CancellationToken ct)
    {
        switch (await SubMenuAsync("Areas", "[M]essage [F]ile [G]allery", ct))
        {
            case 'M':
                var areas = Db.AllAreas();
                await ListLinesAsync("  #    Area                 Tag          Read Post Anon Flags", areas.Select(a =>
                    $"@X0B{a.Id,4}  @X0F{a.Name,-20} @X07{(a.IsEcho ? a.EchoTag : "local"),-12} {a.MinRead,4} {a.MinPost,4} {(a.Anonymous ? "yes" : "no"),-4} {a.Flags}"), ct);
                var op = await SubMenuAsync("Message areas", "[A]dd [E]dit [D]elete", ct);
                if (op == 'D')
                {
                    var id = await AskNumberAsync("Delete area #", ct);
                    // DeleteArea reports false for an area that still holds messages, and that
                    // area is kept.
                    await _io.WriteLineAsync(Db.DeleteArea(id) ? "@X0A  Deleted." : "@X0C  That area holds messages; it stays.", ct);
                }
                else if (op is 'A' or 'E' && (op == 'A' ? new MessageArea { MinRead = 10, MinPost = 10 } : await PickAsync("Area", areas, a => a.Id, ct)) is { } a)
                {
                    // A new area starts with read and post levels of 10. Edit picks from the
                    // listed areas, and a failed pick skips the form. Enter keeps each shown
                    // value.
                    a.Name = await AskKeepAsync("Name", a.Name, ct, 30);
                    a.IsEcho = await _io.YesNoAsync("Echomail area?", a.IsEcho, ct);
                    // The echo tag is stored in upper case, and a local area has its tag cleared.
                    a.EchoTag = a.IsEcho ? (await AskKeepAsync("Echo tag", a.EchoTag, ct, 30)).ToUpperInvariant() : "";
                    a.MinRead = await AskKeepAsync("Min SL to read", a.MinRead, ct);
                    a.MinPost = await AskKeepAsync("Min SL to post", a.MinPost, ct);
                    a.Anonymous = await _io.YesNoAsync("Anonymous?", a.Anonymous, ct);
                    a.Flags = await AskKeepAsync("Flags", a.Flags, ct, 26);
                    // An area without a name is refused and not saved; otherwise the id that
                    // SaveArea returns is shown.
                    await _io.WriteLineAsync(a.Name.Length == 0 ? "@X0C  An area needs a name." : $"@X0A  Area #{Db.SaveArea(a)} saved.", ct);
                }

                break;
            case 'F':
                // File and gallery areas share one editor. The read lambda projects each type onto
                // id, name, level and flags, and the save lambda builds a fresh record from those
                // four values.
                await SimpleAreasAsync("File areas", Db.AllFileAreas(), a => (a.Id, a.Name, a.MinSl, a.Flags),
                    (id, name, sl, flags) => Db.SaveFileArea(new FileArea { Id = id, Name = name, MinSl = sl, Flags = flags }), Db.DeleteFileArea, ct);
                break;
            case 'G':
                await SimpleAreasAsync("Gallery areas", Db.AllGalleryAreas(), a => (a.Id, a.Name, a.MinSl, a.Flags),
                    (id, name, sl, flags) => Db.SaveGalleryArea(new GalleryArea { Id = id, Name = name, MinSl = sl, Flags = flags }), Db.DeleteGalleryArea, ct);
                break;
        }
    }

    /// <summary>File and gallery areas: a name, a minimum SL and flags each.</summary>
    private async Task SimpleAreasAsync<T>(string title, List<T> areas, Func<T, (int Id, string Name, int MinSl, string Flags)> read,
        Func<int, string, int, string, int> save, Func<int, bool> delete, CancellationToken ct) where T : class
    {
        // Each row comes from the read projection, so the same listing works for either area type.
        await ListLinesAsync($"  #    {title,-24} SL  Flags", areas.Select(read).Select(a => $"@X0B{a.Id,4}  @X0F{a.Name,-24} @X07{a.MinSl,3} {a.Flags}"), ct);
        var op = await SubMenuAsync(title, "[A]dd [E]dit [D]elete", ct);
        if (op == 'D')
        {
            // The delete delegate reports false for an area that is not empty, and that area is
            // kept.
            await _io.WriteLineAsync(delete(await AskNumberAsync("Delete area #", ct)) ? "@X0A  Deleted." : "@X0C  That area is not empty; it stays.", ct);
            return;
        }

        // Add starts from id 0 and level 10, and Edit loads the picked area's values. Any other
        // key, or a failed pick, yields id -1.
        var (id, name, sl, flags) = op == 'A' ? (0, "", 10, "") : op == 'E' && await PickAsync("Area", areas, a => read(a).Id, ct) is { } pick ? read(pick) : (-1, "", 0, "");
        // An id of -1 means there is no area to edit, so the form is skipped.
        if (id < 0)
        {
            return;
        }

        name = await AskKeepAsync("Name", name, ct, 30);
        sl = await AskKeepAsync("Min SL", sl, ct);
        flags = await AskKeepAsync("Flags", flags, ct, 26);
        // An empty name saves nothing; otherwise the id that save returns is shown.
        await _io.WriteLineAsync(name.Length == 0 ? "@X0C  An area needs a name." : $"@X0A  Area #{save(id, name, sl, flags)} saved.", ct);
    }

    private async Task EditNewsAsync(CancellationToken ct)
    {
        var news = Db.NewsList();
        await ListLinesAsync("  News", news.Select(n => $"@X0B{n.Id,4}  @X0F{n.Title}"), ct);
        var op = await SubMenuAsync("News", "[A]dd [E]dit [D]elete", ct);
        // Delete needs a successful pick. If the pick fails, op is still D, so the item below
        // comes out null and the method returns.
        if (op == 'D' && await PickAsync("News", news, n => n.Id, ct) is { } gone)
        {
            Db.DeleteNews(gone.Id);
            await _io.WriteLineAsync("@X0A  Deleted.", ct);
            return;
        }

        // Only A and E lead to the form; any other key, or a failed Edit pick, gives null.
        var item = op == 'A' ? new NewsItem() : op == 'E' ? await PickAsync("News", news, n => n.Id, ct) : null;
        if (item is null)
        {
            return;
        }

        var title = await AskKeepAsync("Title", item.Title, ct);
        var body = await _io.ReadMultilineAsync(item.Body, ct);
        // An empty title or an empty body abandons the change without saving.
        if (title.Length == 0 || body.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  Aborted.", ct);
            return;
        }

        // Id 0 marks the item created by Add; an item that was picked goes to UpdateNews.
        if (item.Id == 0)
        {
            Db.AddNews(title, body);
        }
        else
        {
            Db.UpdateNews(item.Id, title, body);
        }

        await _io.WriteLineAsync("@X0A  Saved.", ct);
    }

    private async Task EditPollsAsync(CancellationToken ct)
    {
        var polls = Db.Polls();
        await ListLinesAsync("  Polls", polls.Select(p => $"@X0B{p.Id,4}  @X0F{p.Question}{(p.Closed ? " @X08(closed)" : "")}"), ct);
        switch (await SubMenuAsync("Polls", "[A]dd [C]lose", ct))
        {
            case 'A':
                var poll = new Poll { Question = await AskAsync("Question", ct), CreatedBy = Me.Handle };
                // Options are read until an empty answer. An empty question skips the loop
                // entirely, so the poll ends up with no options.
                while (poll.Question.Length > 0 && await AskAsync($"Option {poll.Options.Count + 1} @X08(Enter ends)", ct, 40) is { Length: > 0 } option)
                {
                    poll.Options.Add(option);
                }

                // A poll with fewer than two options is rejected, which also covers an empty
                // question.
                await _io.WriteLineAsync(poll.Options.Count < 2 ? "@X0C  A poll needs a question and two options." : $"@X0A  Poll #{Db.AddPoll(poll)} is open.", ct);
                break;
            case 'C':
                if (await PickAsync("Poll", polls, p => p.Id, ct) is { } p)
                {
                    Db.ClosePoll(p.Id);
                    await _io.WriteLineAsync("@X0A  Closed.", ct);
                }

                break;
        }
    }

    private async Task EchoPeersAsync(CancellationToken ct)
    {
        var peers = Db.EchoPeers();
        await ListLinesAsync("  NeonNet peers", peers.Select(p => $"@X0B{p.Id,4}  @X0F{p.Name,-20} @X07{p.Url}"), ct);
        var op = await SubMenuAsync("Echo", "[A]dd [E]dit [D]elete [P]oll now", ct);
        switch (op)
        {
            case 'P':
                await _io.WriteLineAsync("@X08  Polling...", ct);
                // Polls the echo peers straight away, on this caller's cancellation token.
                await _rt.Echo.PollPeersAsync(ct);
                await _io.WriteLineAsync("@X0A  Poll done.", ct);
                break;
            case 'D':
                if (await PickAsync("Peer", peers, p => p.Id, ct) is { } gone)
                {
                    Db.DeleteEchoPeer(gone.Id);
                    await _io.WriteLineAsync("@X0A  Deleted.", ct);
                }

                break;
            case 'A' or 'E':
                // Add starts from a new EchoPeer; Edit needs a successful pick.
                if ((op == 'A' ? new EchoPeer() : await PickAsync("Peer", peers, p => p.Id, ct)) is not { } peer)
                {
                    break;
                }

                peer.Name = await AskKeepAsync("Name", peer.Name, ct, 30);
                peer.Url = await AskKeepAsync("URL", peer.Url, ct, 70);
                peer.SharedKey = await AskKeepAsync("Shared key", peer.SharedKey, ct, 60);
                // A name and a URL are required; the shared key is not checked.
                if (peer.Name.Length == 0 || peer.Url.Length == 0)
                {
                    await _io.WriteLineAsync("@X0C  A peer needs a name and a URL.", ct);
                    break;
                }

                Db.SaveEchoPeer(peer);
                await _io.WriteLineAsync("@X0A  Saved.", ct);
                break;
        }
    }

    private Task ConfigAsync(CancellationToken ct)
    {
        // Only reads the running options to list them; nothing here changes them.
        BbsOptions o = Opt;
        return ListLinesAsync("  Running options (read-only)", new[]
        {
            $"@X08  board      @X0F{o.BoardName} @X08sysop @X0F{o.SysopName} @X08location @X0F{o.Location}",
            $"@X08  telnet     @X0F{o.TelnetPort} @X08ssh @X0F{o.SshPort} ({(o.SshEnabled ? "on" : "off")}) @X08http @X0F{o.HttpPort}",
            $"@X08  nodes      @X0F{o.MaxNodes} @X08idle @X0F{o.IdleSeconds}s @X08daily @X0F{o.DailyMinutes}m",
            $"@X08  security   @X0Fnew {o.NewUserSecurity} @X08validated @X0F{o.ValidatedSecurity}",
            $"@X08  ftn        @X0F{o.FtnAddress} @X08neonnet poll @X0F{o.NeonNet.PollMinutes}m",
            $"@X08  paths      @X0F{o.SqlitePath}  {o.DoorsPath}  {o.ThemesPath}"
        }, ct);
    }

    private async Task MenuAclAsync(CancellationToken ct)
    {
        var acl = Db.MenuAclList();
        await ListLinesAsync("  Key  Command        SL  On   Flags", acl.Select(a => $"@X0B  {a.Key}  @X0F{a.Name,-14} @X07{a.MinSl,3}  {(a.Enabled ? "yes" : "no"),-4} {a.Flags}"), ct);
        var key = await AskAsync("Change key", ct, 1);
        // The answer is upper-cased and matched against the ACL list; an empty answer or a key
        // with no entry ends the editor.
        if (key.Length == 0 || acl.FirstOrDefault(a => a.Key == char.ToUpperInvariant(key[0])) is not { } entry)
        {
            return;
        }

        entry.MinSl = await AskKeepAsync("Min SL", entry.MinSl, ct);
        entry.Enabled = await _io.YesNoAsync("Enabled?", entry.Enabled, ct);
        entry.Flags = await AskKeepAsync("Flags", entry.Flags, ct, 26);
        // The new values apply from the next AllowedAsync check, which reads the ACL from Db each
        // time.
        Db.SaveMenuAcl(entry);
        await _io.WriteLineAsync("@X0A  Saved.", ct);
    }
}
