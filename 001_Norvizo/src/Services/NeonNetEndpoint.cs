using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Options;

namespace Norvizo.Services;

/// <summary>
/// The answering side of NeonNet: a peer POSTs its toss to /neonnet/toss with its key, the toss is
/// imported, and this board's own toss of the last seven days goes back.
/// </summary>
public static class NeonNetEndpoint
{
    public static void MapNeonNet(this IEndpointRouteBuilder app) =>
        app.MapPost("/neonnet/toss", (HttpRequest req, EchoToss toss, EchoMailService echo, BbsDb db, IOptions<BbsOptions> opt) =>
        {
            var key = req.Headers["X-NeonNet-Key"].ToString();
            // A peer with no key of its own sends the board-wide key, as PollPeersAsync does.
            var known = key == opt.Value.NeonNet.SharedKey
                        || db.EchoPeers().Any(p => !string.IsNullOrEmpty(p.SharedKey) && p.SharedKey == key);
            if (!known)
            {
                db.Syslog($"NeonNet toss refused from {req.HttpContext.Connection.RemoteIpAddress}: bad key");
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }

            echo.Import(toss);
            return Results.Json(echo.ExportSince(DateTime.UtcNow.AddDays(-7)));
        });
}
