/*
 * Runs two menus over database content: text files sorted into areas, and ANSI art pieces in
 * gallery areas. Each menu lists only the areas the caller's security and flags admit, and
 * remembers the chosen area in a field for the rest of the session. It reloads the area's items
 * before each command and pauses after every command it runs. Items are chosen by database id
 * through PickAsync. Editing and removing need ownership or co-sysop level through MayChangeAsync,
 * and uploads record the caller as the owner.
 */
using Norvizo.Data;

namespace Norvizo.Host;

/// <summary>[F]iles (text kept in the database) and the [A]NSI gallery.</summary>
public sealed partial class BoardSession
{
    private FileArea? _fileArea;
    private GalleryArea? _galleryArea;

    /// <summary>
    /// Picks by id, not by position: with items whose ids are 3 and 9, entering 9 selects the
    /// second. On no match it prints a message built from the lowercased label and returns null,
    /// which callers test with an is pattern.
    /// </summary>
    private async Task<T?> PickAsync<T>(string what, List<T> items, Func<T, int> id, CancellationToken ct) where T : class
    {
        var n = await AskNumberAsync(what + " #", ct);
        var item = items.FirstOrDefault(i => id(i) == n);
        if (item is null)
        {
            await _io.WriteLineAsync($"@X0C  No such {what.ToLowerInvariant()}.", ct);
        }

        return item;
    }

    private async Task FilesAsync(CancellationToken ct)
    {
        // Db narrows the areas by security; the flags filter then drops areas whose Flags the
        // caller lacks.
        var areas = Db.FileAreas(Me.Security).Where(a => Access.HasFlags(Me.Flags, a.Flags)).ToList();
        // Kept across visits to this menu and set only when nothing is chosen yet, defaulting to
        // the first admitted area, or null if there is none.
        _fileArea ??= areas.FirstOrDefault();
        while (true)
        {
            Status("files");
            await ShowAsync("files.ans", ct);
            await _io.WriteAsync($"@CR@X08  area @X0F{_fileArea?.Name ?? "(none)"}@CR@X0FFiles@X08: @X07", ct);
            var key = await ReadCommandAsync(ct);
            if (key == 'Q')
            {
                return;
            }

            if (key == 'A')
            {
                await ListLinesAsync("  File areas", areas.Select(a => $"@X0B{a.Id,4}  @X0F{a.Name}"), ct);
                // A failed pick leaves the previous area in place.
                _fileArea = await PickAsync("Area", areas, a => a.Id, ct) ?? _fileArea;
                continue;
            }

            // Keys outside the area commands, or any command while no area is chosen, redraw the
            // menu without pausing.
            if (_fileArea is null || "LVUDEK".IndexOf(key) < 0)
            {
                continue;
            }

            // Fetched fresh for each command, so the list reflects changes made since the last
            // one.
            var files = Db.Files(_fileArea.Id);
            switch (key)
            {
                case 'L':
                    // Size is the body's character count.
                    await ListLinesAsync("  #     Name                     Size   DLs  Uploader",
                        files.Select(f => $"@X0B{f.Id,5}  @X0F{f.Name,-24} @X07{f.Body.Length,6} {f.Downloads,5}  @X08{f.Uploader}"), ct);
                    break;
                case 'V':
                    if (await PickAsync("File", files, f => f.Id, ct) is { } v)
                    {
                        await _io.WriteLineAsync($"@X0F{v.Name}  @X08by {v.Uploader}, {v.UploadedUtc:yyyy-MM-dd}", ct);
                        await _io.PrintWrappedAsync(v.Description, ct);
                    }

                    break;
                case 'U':
                    await UploadFileAsync(_fileArea, ct);
                    break;
                case 'D':
                    // A download shows the body on a cleared screen, then counts it on the file
                    // and on the caller's own record, saving the caller right away.
                    if (await PickAsync("File", files, f => f.Id, ct) is { } d)
                    {
                        await _io.ClearAsync(ct);
                        await _io.PrintWrappedAsync(d.Body, ct);
                        Db.BumpDownload(d.Id);
                        Me.Downloads++;
                        Db.SaveUser(Me);
                    }

                    break;
                case 'E':
                    // Ownership compares the uploader with the caller's handle, ignoring case;
                    // anyone else needs co-sysop level.
                    if (await PickAsync("File", files, f => f.Id, ct) is { } e
                        && await MayChangeAsync(e.Uploader.Equals(Me.Handle, StringComparison.OrdinalIgnoreCase), Access.CoSysop, "its owner or a sysop", ct))
                    {
                        var name = await AskKeepAsync("Name", e.Name, ct, 40);
                        var desc = await AskKeepAsync("Description", e.Description, ct, 70);
                        // An empty body aborts the edit, so a file cannot be left without text;
                        // the name and description change only when the body is kept.
                        var body = await _io.ReadMultilineAsync(e.Body, 2000, 79, ct);
                        if (body.Length == 0)
                        {
                            await _io.WriteLineAsync("@X0C  Aborted.", ct);
                            break;
                        }

                        e.Name = name;
                        e.Description = desc;
                        e.Body = body;
                        Db.UpdateFile(e);
                        await _io.WriteLineAsync("@X0A  Saved.", ct);
                    }

                    break;
                case 'K':
                    // Kill needs ownership or co-sysop level and a yes to a prompt that defaults
                    // to no.
                    if (await PickAsync("File", files, f => f.Id, ct) is { } k
                        && await MayChangeAsync(k.Uploader.Equals(Me.Handle, StringComparison.OrdinalIgnoreCase), Access.CoSysop, "its owner or a sysop", ct)
                        && await _io.YesNoAsync($"Kill {k.Name}?", false, ct))
                    {
                        Db.DeleteFile(k.Id);
                        await _io.WriteLineAsync("@X0A  Killed.", ct);
                    }

                    break;
            }

            // Reached after every listed command, including failed picks and aborts.
            await _io.PauseAsync(ct);
        }
    }

    private async Task UploadFileAsync(FileArea area, CancellationToken ct)
    {
        // An empty name cancels before anything else is asked; an empty body aborts afterwards.
        var name = await AskAsync("File name", ct, 40);
        if (name.Length == 0)
        {
            return;
        }

        var description = await AskAsync("Description", ct, 70);
        await _io.WriteLineAsync("@X08  Now the file itself.", ct);
        var body = await _io.ReadMultilineAsync("", 2000, 79, ct);
        if (body.Length == 0)
        {
            await _io.WriteLineAsync("@X0C  Aborted.", ct);
            return;
        }

        Db.AddFile(new FileRecord { AreaId = area.Id, Name = name, Description = description, Body = body, Uploader = Me.Handle });
        // The upload count rises only once the file has been added.
        Me.Uploads++;
        Db.SaveUser(Me);
        await _io.WriteLineAsync($"@X0A  {name} is in {area.Name}.", ct);
    }

    private async Task GalleryAsync(CancellationToken ct)
    {
        var areas = Db.GalleryAreas(Me.Security).Where(a => Access.HasFlags(Me.Flags, a.Flags)).ToList();
        _galleryArea ??= areas.FirstOrDefault();
        while (true)
        {
            Status("gallery");
            await ShowAsync("gallery.ans", ct);
            await _io.WriteAsync($"@CR@X08  area @X0F{_galleryArea?.Name ?? "(none)"} @X08([A] picks another)@CR@X0FGallery@X08: @X07", ct);
            var key = await ReadCommandAsync(ct);
            if (key == 'Q')
            {
                return;
            }

            if (key == 'A')
            {
                await ListLinesAsync("  Gallery areas", areas.Select(a => $"@X0B{a.Id,4}  @X0F{a.Name}"), ct);
                _galleryArea = await PickAsync("Area", areas, a => a.Id, ct) ?? _galleryArea;
                continue;
            }

            if (_galleryArea is null || "LVCUED".IndexOf(key) < 0)
            {
                continue;
            }

            var pieces = Db.Gallery(_galleryArea.Id);
            switch (key)
            {
                case 'L':
                    await ListLinesAsync("  #     Title                    Artist           Views",
                        pieces.Select(p => $"@X0B{p.Id,5}  @X0F{p.Title,-24} @X07{p.Artist,-16} {p.Views,5}"), ct);
                    break;
                case 'V':
                    // After the pick, the piece is loaded again by id and shown from that copy; if
                    // the lookup returns null, nothing is shown.
                    if (await PickAsync("Piece", pieces, p => p.Id, ct) is { } v && Db.GetPiece(v.Id) is { } shown)
                    {
                        await _io.ClearAsync(ct);
                        await _io.WriteLineAsync(shown.AnsiBody, ct);
                        await _io.WriteLineAsync($"@CR@X0F{shown.Title} @X08by {shown.Artist}, {shown.Views} views", ct);
                        // Each comment line goes through MoreAsync, so the caller's paging applies
                        // to long threads.
                        foreach (var c in Db.GalleryComments(shown.Id))
                        {
                            await _io.WriteLineAsync($"@X0B  {c.Handle,-16} @X07{c.Text}", ct);
                            await _io.MoreAsync(ct);
                        }
                    }

                    break;
                case 'C':
                    // Any caller who can see the area may comment; empty text is dropped without a
                    // message.
                    if (await PickAsync("Piece", pieces, p => p.Id, ct) is { } c2)
                    {
                        var text = await AskAsync("Comment", ct, 70);
                        if (text.Length > 0)
                        {
                            Db.CommentGallery(c2.Id, Me.Handle, text);
                            await _io.WriteLineAsync("@X0A  Comment added.", ct);
                        }
                    }

                    break;
                case 'U':
                    var title = await AskAsync("Title", ct, 40);
                    // An empty title skips reading the art, so both cases end in the same Aborted
                    // message.
                    var art = title.Length == 0 ? "" : await _io.ReadMultilineAsync("", 200, 79, ct);
                    if (art.Length == 0)
                    {
                        await _io.WriteLineAsync("@X0C  Aborted.", ct);
                        break;
                    }

                    Db.AddGallery(new GalleryPiece
                    {
                        Title = title, AnsiBody = art, ArtistId = Me.Id, Artist = Me.Handle, AreaId = _galleryArea.Id, UploadedUtc = DateTime.UtcNow
                    });
                    await _io.WriteLineAsync("@X0A  Hung in the gallery.", ct);
                    break;
                case 'E':
                    // Gallery ownership goes by the caller's user id, not by the handle used for
                    // files.
                    if (await PickAsync("Piece", pieces, p => p.Id, ct) is { } e && await MayChangeAsync(e.ArtistId == Me.Id, Access.CoSysop, "its owner or a sysop", ct))
                    {
                        var t = await AskKeepAsync("Title", e.Title, ct, 40);
                        var body = await _io.ReadMultilineAsync(e.AnsiBody, 200, 79, ct);
                        if (body.Length == 0)
                        {
                            await _io.WriteLineAsync("@X0C  Aborted.", ct);
                            break;
                        }

                        e.Title = t;
                        e.AnsiBody = body;
                        Db.UpdatePiece(e);
                        await _io.WriteLineAsync("@X0A  Saved.", ct);
                    }

                    break;
                // Here D deletes, unlike D in the files menu, which downloads.
                case 'D':
                    if (await PickAsync("Piece", pieces, p => p.Id, ct) is { } d && await MayChangeAsync(d.ArtistId == Me.Id, Access.CoSysop, "its owner or a sysop", ct)
                        && await _io.YesNoAsync($"Delete {d.Title}?", false, ct))
                    {
                        Db.DeletePiece(d.Id);
                        await _io.WriteLineAsync("@X0A  Deleted.", ct);
                    }

                    break;
            }

            await _io.PauseAsync(ct);
        }
    }
}
