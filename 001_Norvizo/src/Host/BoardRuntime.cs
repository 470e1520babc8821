using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Options;
using Norvizo.Sdk;
using Norvizo.Services;
using Norvizo.Session;

namespace Norvizo.Host;

/// <summary>What every node's session shares: options, the database and the node table.</summary>
public sealed class BoardRuntime
{
    public BoardRuntime(IOptions<BbsOptions> opt, BbsDb db, NodeHub nodes, EchoMailService echo)
    {
        Echo = echo;
        Opt = opt.Value;
        Db = db;
        Nodes = nodes;
        ReloadDoors();
    }

    public BbsOptions Opt { get; }
    public BbsDb Db { get; }
    public NodeHub Nodes { get; }
    public EchoMailService Echo { get; }
    public ChatHub Chat { get; } = new();
    public IReadOnlyList<IDoorModule> Doors { get; private set; } = Array.Empty<IDoorModule>();

    /// <summary>Loads the doors folder (again); returns how many doors it holds.</summary>
    public int ReloadDoors()
    {
        Doors = DoorLoader.Load(Opt.DoorsPath, Db.Syslog);
        return Doors.Count;
    }

    private readonly ConcurrentDictionary<int, AnsiIo> _callers = new();
    private readonly ConcurrentDictionary<int, ConcurrentQueue<string>> _nodeLines = new();

    /// <summary>The logged-on callers, by node.</summary>
    public IReadOnlyList<AnsiIo> Callers() => _callers.Values.OrderBy(io => io.Node).ToList();

    public void Register(AnsiIo io) => _callers[io.Node] = io;

    public void Unregister(int node)
    {
        _callers.TryRemove(node, out _);
        _nodeLines.TryRemove(node, out _);
    }

    /// <summary>A line to the caller logged on at one node: at once in chat, otherwise at their next prompt.</summary>
    public void SendToNode(int node, string line)
    {
        if (!Chat.TryDeliver(node, line) && _callers.ContainsKey(node))
        {
            _nodeLines.GetOrAdd(node, _ => new ConcurrentQueue<string>()).Enqueue(line);
        }
    }

    public List<string> TakeNodeLines(int node)
    {
        var lines = new List<string>();
        if (_nodeLines.TryGetValue(node, out var q))
        {
            while (q.TryDequeue(out var line))
            {
                lines.Add(line);
            }
        }

        return lines;
    }
}
