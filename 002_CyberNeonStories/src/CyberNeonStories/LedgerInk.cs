/*
 * Keeps a capped, newest-first log of proof records on the game state. Write fills each record,
 * storing blank strings in place of null names and keys.
 */
using System.Collections.Generic;

namespace CyberNeonStories
{
    /// <summary>Recorded proof line.</summary>
    public sealed class LedgerProof
    {
        /// <summary>
        /// Twelve hex characters taken from a GUID's 32-digit N format, set when the object is
        /// constructed.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 12);
        public string Kind { get; set; } = "";
        public int ActorUserId { get; set; }
        public string ActorName { get; set; } = "";
        public int TargetUserId { get; set; }
        public string TargetKey { get; set; } = "";
        public string TargetName { get; set; } = "";
        public System.DateTime WhenUtc { get; set; } = System.DateTime.UtcNow;
    }

    public static class LedgerInk
    {
        public static void Write(
            GameState g,
            string kind,
            int actorUserId,
            string actorName,
            int targetUserId,
            string targetKey,
            string targetName)
        {
            if (g == null) return;
            // Creates the list on first use, for states whose list is still null.
            if (g.LedgerProofs == null) g.LedgerProofs = new List<LedgerProof>();
            g.LedgerProofs.Insert(0, new LedgerProof
            {
                Kind = kind,
                ActorUserId = actorUserId,
                ActorName = actorName ?? "",
                TargetUserId = targetUserId,
                TargetKey = targetKey ?? "",
                TargetName = targetName ?? ""
            });
            // Inserting at index 0 keeps the newest entry first, and trimming from the end drops
            // the oldest. For example, 80 entries plus one new one makes 81, then back to 80.
            while (g.LedgerProofs.Count > 80)
                g.LedgerProofs.RemoveAt(g.LedgerProofs.Count - 1);
        }
    }
}
