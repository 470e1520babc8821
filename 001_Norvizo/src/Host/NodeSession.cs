/*
 * Runs one caller from connect to hang-up on any pipe. It reserves a node, or writes BUSY and
 * closes the pipe when none is free. It then records a negotiating snapshot, negotiates the
 * transport, and runs a board session. The session runs under a token that ends on host shutdown,
 * a kick of this node, or after six hours. Hang-ups and cancellations end quietly, other errors go
 * to the syslog, and the node and pipe are released in every case.
 */
using Norvizo.Session;
using Norvizo.Terminal;

namespace Norvizo.Host;

/// <summary>One BBS node session on any transport.</summary>
public static class NodeSession
{
    public static async Task ServeAsync(BoardRuntime runtime, NodeHub nodes, IBbsPipe pipe, string ip, Norvizo.Data.User? preauth, CancellationToken hostCt)
    {
        var node = nodes.Allocate();
        if (node == 0)
        {
            try { await pipe.WriteAsync("BUSY - no free nodes\r\n", hostCt); } catch { }
            pipe.Dispose();
            return;
        }

        var io = new AnsiIo(pipe, runtime.Opt) { Node = node, Ip = ip, User = preauth };
        nodes.Update(new Norvizo.Data.NodeSnapshot { Node = node, Handle = preauth?.Handle ?? "(connecting)", Status = "negotiate", Ip = ip });

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(hostCt, nodes.KickToken(node));
        linked.CancelAfter(TimeSpan.FromHours(6));

        try
        {
            await pipe.NegotiateAsync(linked.Token);
            var session = new BoardSession(io, runtime);
            await session.RunAsync(linked.Token);
        }
        catch (HangupException) { }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            runtime.Db.Syslog($"Node {node}: {ex.Message}");
        }
        finally
        {
            nodes.Release(node);
            pipe.Dispose();
        }
    }
}
