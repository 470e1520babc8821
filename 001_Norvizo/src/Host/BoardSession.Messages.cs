/*
 * Runs the caller's message-base and private-mail menus on top of the shared session helpers.
 * MessagesAsync keeps the chosen area in _area and routes each command to a handler. The reading
 * commands (read new, jump, thread, newscan) each build a message list and hand it to
 * ReadListAsync, which shows messages, moves the caller's per-area pointer forward and can start a
 * reply through PostAsync. EmailAsync works the same way over the inbox, with PickLetterAsync
 * choosing a letter by its position. New posts and letters get their subject from SubjectAsync,
 * and message edits and kills pass through MayChangeAsync first.
 */
using Norvizo.Data;

namespace Norvizo.Host;

/// <summary>[M]essages and [E]mail.</summary>
public sealed partial class BoardSession
{
    /// <summary>
    /// Static, so every session in the process draws from this one counter. It starts at the Unix
    /// time in seconds when the type loads, and NewMsgId increments it atomically, so two sessions
    /// never get the same value from one increment.
    /// </summary>
    private static long _msgSerial = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// The area the message menu works on. It stays null until MessagesAsync picks the first
    /// readable area, and stays null when no area is readable.
    /// </summary>
    private MessageArea? _area;

    /// <summary>
    /// Db.Areas filters by the caller's security level, and Access.HasFlags must also accept the
    /// caller's flags against each area's flags.
    /// </summary>
    private List<MessageArea> ReadableAreas() =>
        Db.Areas(Me.Security).Where(a => Access.HasFlags(Me.Flags, a.Flags)).ToList();

    /// <summary>
    /// Reads an answer of at most 9 characters; anything that does not parse as an int, including
    /// an empty answer, comes back as -1.
    /// </summary>
    private async Task<int> AskNumberAsync(string prompt, CancellationToken ct)
        => int.TryParse(await AskAsync(prompt, ct, 9), out var n) ? n : -1;

    /// <summary>The owner of a thing may change it, and so may anyone from the given level up.</summary>
    private async Task<bool> MayChangeAsync(bool owner, int level, string who, CancellationToken ct)
    {
        // Either condition is enough: the author passes at any level, and a caller at or above the
        // level passes on anyone's item.
        if (owner || Me.Security >= level)
        {
            return true;
        }

        await _io.WriteLineAsync($"@X0C  Only {who} may do that.", ct);
        return false;
    }

    private async Task MessagesAsync(CancellationToken ct)
    {
        // ??= picks the first readable area only when none is set, so a later choice from
        // PickAreaAsync is kept across visits to this menu.
        _area ??= ReadableAreas().FirstOrDefault();
        while (true)
        {
            Status("messages");
            await ShowAsync("messages.ans", ct);
            await _io.WriteAsync($"@CR@X08  area @X0F{_area?.Name ?? "(none)"}@CR@X0FMessages@X08: @X07", ct);
            var key = await ReadCommandAsync(ct);
            if (key == 'Q')
            {
                return;
            }

            if (key == 'A')
            {
                await PickAreaAsync(ct);
                // Changing area returns straight to the menu without the pause at the bottom of
                // the loop.
                continue;
            }

            // Newscan walks every readable area, so it works even when no area is open.
            if (key == 'N')
            {
                await NewscanAsync(ct);
            }
            else if (_area is null)
            {
                await _io.WriteLineAsync("@X0C  No message area is open to you.", ct);
            }
            else
            {
                switch (key)
                {
                    case 'P': await PostAsync(_area, null, ct); break;
                    case 'R': await ReadNewAsync(_area, ct); break;
                    case 'S': await ScanAsync(_area, ct); break;
                    case 'J': await JumpAsync(_area, ct); break;
                    case 'T': await ThreadAsync(_area, ct); break;
                    case 'K': await KillMessageAsync(_area, ct); break;
                    case 'E': await EditMessageAsync(_area, ct); break;
                    // An unknown key repaints the menu at once and skips the pause.
                    default: continue;
                }
            }

            await _io.PauseAsync(ct);
        }
    }

    private async Task PickAreaAsync(CancellationToken ct)
    {
        var areas = ReadableAreas();
        await _io.WriteLineAsync("@CR@X0F  #   Area                        New", ct);
        foreach (var a in areas)
        {
            var pointer = Db.Pointer(Me.Id, a.Id);
            // Counting is skipped when the area's newest id is not above the caller's pointer.
            // Otherwise the count is the size of the list ListMessages returns from that pointer,
            // with 10000 as its limit argument.
            var fresh = Db.LastMessageId(a.Id) > pointer ? Db.ListMessages(a.Id, pointer, 10000).Count : 0;
            await _io.WriteLineAsync($"@X0B{a.Id,3}   @X07{a.Name,-26}  @X0E{fresh,4}{(a.IsEcho ? "  @X08echo " + a.EchoTag : "")}", ct);
            await _io.MoreAsync(ct);
        }

        var n = await AskNumberAsync("Area #", ct);
        // A number that is not one of the listed area ids, including -1 from a non-numeric answer,
        // leaves the current area unchanged.
        var pick = areas.FirstOrDefault(a => a.Id == n);
        if (pick is not null)
        {
            _area = pick;
        }
    }

    private string NewMsgId()
    {
        string id;
        do
        {
            // The id is the board's FTN address, a space and the serial as eight lower-case hex
            // digits; serial 255, for example, ends in "000000ff". The uint cast keeps only the
            // low 32 bits of the counter for that width.
            id = $"{Opt.FtnAddress} {(uint)Interlocked.Increment(ref _msgSerial):x8}";
        }
        while (Db.HasMsgId(id));
        return id;
    }

    private async Task PostAsync(MessageArea area, ForumMessage? parent, CancellationToken ct)
    {
        // Posting needs the area's MinPost level; being able to read the area is not enough.
        if (Me.Security < area.MinPost)
        {
            await _io.WriteLineAsync($"@X0C  Posting in {area.Name} needs SL {area.MinPost}.", ct);
            return;
        }

        // A reply is addressed to the parent's author as this caller sees it, so in an anonymous
        // area a caller below Moderator replies to "Anonymous".
        var to = parent is null ? await AskAsync("To @X08(Enter for All)", ct, 30) : ShownFrom(area, parent);
        var subject = await SubjectAsync(parent?.Subject, ct);
        // An empty subject abandons the post silently, before the body editor opens.
        if (subject.Length == 0)
        {
            return;
        }

        var body = await _io.ReadMultilineAsync(ct);
        if (body.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  Aborted.", ct);
            return;
        }

        // The signature is appended after a blank line, and only when it contains visible text.
        if (!string.IsNullOrWhiteSpace(Me.Signature))
        {
            body += "\n\n" + Me.Signature;
        }

        // ReplyId links a reply to its parent's MsgId, which ThreadAsync follows. Origin carries
        // the board's FTN address in echo areas only. An empty To becomes "All".
        var id = Db.PostMessage(new ForumMessage
        {
            AreaId = area.Id, FromUserId = Me.Id, FromHandle = Me.Handle, ToName = to.Length == 0 ? "All" : to,
            Subject = subject, Body = body, PostedUtc = DateTime.UtcNow, MsgId = NewMsgId(),
            ReplyId = parent?.MsgId ?? "", Origin = area.IsEcho ? Opt.FtnAddress : ""
        });
        // The caller's post count is saved straight away.
        Me.Posts++;
        Db.SaveUser(Me);
        await _io.WriteLineAsync($"@CR@X0A  Posted as #{id} in {area.Name}.", ct);
    }

    /// <summary>
    /// Moderators and above always see the real handle. Everyone else sees "Anonymous" on every
    /// message in an anonymous area, including their own.
    /// </summary>
    private string ShownFrom(MessageArea area, ForumMessage m) =>
        area.Anonymous && Me.Security < Access.Moderator ? "Anonymous" : m.FromHandle;

    private async Task ShowMessageAsync(MessageArea area, ForumMessage m, CancellationToken ct)
    {
        await _io.ClearAsync(ct);
        await _io.WriteLineAsync($"@X0B#{m.Id}  @X08{area.Name}  @X07{m.PostedUtc:yyyy-MM-dd HH:mm}", ct);
        await _io.WriteLineAsync($"@X08From: @X0F{ShownFrom(area, m)}{(m.Origin.Length > 0 ? " @X08(" + m.Origin + ")" : "")}  @X08To: @X0F{m.ToName}", ct);
        await _io.WriteLineAsync($"@X08Subj: @X0E{m.Subject}", ct);
        await _io.WriteLineAsync("@X08" + new string('─', 60), ct);
        await _io.PrintWrappedAsync(m.Body, ct);
    }

    /// <summary>Reads a list of messages from index i: next, previous, reply, quit.</summary>
    private async Task ReadListAsync(MessageArea area, List<ForumMessage> list, int i, CancellationToken ct)
    {
        while (i >= 0 && i < list.Count)
        {
            var m = list[i];
            await ShowMessageAsync(area, m, ct);
            // The read pointer only ever moves forward, so rereading an older message or stepping
            // back with P never lowers it.
            if (m.Id > Db.Pointer(Me.Id, area.Id))
            {
                Db.SetPointer(Me.Id, area.Id, m.Id);
            }

            await _io.WriteAsync("@CR@X0B[N]@X07ext @X0B[P]@X07rev @X0B[R]@X07eply @X0B[Q]@X07uit@X08: @X07", ct);
            switch (await ReadCommandAsync(ct))
            {
                case 'Q': return;
                // P at the first message stays there and shows that message again.
                case 'P': i = Math.Max(0, i - 1); break;
                // After a reply the same message is shown again, because i is left unchanged.
                case 'R': await PostAsync(area, m, ct); break;
                // Any other key, Enter included, moves to the next message; moving past the last
                // one ends the loop.
                default: i++; break;
            }
        }

        // This line is also reached at once when i starts at -1 or past the end of the list.
        await _io.WriteLineAsync($"@X08  End of {area.Name}.", ct);
    }

    private async Task ReadNewAsync(MessageArea area, CancellationToken ct)
    {
        var list = Db.ListMessages(area.Id, 0, 10000);
        var pointer = Db.Pointer(Me.Id, area.Id);
        // Reading starts at the first message above the pointer, and ReadListAsync then continues
        // through the rest of the list in order.
        var i = list.FindIndex(m => m.Id > pointer);
        if (i < 0)
        {
            await _io.WriteLineAsync($"@X08  No new messages in {area.Name}.", ct);
            return;
        }

        await ReadListAsync(area, list, i, ct);
    }

    private async Task NewscanAsync(CancellationToken ct)
    {
        var any = false;
        // Where is lazy, so each area is tested just before it would be read, after earlier areas
        // in the scan have already moved their pointers.
        foreach (var a in ReadableAreas().Where(a => Db.LastMessageId(a.Id) > Db.Pointer(Me.Id, a.Id)))
        {
            any = true;
            await _io.WriteLineAsync($"@CR@X0E  Newscan: {a.Name}", ct);
            await ReadNewAsync(a, ct);
        }

        await _io.WriteLineAsync(any ? "@X0A  Newscan done." : "@X08  No new messages.", ct);
    }

    private async Task ScanAsync(MessageArea area, CancellationToken ct)
    {
        await _io.WriteLineAsync($"@CR@X0F  #     From             Subject", ct);
        foreach (var m in Db.ListMessages(area.Id, 0, 10000))
        {
            await _io.WriteLineAsync($"@X0B{m.Id,5}  @X07{ShownFrom(area, m),-16} @X0F{m.Subject}", ct);
            await _io.MoreAsync(ct);
        }
    }

    private async Task<ForumMessage?> PickMessageAsync(MessageArea area, CancellationToken ct)
    {
        // A message from another area is refused as if it did not exist, which keeps every command
        // inside the open area.
        var m = Db.GetMessage(await AskNumberAsync("Message #", ct));
        if (m is null || m.AreaId != area.Id)
        {
            await _io.WriteLineAsync("@X0C  No such message in this area.", ct);
            return null;
        }

        return m;
    }

    private async Task JumpAsync(MessageArea area, CancellationToken ct)
    {
        if (await PickMessageAsync(area, ct) is { } m)
        {
            var list = Db.ListMessages(area.Id, 0, 10000);
            // Reading starts at the chosen message and carries on through the area from there.
            await ReadListAsync(area, list, list.FindIndex(x => x.Id == m.Id), ct);
        }
    }

    /// <summary>The whole thread a message is in: up its ReplyId links to the root, then down.</summary>
    private async Task ThreadAsync(MessageArea area, CancellationToken ct)
    {
        if (await PickMessageAsync(area, ct) is not { } m)
        {
            return;
        }

        var all = Db.ListMessages(area.Id, 0, 10000);
        var root = m;
        // Climbs parent links by MsgId. The hop count is capped at the area's message count, so a
        // cycle of ReplyIds cannot loop forever. A parent that is not in this area's list stops
        // the climb.
        for (var hops = 0; hops < all.Count && root.ReplyId.Length > 0 && all.FirstOrDefault(x => x.MsgId == root.ReplyId) is { } up; hops++)
        {
            root = up;
        }

        var thread = new List<ForumMessage>();
        void Walk(ForumMessage x)
        {
            thread.Add(x);
            // Walks depth first, taking children in list order, and the Contains test keeps any
            // message from being added twice. Example: if B and D reply to A and C replies to B,
            // the thread reads A, B, C, D.
            foreach (var child in all.Where(c => c.ReplyId.Length > 0 && c.ReplyId == x.MsgId && !thread.Contains(c)))
            {
                Walk(child);
            }
        }

        Walk(root);
        // Reading a thread moves the read pointer like any other read.
        await ReadListAsync(area, thread, 0, ct);
    }

    private async Task KillMessageAsync(MessageArea area, CancellationToken ct)
    {
        // The && chain asks its questions in order and stops early: no permission check without a
        // message, and no confirmation without permission. The confirmation defaults to no.
        if (await PickMessageAsync(area, ct) is { } m && await MayChangeAsync(m.FromUserId == Me.Id, Access.Moderator, "the author or a moderator", ct)
            && await _io.YesNoAsync($"Kill #{m.Id} \"{m.Subject}\"?", false, ct))
        {
            Db.KillMessage(m.Id);
            await _io.WriteLineAsync("@X0A  Killed.", ct);
        }
    }

    private async Task EditMessageAsync(MessageArea area, CancellationToken ct)
    {
        if (await PickMessageAsync(area, ct) is not { } m || !await MayChangeAsync(m.FromUserId == Me.Id, Access.Moderator, "the author or a moderator", ct))
        {
            return;
        }

        var subject = await AskKeepAsync("Subject", m.Subject, ct);
        // The editor opens on the current body, and an empty body aborts without saving. Pressing
        // Enter at the subject prompt keeps the old subject.
        var body = await _io.ReadMultilineAsync(m.Body, ct);
        if (body.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  Aborted.", ct);
            return;
        }

        Db.EditMessage(m.Id, subject, body);
        await _io.WriteLineAsync("@X0A  Saved.", ct);
    }

    // ------------------------------------------------------------------
    //  Email
    // ------------------------------------------------------------------

    private async Task EmailAsync(CancellationToken ct)
    {
        while (true)
        {
            Status("email");
            await ShowAsync("email.ans", ct);
            // The unread count is fetched again on every repaint, so reading a letter lowers it at
            // once.
            await _io.WriteAsync($"@CR@X08  {Db.UnreadMail(Me.Id)} unread@CR@X0FEmail@X08: @X07", ct);
            switch (await ReadCommandAsync(ct))
            {
                case 'Q': return;
                case 'R': await ReadMailAsync(ct); break;
                case 'S': await SendMailAsync(null, ct); break;
                case 'K':
                    // Kill picks from the caller's own inbox and asks for confirmation first,
                    // defaulting to no.
                    if (await PickLetterAsync(ct) is { } k && await _io.YesNoAsync($"Kill \"{k.Subject}\"?", false, ct))
                    {
                        Db.KillMail(k.Id);
                        await _io.WriteLineAsync("@X0A  Killed.", ct);
                    }
                    break;
                default: continue;
            }

            await _io.PauseAsync(ct);
        }
    }

    private async Task<Netmail?> PickLetterAsync(CancellationToken ct)
    {
        var inbox = Db.Inbox(Me.Id);
        if (inbox.Count == 0)
        {
            await _io.WriteLineAsync("@X08  Your inbox is empty.", ct);
            return null;
        }

        // Letters are numbered from 1 in inbox order, and an answer n maps back to index n-1, so
        // 0, -1 or a number past the end picks nothing.
        for (var i = 0; i < inbox.Count; i++)
        {
            var m = inbox[i];
            await _io.WriteLineAsync($"@X0B{i + 1,3}  {(m.Read ? "    " : "@X0Enew ")}@X07{m.FromHandle,-16} @X0F{m.Subject}  @X08{m.PostedUtc:yyyy-MM-dd}", ct);
            await _io.MoreAsync(ct);
        }

        var n = await AskNumberAsync("Letter #", ct);
        return n >= 1 && n <= inbox.Count ? inbox[n - 1] : null;
    }

    private async Task ReadMailAsync(CancellationToken ct)
    {
        if (await PickLetterAsync(ct) is not { } m)
        {
            return;
        }

        await _io.ClearAsync(ct);
        await _io.WriteLineAsync($"@X08From: @X0F{m.FromHandle}  @X08To: @X0F{m.ToHandle}  @X07{m.PostedUtc:yyyy-MM-dd HH:mm}", ct);
        await _io.WriteLineAsync($"@X08Subj: @X0E{m.Subject}", ct);
        await _io.WriteLineAsync("@X08" + new string('─', 60), ct);
        await _io.PrintWrappedAsync(m.Body, ct);
        // A letter is marked read only after its body has been printed.
        Db.MarkMailRead(m.Id);
        if (await _io.YesNoAsync("Reply?", false, ct))
        {
            await SendMailAsync(m, ct);
        }
    }

    /// <summary>A new subject is asked for; a reply keeps one "Re: " in front of the subject it answers.</summary>
    private async Task<string> SubjectAsync(string? answering, CancellationToken ct) =>
        answering is null ? await AskAsync("Subject", ct)
        : answering.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? answering : "Re: " + answering;

    private async Task SendMailAsync(Netmail? replyTo, CancellationToken ct)
    {
        // A reply goes to the original sender, looked up by user id; a new letter looks up its
        // recipient by handle.
        var to = replyTo is null ? Db.FindUser(await AskAsync("To handle", ct, 30)) : Db.GetUser(replyTo.FromUserId);
        if (to is null)
        {
            await _io.WriteLineAsync("@X0C  No such user.", ct);
            return;
        }

        // A reply gets one "Re: " prefix: "Lunch" becomes "Re: Lunch", and "RE: Lunch" stays as it
        // is because the check ignores case. An empty subject on a new letter abandons it
        // silently.
        var subject = await SubjectAsync(replyTo?.Subject, ct);
        if (subject.Length == 0)
        {
            return;
        }

        var body = await _io.ReadMultilineAsync(ct);
        if (body.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  Aborted.", ct);
            return;
        }

        Db.SendMail(new Netmail
        {
            FromUserId = Me.Id, FromHandle = Me.Handle, ToUserId = to.Id, ToHandle = to.Handle,
            Subject = subject, Body = body, PostedUtc = DateTime.UtcNow
        });
        await _io.WriteLineAsync($"@CR@X0A  Sent to {to.Handle}.", ct);
    }
}
