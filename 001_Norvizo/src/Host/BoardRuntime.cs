using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Options;

namespace Norvizo.Host;

/// <summary>What every node's session shares: options, the database and the node table.</summary>
public sealed class BoardRuntime
{
    public BoardRuntime(IOptions<BbsOptions> opt, BbsDb db, NodeHub nodes)
    {
        Opt = opt.Value;
        Db = db;
        Nodes = nodes;
    }

    public BbsOptions Opt { get; }
    public BbsDb Db { get; }
    public NodeHub Nodes { get; }
}
