/*
 * Runs the multi-room chat, the sysop page, and delivery of lines that other nodes queue for this
 * caller. ChatAsync joins the shared ChatHub and starts a background printer for room traffic.
 * Meanwhile, the foreground loop reads the caller's input and turns it into lines said to the room
 * or into slash commands. Leaving always runs before the printer is stopped and awaited. PageAsync
 * reaches co-sysops through BoardRuntime.SendToNode, which delivers at once in chat or queues
 * lines for FlushNodeLinesAsync to print.
 */
using Norvizo.Data;

namespace Norvizo.Host;

/// <summary>[C]hat, [P]age sysop and the lines other nodes send this caller.</summary>
public sealed partial class BoardSession
{
    private volatile bool _atPrompt;

    private async Task FlushNodeLinesAsync(CancellationToken ct)
    {
        // Drains the node's queue, so each line is printed once; an empty or missing queue prints
        // nothing.
        foreach (var line in _rt.TakeNodeLines(_io.Node))
        {
            await _io.WriteLineAsync("@CR" + line, ct);
        }
    }

    private async Task ChatAsync(CancellationToken ct)
    {
        Status("chat");
        await ShowAsync("chat.ans", ct);
        await _io.WriteLineAsync(ct: ct);
        var me = _rt.Chat.Join(_io.Node, Me.Handle);
        // Linked to the session token, so the printer stops on a hangup as well as when this
        // method leaves.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Lines from the room are written as they come, while the caller types.
        var printer = Task.Run(async () =>
        {
            try
            {
                await foreach (var line in me.Lines.Reader.ReadAllAsync(stop.Token))
                {
                    // The carriage return plus the erase-to-end-of-line sequence clear the current
                    // screen line before the room line is written over it.
                    await _io.WriteLineAsync("\r\x1b[K" + line, stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
        try
        {
            while (true)
            {
                var line = (await _io.ReadLineAsync(200, false, ct)).Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (!line.StartsWith('/'))
                {
                    _rt.Chat.Say(_io.Node, $"@X0B<{Me.Handle}> @X07{line}");
                    continue;
                }

                // Splits off only the command word: "/msg bob hi there" gives "/msg" and "bob hi
                // there".
                var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var arg = parts.Length > 1 ? parts[1] : "";
                switch (parts[0].ToLowerInvariant())
                {
                    case "/quit":
                        return;
                    case "/who":
                        await _io.WriteLineAsync($"@X08  #{_rt.Chat.RoomOf(_io.Node)}: @X0F{string.Join(", ", _rt.Chat.Who(_io.Node))}", ct);
                        break;
                    // A guarded case without an argument, such as a bare "/join", falls through to
                    // the help line; a leading # on the room name is dropped.
                    case "/join" when arg.Length > 0:
                        _rt.Chat.Move(_io.Node, arg.TrimStart('#'));
                        break;
                    case "/me" when arg.Length > 0:
                        _rt.Chat.Say(_io.Node, $"@X0D* {Me.Handle} {arg}");
                        break;
                    // The argument is split once more into target and text; "/msg bob" alone
                    // yields one part, fails the pattern and prints help.
                    case "/msg" when arg.Split(' ', 2) is [var to, var text]:
                        if (!_rt.Chat.Whisper(_io.Node, to, $"@X0E*{Me.Handle} → {to}* @X07{text}"))
                        {
                            await _io.WriteLineAsync($"@X0C  {to} is not in chat.", ct);
                        }

                        break;
                    default:
                        await _io.WriteLineAsync("@X08  /who  /join name  /me text  /msg handle text  /quit", ct);
                        break;
                }
            }
        }
        finally
        {
            // Leave first so no new lines are routed to this node, then cancel and await the
            // printer so it never writes after the method returns.
            _rt.Chat.Leave(_io.Node);
            stop.Cancel();
            await printer;
        }
    }

    private async Task PageAsync(CancellationToken ct)
    {
        Status("paging sysop");
        var reason = await AskAsync("Reason for the page", ct, 60);
        if (reason.Length == 0)
        {
            return;
        }

        Db.Syslog($"Page from {Me.Handle} on node {_io.Node}: {reason}");
        // The null-conditional comparison is false when a connection has no user yet, so only
        // logged-on co-sysops or higher on other nodes are paged.
        var sysops = _rt.Callers().Where(io => io.Node != _io.Node && io.User?.Security >= Access.CoSysop).ToList();
        foreach (var s in sysops)
        {
            _rt.SendToNode(s.Node, $"@X0E*** Page from {Me.Handle} on node {_io.Node}: @X0F{reason}");
        }

        if (sysops.Count > 0)
        {
            await _io.WriteLineAsync("@X0A  The sysop has been paged.", ct);
        }
        else
        {
            await _io.WriteLineAsync("@X0C  No sysop is on line.", ct);
            if (await _io.YesNoAsync("Leave a [K]omment instead?", true, ct))
            {
                await KommentAsync(ct);
            }
        }
    }
}
