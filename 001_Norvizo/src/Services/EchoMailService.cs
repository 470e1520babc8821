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
    private BbsDb _db;
    private IHttpClientFactory _httpFactory;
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
        EchoToss toss = new EchoToss
        {
            Origin = _opt.FtnAddress
        };
        foreach (MessageArea allArea in _db.Areas(255).Where(delegate(MessageArea a)
        {
            return a.IsEcho;
        }))
        {
            foreach (ForumMessage item in from x in _db.ListMessages(allArea.Id, 0, int.MaxValue)
                                          where x.PostedUtc >= since
                                          select x)
            {
                toss.Packets.Add(new EchoPacket
                {
                    EchoTag = allArea.EchoTag,
                    MsgId = item.MsgId,
                    ReplyId = item.ReplyId,
                    From = item.FromHandle,
                    To = item.ToName,
                    Subject = item.Subject,
                    Body = item.Body,
                    PostedUtc = item.PostedUtc,
                    Origin = (string.IsNullOrEmpty(item.Origin) ? _opt.FtnAddress : item.Origin)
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
        int num = 0;
        foreach (EchoPacket packet in toss.Packets)
        {
            // Blank MsgIds can't be deduplicated, so such packets are dropped rather than risk
            // repeated imports.
            if (string.IsNullOrWhiteSpace(packet.MsgId) || _db.HasMsgId(packet.MsgId))
            {
                continue;
            }
            MessageArea messageArea = _db.AreaByTag(packet.EchoTag);
            if (messageArea != null)
            {
                _db.PostMessage(new ForumMessage
                {
                    AreaId = messageArea.Id,
                    FromHandle = packet.From,
                    ToName = packet.To,
                    Subject = packet.Subject,
                    Body = packet.Body,
                    PostedUtc = ((packet.PostedUtc == default(DateTime)) ? DateTime.UtcNow : packet.PostedUtc),
                    MsgId = packet.MsgId,
                    ReplyId = (packet.ReplyId ?? ""),
                    Origin = packet.Origin
                });
                num++;
            }
        }
        // Nothing is logged when a toss brings no new messages.
        if (num > 0)
        {
            _db.Syslog($"NeonNet imported {num} from {toss.Origin}");
        }
        return num;
    }

    /// <summary>
    /// Outbound toss: POST the last seven days to every configured neighbour,
    /// import their reply. Authentication is a shared key per peer, falling
    /// back to the node's own NeonNet key.
    /// </summary>
    public async Task PollPeersAsync(CancellationToken ct)
    {
        HttpClient client = _httpFactory.CreateClient("neonnet");
        // Built once and sent unchanged to every peer; a seven-day window means each poll resends
        // posts the peer already holds, relying on MsgId dedup at the far end.
        EchoToss outbound = ExportSince(DateTime.UtcNow.AddDays(-7.0));
        foreach (EchoPeer peer in from p in _db.EchoPeers()
                                  where !string.IsNullOrWhiteSpace(p.Url)
                                  select p)
        {
            try
            {
                using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, peer.Url.TrimEnd('/') + "/neonnet/toss");
                // Per-peer key wins; an empty or null peer key falls back to the node-wide NeonNet
                // key, so every request carries some key header.
                req.Headers.TryAddWithoutValidation("X-NeonNet-Key", string.IsNullOrEmpty(peer.SharedKey) ? _opt.NeonNet.SharedKey : peer.SharedKey);
                req.Content = JsonContent.Create(outbound);
                using HttpResponseMessage res = await client.SendAsync(req, ct);
                if (res.IsSuccessStatusCode)
                {
                    EchoToss echoToss = await res.Content.ReadFromJsonAsync<EchoToss>(ct);
                    if (echoToss != null)
                    {
                        // Only packets whose MsgId is new and whose echo tag is carried locally
                        // are stored, so a peer echoing back our own export imports nothing.
                        Import(echoToss);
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
