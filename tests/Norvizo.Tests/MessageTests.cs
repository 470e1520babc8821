/*
 * Drives whole caller sessions against a test board to check the message base and private mail end
 * to end, then runs the text editor directly over a scripted pipe. Each message test logs callers
 * on in turn, sends keys and lines, waits for prompt text on screen, and then checks the stored
 * rows through the board's database. Steps cannot be reordered within a test, because later
 * callers and assertions read messages and letters that earlier sessions posted. The editor tests
 * type one whole key script up front and compare the text the editor returns.
 */
using Norvizo.Data;

namespace Norvizo.Tests;

public class MessageTests
{
    /// <summary>
    /// Adds a security-50 user with ANSI switched off, so that caller gets the line editor (saved
    /// with /S) instead of the full-screen one. The save is needed because the flag is changed
    /// after AddUser returns.
    /// </summary>
    static User Plain(Board b, string handle)
    {
        var u = b.AddUser(handle, "pw", 50);
        u.Ansi = false;
        b.Db.SaveUser(u);
        return u;
    }

    [Fact]
    public async Task PostReadReplyNewscanEditAndKill()
    {
        using var b = new Board();
        b.AddUser("Ansi", "pw", 50);
        Plain(b, "Dumb");

        var a = await b.LogonAsync("Ansi", "pw");
        a.Key('M');
        await a.ExpectAsync("area General");
        a.Key('P');
        await a.ExpectAsync("To");
        // Leaves the addressee blank before the subject is asked.
        a.Line("");
        await a.ExpectAsync("Subject");
        a.Line("Hello grid");
        await a.ExpectAsync("Editor");
        // Ctrl-S (0x13) ends the full-screen editor and saves, and this first message is stored as
        // #1.
        a.Type("first post\x13");
        await a.ExpectAsync("Posted as #1 in General");
        a.Key('\r');
        a.Key('Q');
        a.Key('Q');
        await a.EndedAsync();

        var d = await b.LogonAsync("Dumb", "pw");
        d.Key('M');
        // N starts a newscan, and since Dumb has read nothing it opens on Ansi's message #1.
        d.Key('N');
        await d.ExpectAsync("From: Ansi");
        await d.ExpectAsync("first post");
        // R replies, and as a plain caller Dumb is prompted to end with /S in the line editor; the
        // reply becomes #2.
        d.Key('R');
        await d.ExpectAsync("/S");
        d.Line("a plain reply");
        d.Line("/S");
        await d.ExpectAsync("Posted as #2");
        d.Key('Q');
        await d.ExpectAsync("pause");
        d.Key('\r');
        // E asks for a message number, and Dumb, who is not the author of #1, is expected to be
        // refused.
        d.Key('E');
        await d.ExpectAsync("Message #");
        d.Line("1");
        await d.ExpectAsync("Only the author or a moderator");

        var first = b.Db.GetMessage(1)!;
        var reply = b.Db.GetMessage(2)!;
        // The reply points back through ReplyId to the first message's MsgId, which begins with
        // the board's FTN address and a space; the reply has its own MsgId, a "Re: " subject and
        // the original author as addressee.
        Assert.Equal(first.MsgId, reply.ReplyId);
        Assert.StartsWith(b.Opt.FtnAddress + " ", first.MsgId);
        Assert.NotEqual(first.MsgId, reply.MsgId);
        Assert.Equal("Re: Hello grid", reply.Subject);
        Assert.Equal("Ansi", reply.ToName);
        // Only the reply was Dumb's, so Posts is 1.
        Assert.Equal(1, b.Db.FindUser("Dumb")!.Posts);

        a = await b.LogonAsync("Ansi", "pw");
        a.Key('M');
        // Ansi's newscan still shows #1 and then #2 before reporting done, and a second scan
        // straight after finds nothing new.
        a.Key('N');
        await a.ExpectAsync("first post");
        a.Key('N');
        await a.ExpectAsync("a plain reply");
        a.Key('N');
        await a.ExpectAsync("Newscan done");
        a.Key('\r');
        a.Key('N');
        await a.ExpectAsync("No new messages.");
        a.Key('\r');
        a.Key('E');
        a.Line("1");
        await a.ExpectAsync("Subject");
        a.Line("");
        await a.ExpectAsync("first post");
        // Ctrl-Y (0x19) deletes the line under the cursor (the seeded body), as the editor tests
        // show for a two-line seed; the new body is then typed and Ctrl-S saves it.
        a.Type("\u0019edited body\x13");
        await a.ExpectAsync("Saved");
        Assert.Equal("edited body", b.Db.GetMessage(1)!.Body);
        a.Key('\r');
        a.Key('K');
        a.Line("1");
        // K with a number asks to confirm, and after Y the message is gone, so GetMessage(1)
        // returns null.
        await a.ExpectAsync("Kill #1");
        a.Key('Y');
        await a.ExpectAsync("Killed");
        Assert.Null(b.Db.GetMessage(1));
    }

    [Fact]
    public async Task PostingRulesFollowTheArea()
    {
        using var b = new Board();
        // Security 30 is below the SL 50 that area 5 (NEON_GEN) needs for posting, so P there is
        // refused.
        b.AddUser("Low", "pw", 30);
        var c = await b.LogonAsync("Low", "pw");
        c.Key('M');
        c.Key('A');
        await c.ExpectAsync("NEON_GEN");
        c.Line("5");
        await c.ExpectAsync("area NEON_GEN");
        c.Key('P');
        await c.ExpectAsync("Posting in NEON_GEN needs SL 50");
        c.Key('\r');
        c.Key('A');
        c.Line("1");
        c.Key('P');
        c.Line("");
        c.Line("Sig");
        await c.ExpectAsync("Editor");
        // Ctrl-A (0x01) aborts the editor, so nothing is stored in area 1 even though Low may post
        // there.
        c.Type("body\x01");
        await c.ExpectAsync("Aborted");
        Assert.Empty(b.Db.ListMessages(1));

        // An admin may post in area 5. The stored message has the board's FTN address as Origin
        // and ends with the poster's signature.
        var sysop = b.AddUser("Root", "pw", Access.Admin);
        sysop.Signature = "-- root";
        b.Db.SaveUser(sysop);
        var r = await b.LogonAsync("Root", "pw");
        r.Key('M');
        r.Key('A');
        r.Line("5");
        r.Key('P');
        r.Line("");
        r.Line("Echo");
        await r.ExpectAsync("Editor");
        r.Type("out to the net\x13");
        await r.ExpectAsync("Posted");
        var m = Assert.Single(b.Db.ListMessages(5));
        Assert.Equal(b.Opt.FtnAddress, m.Origin);
        Assert.EndsWith("-- root", m.Body);
    }

    [Fact]
    public async Task EmailSendsToKnownHandlesAndIsReadAndKilled()
    {
        using var b = new Board();
        b.AddUser("Sender", "pw", 50);
        Plain(b, "Reader");
        var s = await b.LogonAsync("Sender", "pw");
        s.Key('E');
        s.Key('S');
        // An unknown handle is rejected, while the lowercase "reader" is found and the letter is
        // addressed to the stored handle Reader.
        s.Line("Nobody");
        await s.ExpectAsync("No such user");
        s.Key('\r');
        s.Key('S');
        s.Line("reader");
        s.Line("Re: Meet");
        await s.ExpectAsync("Editor");
        s.Type("at the bar\x13");
        await s.ExpectAsync("Sent to Reader");
        s.Key('\r');
        s.Key('Q');
        s.Key('Q');

        // Logs on by hand through the Handle prompt so the unread-letter notice after the password
        // can be awaited.
        var c = b.Connect();
        await c.ExpectAsync("Handle");
        c.Line("Reader");
        c.Line("pw");
        await c.ExpectAsync("You have 1 unread letter.");
        c.Key('\r');
        c.Key('E');
        c.Key('R');
        c.Line("1");
        await c.ExpectAsync("at the bar");
        // Y takes up the offer to reply. The line editor saves on /S, and Sender's inbox gets a
        // single letter whose subject stays "Re: Meet" instead of gaining a second "Re: ".
        c.Key('Y');
        c.Line("on my way");
        c.Line("/S");
        await c.ExpectAsync("Sent to Sender");
        // Reading the letter leaves Reader with no unread mail.
        Assert.Equal(0, b.Db.UnreadMail(b.Db.FindUser("Reader")!.Id));
        Assert.Equal("Re: Meet", b.Db.Inbox(b.Db.FindUser("Sender")!.Id).Single().Subject);
        c.Key('\r');
        c.Key('K');
        c.Line("1");
        c.Key('Y');
        await c.ExpectAsync("Killed");
        Assert.Empty(b.Db.Inbox(b.Db.FindUser("Reader")!.Id));
    }
}

public class TextEditorTests
{
    /// <summary>
    /// Runs the editor on a scripted pipe with every key typed in advance. ansi picks full-screen
    /// or line mode, and the 10-second limit turns a wait for keys that never come into a failure.
    /// Defaults are 5 lines and a wrap at column 20.
    /// </summary>
    static async Task<string> EditAsync(bool ansi, string seed, string keys, int maxLines = 5, int wrapCol = 20)
    {
        var pipe = new ScriptPipe();
        var io = new Norvizo.Session.AnsiIo(pipe, new Norvizo.Options.BbsOptions()) { User = new User { Ansi = ansi } };
        pipe.Type(keys);
        return await Norvizo.Session.TextEditor.RunAsync(io, seed, maxLines, wrapCol, default).WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task FullScreenWrapsSplitsJoinsAndKills()
    {
        // Typing past column 20 wraps at the last space ("the quick brown fox " fills 20). Enter
        // after two right arrows splits "abcd", and Backspace at the start of the second line
        // (down arrow) joins it back. Ctrl-Y deletes the current line, Ctrl-K cuts from the cursor
        // to the line's end, and two Escapes abandon the edit with empty text.
        Assert.Equal("the quick brown fox\njumps", await EditAsync(true, "", "the quick brown fox jumps\u0013"));
        Assert.Equal("ab\ncd", await EditAsync(true, "abcd", "\u001b[C\u001b[C\r\u0013"));
        Assert.Equal("abcd", await EditAsync(true, "ab\ncd", "\u001b[B\u0008\u0013"));
        Assert.Equal("keep", await EditAsync(true, "gone\nkeep", "\u0019\u0013"));
        Assert.Equal("ab", await EditAsync(true, "abcd", "\u001b[C\u001b[C\u000b\u0013"));
        Assert.Equal("", await EditAsync(true, "text", "more\u001b\u001b"));
    }

    [Fact]
    public async Task FullScreenStopsAtMaxLines()
    {
        // With maxLines 2, Enter on the second line does not open a third, so "c" joins "b" and
        // the result is "a" then "bc".
        Assert.Equal("a\nbc", await EditAsync(true, "", "a\rb\rc\u0013", maxLines: 2));
    }

    [Fact]
    public async Task LineEditorSavesAbortsAndKeepsTheSeed()
    {
        // Line mode appends typed lines after the seed and saves on /s or /S. /A returns empty
        // text, and lines past maxLines are dropped: with 2, "c" is lost.
        Assert.Equal("seed\none\ntwo", await EditAsync(false, "seed", "one\rtwo\r/s\r"));
        Assert.Equal("", await EditAsync(false, "seed", "one\r/A\r"));
        Assert.Equal("a\nb", await EditAsync(false, "", "a\rb\rc\r/S\r", maxLines: 2));
    }
}
