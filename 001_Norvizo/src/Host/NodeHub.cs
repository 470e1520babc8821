/*
 * Tracks which node numbers are in use and the per-node cancellation sources that let a session be
 * kicked. Allocate reserves a number with a placeholder snapshot, and Update overwrites that
 * snapshot as the session moves on. Release cancels any kick source and frees the number.
 * KickToken creates a source on first request, and Kick cancels it.
 */
using System.Collections.Concurrent;
using Norvizo.Data;

namespace Norvizo.Host;

public sealed class NodeHub
{
    private readonly ConcurrentDictionary<int, NodeSnapshot> _nodes = new();
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _kicks = new();
    /// <summary>
    /// Round-robin cursor for the next number to try. It stays within 1..Max.
    /// </summary>
    private int _next = 1;

    public int Max { get; set; } = 16;
    public DateTime StartedUtc { get; } = DateTime.UtcNow;

    public int Allocate()
    {
        lock (this)
        {
            // Tries at most Max candidates starting at the cursor, wrapping after Max. For
            // example, with Max 3 and _next 3, it tries 3, then 1, then 2. It returns 0 when every
            // number is taken.
            for (var tries = 0; tries < Max; tries++)
            {
                var n = _next;
                _next = _next >= Max ? 1 : _next + 1;
                if (_nodes.TryAdd(n, new NodeSnapshot { Node = n, Handle = "(connecting)", Status = "connect" }))
                {
                    return n;
                }
            }

            return 0;
        }
    }

    public void Update(NodeSnapshot snap) => _nodes[snap.Node] = snap;

    public void Release(int node)
    {
        // Removing the source before the node is freed means the next session on this node number
        // gets a fresh token from KickToken.
        if (_kicks.TryRemove(node, out var cts))
        {
            cts.Cancel();
        }

        _nodes.TryRemove(node, out _);
    }

    public IReadOnlyList<NodeSnapshot> All() => _nodes.Values.OrderBy(n => n.Node).ToList();
    public int Count => _nodes.Count;

    public CancellationToken KickToken(int node) =>
        _kicks.GetOrAdd(node, _ => new CancellationTokenSource()).Token;

    public bool Kick(int node)
    {
        // Returns false when no session has asked for a token on this node.
        if (_kicks.TryGetValue(node, out var cts))
        {
            cts.Cancel();
            return true;
        }

        return false;
    }
}
