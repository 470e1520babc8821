/*
 * Static helpers that door screens use to draw a banner, print multi-line text, read keys and
 * trimmed input, and show a result followed by a pause. Result builds a body from the text and an
 * optional flavor line, then passes it to Show, which picks a title color by success, prints the
 * body through Print and waits for a key. Folder gives each door id its own data directory under
 * the application base.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Norvizo.Sdk;

namespace Norvizo.Doors
{
    /// <summary>Small UI/IO helpers shared by doors.</summary>
    internal static class DoorShell
    {
        public static readonly object Gate = new();

        public static string Folder(string id)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated calls are
            // fine.
            var p = Path.Combine(AppContext.BaseDirectory, "data", "doors", id);
            Directory.CreateDirectory(p);
            return p;
        }

        public static async Task Banner(IDoorTerminal t, string title, string tag, CancellationToken ct)
        {
            await t.ClearAsync(ct);
            await t.WriteLineAsync("@X05╔════════════════════════════════════════════════════════════════════════════╗", ct);
            await t.WriteLineAsync($"@X05║ @X0B{title,-20} @X08» @X0F{tag}", ct);
            await t.WriteLineAsync("@X05╚════════════════════════════════════════════════════════════════════════════╝", ct);
        }

        public static async Task Show(IDoorTerminal t, bool ok, string title, string text, CancellationToken ct)
        {
            await t.WriteLineAsync((ok ? "@X0A" : "@X0C") + title, ct);
            await Print(t, text ?? "", ct);
            await t.PauseAsync(ct);
        }

        public static async Task Print(IDoorTerminal t, string text, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(text)) return;
            // CRLF becomes LF before splitting so no stray carriage returns are printed; a
            // trailing newline prints one extra empty line.
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                await t.WriteLineAsync("@X07" + line, ct);
        }

        public static async Task<char> Key(IDoorTerminal t, CancellationToken ct)
        {
            var k = char.ToUpperInvariant(await t.ReadKeyAsync(ct));
            // Enter echoes an empty line so the cursor still moves to a new line.
            await t.WriteLineAsync(k == '\r' ? "" : k.ToString(), ct);
            return k;
        }

        public static async Task<string> Ask(IDoorTerminal t, string prompt, int max, CancellationToken ct)
        {
            await t.WriteAsync("@X0B  " + prompt + ": @X0F", ct);
            return (await t.ReadLineAsync(max, false, ct)).Trim();
        }

        public static async Task<int?> AskInt(IDoorTerminal t, string prompt, CancellationToken ct)
            => int.TryParse(await Ask(t, prompt, 12, ct), out var v) ? v : (int?)null;

        public static Task Result(IDoorTerminal t, bool ok, string title, string text, string flavor, CancellationToken ct)
        {
            var body = text ?? "";
            if (!string.IsNullOrEmpty(flavor))
                body = string.IsNullOrEmpty(body) ? flavor : body + "\n" + flavor;
            return Show(t, ok, string.IsNullOrEmpty(title) ? (ok ? "OK" : "No") : title, body, ct);
        }
    }
}
