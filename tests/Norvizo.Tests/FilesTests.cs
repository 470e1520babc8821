namespace Norvizo.Tests;

public class FilesTests
{
    [Fact]
    public async Task UploadListDownloadEditAndKillATextFile()
    {
        using var b = new Board();
        b.AddUser("Other", "pw", 50);
        var c = await b.LogonAsync("Uploader", "pw", add: true);
        c.Key('F');
        await c.ExpectAsync("area ANSI Art");
        c.Key('U');
        c.Line("readme.txt");
        c.Line("how to jack in");
        await c.ExpectAsync("Editor");
        c.Type("line one\rline two\u0013");
        await c.ExpectAsync("readme.txt is in ANSI Art");
        c.Key('\r');
        c.Key('L');
        await c.ExpectAsync("readme.txt");
        await c.ExpectAsync("Uploader");
        c.Key('\r');
        var id = b.Db.Files(1).Single().Id;
        c.Key('V');
        c.Line(id.ToString());
        await c.ExpectAsync("how to jack in");
        c.Key('\r');
        c.Key('D');
        c.Line(id.ToString());
        await c.ExpectAsync("line two");
        await c.ExpectAsync("pause");
        Assert.Equal(1, b.Db.GetFile(id)!.Downloads);
        Assert.Equal(1, b.Db.Snapshot().FilesDlToday);
        c.Key('\r');
        c.Key('E');
        c.Line(id.ToString());
        c.Line("howto.txt");
        c.Line("");
        await c.ExpectAsync("Editor");
        c.Type("\u0019\u0019all new\u0013");
        await c.ExpectAsync("Saved");
        c.Key('\r');
        c.Key('Q');
        c.Key('Q');
        await c.EndedAsync();
        var u = b.Db.FindUser("Uploader")!;
        Assert.Equal((1, 1), (u.Uploads, u.Downloads));
        var f = b.Db.GetFile(id)!;
        Assert.Equal(("howto.txt", "how to jack in", "all new"), (f.Name, f.Description, f.Body));

        var o = await b.LogonAsync("Other", "pw");
        o.Key('F');
        o.Key('K');
        o.Line(id.ToString());
        await o.ExpectAsync("Only its owner or a sysop");
        o.Key('\r');
        o.Key('Q');
        o.Key('Q');
        c = await b.LogonAsync("Uploader", "pw");
        c.Key('F');
        c.Key('K');
        c.Line(id.ToString());
        c.Key('Y');
        await c.ExpectAsync("Killed");
        Assert.Null(b.Db.GetFile(id));
    }

    [Fact]
    public async Task GalleryViewCommentUploadAndOwnerOnlyDelete()
    {
        using var b = new Board();
        var c = await b.LogonAsync("Artist", "pw", add: true);
        c.Key('A');
        c.Key('V');
        c.Line("1");
        await c.ExpectAsync("NIGHT CITY");
        await c.ExpectAsync("Night City skyline by SysOp, 1 views");
        c.Key('\r');
        c.Key('C');
        c.Line("1");
        c.Line("love the rain");
        await c.ExpectAsync("Comment added");
        c.Key('\r');
        c.Key('U');
        c.Line("Glitch");
        await c.ExpectAsync("Editor");
        c.Type("@X0Cred static\u0013");
        await c.ExpectAsync("Hung in the gallery");
        c.Key('\r');
        c.Key('L');
        await c.ExpectAsync("Glitch");
        c.Key('\r');
        c.Key('V');
        c.Line("1");
        await c.ExpectAsync("2 views");
        await c.ExpectAsync("love the rain");
        Assert.Equal("@X0Cred static", b.Db.FindPiece(2)!.AnsiBody);

        var o = await b.LogonAsync("Visitor", "pw", add: true);
        o.Key('A');
        o.Key('D');
        o.Line("2");
        await o.ExpectAsync("Only its owner or a sysop");
        Assert.NotNull(b.Db.FindPiece(2));
    }
}
