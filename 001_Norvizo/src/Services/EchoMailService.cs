using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Options;

namespace Norvizo.Services;

/// <summary>
/// NeonNet — Oblivion/3's built-in echomail engine.
///
/// NeonNet keeps the FidoNet vocabulary (areas, echo tags, MSGID/REPLY,
/// origin addresses) but carries the packets as JSON over authenticated
/// HTTP between configured peer nodes.
/// </summary>
public sealed class EchoMailService
{
    private readonly BbsDb _db;
    private readonly IHttpClientFactory _httpFactory;
    private readonly BbsOptions _opt;

    public EchoMailService(BbsDb db, IOptions<BbsOptions> opt, IHttpClientFactory http)
    {
        _db = db;
        _httpFactory = http;
        _opt = opt.Value;
    }

    /// <summary>
    /// Pack every local message posted since `since` in echomail areas into a
    /// NeonNet toss.
    /// </summary>
    public EchoToss ExportSince(DateTime since)
    {
        var toss = new EchoToss
        {
            Origin = _opt.FtnAddress
        };
        foreach (var area in _db.Areas(Access.Admin).Where(a => a.IsEcho))
        {
            foreach (var m in _db.ListMessages(area.Id, 0, int.MaxValue).Where(x => x.PostedUtc >= since))
            {
                toss.Packets.Add(new EchoPacket
                {
                    EchoTag = area.EchoTag,
                    MsgId = m.MsgId,
                    ReplyId = m.ReplyId,
                    From = m.FromHandle,
                    To = m.ToName,
                    Subject = m.Subject,
                    Body = m.Body,
                    PostedUtc = m.PostedUtc,
                    Origin = string.IsNullOrEmpty(m.Origin) ? _opt.FtnAddress : m.Origin
                });
            }
        }
        return toss;
    }

    /// <summary>
    /// Toss a NeonNet packet into local areas (dedup by MSGID). Returns the
    /// number of new messages imported. Unknown echo tags are skipped rather
    /// than created.
    /// </summary>
    public int Import(EchoToss toss)
    {
        int imported = 0;
        foreach (var packet in toss.Packets)
        {
            // Blank MsgIds can't be deduplicated, so such packets are dropped rather than risk
            // repeated imports.
            if (string.IsNullOrWhiteSpace(packet.MsgId) || _db.HasMsgId(packet.MsgId))
            {
                continue;
            }
            var area = _db.AreaByTag(packet.EchoTag);
            if (area != null)
            {
                _db.PostMessage(new ForumMessage
                {
                    AreaId = area.Id,
                    FromHandle = packet.From,
                    ToName = packet.To,
                    Subject = packet.Subject,
                    Body = packet.Body,
                    PostedUtc = packet.PostedUtc == default ? DateTime.UtcNow : packet.PostedUtc,
                    MsgId = packet.MsgId,
                    ReplyId = packet.ReplyId ?? "",
                    Origin = packet.Origin
                });
                imported++;
            }
        }
        // Nothing is logged when a toss brings no new messages.
        if (imported > 0)
        {
            _db.Syslog($"NeonNet imported {imported} from {toss.Origin}");
        }
        return imported;
    }

    /// <summary>
    /// Outbound toss: POST the last seven days to every configured neighbour,
    /// import their reply. Authentication is a shared key per peer, falling
    /// back to the node's own NeonNet key.
    /// </summary>
    public async Task PollPeersAsync(CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("neonnet");
        // Built once and sent unchanged to every peer; a seven-day window means each poll resends
        // posts the peer already holds, relying on MsgId dedup at the far end.
        var outbound = ExportSince(DateTime.UtcNow.AddDays(-7));
        foreach (var peer in _db.EchoPeers().Where(p => !string.IsNullOrWhiteSpace(p.Url)))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, peer.Url.TrimEnd('/') + "/neonnet/toss");
                // Per-peer key wins; an empty or null peer key falls back to the node-wide NeonNet
                // key, so every request carries some key header.
                req.Headers.TryAddWithoutValidation("X-NeonNet-Key", string.IsNullOrEmpty(peer.SharedKey) ? _opt.NeonNet.SharedKey : peer.SharedKey);
                req.Content = JsonContent.Create(outbound);
                using var res = await client.SendAsync(req, ct);
                if (res.IsSuccessStatusCode)
                {
                    var reply = await res.Content.ReadFromJsonAsync<EchoToss>(ct);
                    if (reply != null)
                    {
                        // Only packets whose MsgId is new and whose echo tag is carried locally
                        // are stored, so a peer echoing back our own export imports nothing.
                        Import(reply);
                    }
                }
            }
            catch (Exception ex)
            {
                _db.Syslog("NeonNet peer " + peer.Name + ": " + ex.Message);
            }
        }
    }
}
