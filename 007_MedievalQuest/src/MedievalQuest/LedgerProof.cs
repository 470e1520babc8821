/*
 * Keeps a short newest-first log of ledger actions on GameState. Each Write builds a LedgerProof
 * with a 12-character id taken from a GUID's hex digits and the current UTC time, puts it at the
 * front, and drops entries from the end past 80.
 */
using System;
using System.Collections.Generic;
using Norvizo.Sdk;

namespace MedievalQuest;

public sealed class LedgerProof
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Kind { get; set; } = "";
    public int ActorUserId { get; set; }
    public string ActorName { get; set; } = "";
    public int TargetUserId { get; set; }
    public string TargetKey { get; set; } = "";
    public string TargetName { get; set; } = "";
    public DateTime WhenUtc { get; set; } = DateTime.UtcNow;
}

public static class LedgerInk
{
    public static void Write(GameState g,string kind,int actorUserId,string actorName,int targetUserId,
        string targetKey,string targetName)
    {
        if(g==null)return;
        g.LedgerProofs??=new List<LedgerProof>();
        // Null names and a null key are stored as empty strings; a null list is created just
        // before this.
        g.LedgerProofs.Insert(0,new LedgerProof{Kind=kind,ActorUserId=actorUserId,ActorName=actorName??"",
            TargetUserId=targetUserId,TargetKey=targetKey??"",TargetName=targetName??""});
        while(g.LedgerProofs.Count>80)g.LedgerProofs.RemoveAt(g.LedgerProofs.Count-1);
    }
}
