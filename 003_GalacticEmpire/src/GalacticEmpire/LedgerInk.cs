/*
 * Records who did what to whom as LedgerProof entries kept on the GameState. Write creates the
 * list on first use, turns null names and keys into empty strings, and caps the list at 80
 * entries, newest first.
 */
using System;
using System.Collections.Generic;

namespace GalacticEmpire
{
    public sealed class LedgerProof
    {
        /// <summary>
        /// The Id is the first 12 hex characters of a new GUID, and WhenUtc is set at creation.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
        public int ActorUserId { get; set; }
        public string Kind { get; set; } = "";
        public string ActorName { get; set; } = "";
        public int TargetUserId { get; set; }
        public string TargetKey { get; set; } = "";
        public string TargetName { get; set; } = "";
        public DateTime WhenUtc { get; set; } = DateTime.UtcNow;
    }

    public static class LedgerInk
    {
        public static void Write(GameState g, string kind,
            int actorUserId, string actorName, int targetUserId, string targetKey, string targetName)
        {
            if (g == null) return;
            if (g.LedgerProofs == null) g.LedgerProofs = new List<LedgerProof>();
            // The newest proof is inserted at index 0 and the loop below trims from the end, so
            // only the 80 most recent entries remain.
            g.LedgerProofs.Insert(0, new LedgerProof
            {
                Kind = kind,
                ActorUserId = actorUserId,
                ActorName = actorName ?? "",
                TargetUserId = targetUserId,
                TargetKey = targetKey ?? "",
                TargetName = targetName ?? ""
            });
            while (g.LedgerProofs.Count > 80) g.LedgerProofs.RemoveAt(g.LedgerProofs.Count - 1);
        }
    }
}
