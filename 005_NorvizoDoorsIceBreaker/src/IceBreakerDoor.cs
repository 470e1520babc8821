/*
 * Runs a Mastermind-style code-cracking game on the user's terminal. It draws a four-glyph secret
 * from A–F and shows the five best stored scores. It then reads up to eight guesses, reporting
 * exact and misplaced matches for each. A win adds credits and saves the score list under the key
 * "hall". A loss reveals the secret and deducts credits.
 */
using Norvizo.Sdk;

namespace Norvizo.Doors.IceBreaker;

public sealed class IceBreakerDoor : IDoorModule
{
    public DoorManifest Manifest { get; } = new DoorManifest
    {
        Id = "icebreaker",
        Name = "ICEBREAKER",
        Version = "1.0.0",
        Author = "Glasswire/7",
        Description = "Crack 4-glyph ICE. Mastermind rules.",
        MinSecurity = 10, MenuKey = 'I'
    };

    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t = ctx.Terminal;
        var rng = Random.Shared;
        var glyphs = new[] { 'A','B','C','D','E','F' };
        // Each position is drawn independently, so the secret may repeat glyphs, such as AABC.
        var secret = Enumerable.Range(0, 4)
            .Select(_ => glyphs[rng.Next(glyphs.Length)]).ToArray();

        // A missing score list becomes an empty list.
        var scores = await ctx.Store.GetJsonAsync<List<Score>>("hall", ct) ?? new();
        await t.ClearAsync(ct);
        await t.WriteLineAsync("@X05╔════════════════════════════════════════════════╗", ct);
        await t.WriteLineAsync("@X05║ @X0BICEBREAKER @X08» crack the 4-glyph ICE          @X05║", ct);
        await t.WriteLineAsync("@X05╚════════════════════════════════════════════════╝", ct);
        await t.WriteLineAsync("@X08  glyphs: @X0FA B C D E F@X08   type 4 letters. 8 attempts. exact=pos  ice=wrong pos", ct);
        if (scores.Count > 0)
        {
            await t.WriteLineAsync("@X0D  Hall of chrome:", ct);
            // Fewest tries ranks first, with lower elapsed milliseconds breaking ties.
            foreach (var s in scores.OrderBy(x => x.Tries).ThenBy(x => x.Ms).Take(5))
                await t.WriteLineAsync($"    @X0B{s.Handle,-12} @X0A{s.Tries} tries @X08{s.Ms}ms", ct);
        }
        var start = Environment.TickCount64;
        var won = false;
        for (var round = 1; round <= 8; round++)
        {
            await t.WriteAsync($"@X08[{round}/8] @X0BICE> @X0F", ct);
            var guessRaw = (await t.ReadLineAsync(8, false, ct)).Trim().ToUpperInvariant();
            // take first 4 valid glyphs
            var guess = guessRaw.Where(c => glyphs.Contains(c)).Take(4).ToArray();
            // Decrementing round before continue keeps invalid input from using up an attempt.
            if (guess.Length < 4) { await t.WriteLineAsync("@X0C  Need 4 letters. Example: ABCD", ct); round--; continue; }
            int exact = 0, near = 0;
            // used marks secret positions already consumed, so a repeated glyph is counted once.
            // For secret AABC and guess ABAA, this gives 1 exact and 2 ice, because the last A
            // finds no unused A.
            var used = new bool[4];
            var matched = new bool[4];
            for (var i = 0; i < 4; i++)
                if (guess[i] == secret[i]) { exact++; used[i] = matched[i] = true; }
            for (var i = 0; i < 4; i++)
            {
                // Guess positions already counted as exact are skipped so they don't also count as
                // ice.
                if (matched[i]) continue;
                for (var j = 0; j < 4; j++)
                    if (!used[j] && guess[i] == secret[j]) { near++; used[j] = true; break; }
            }
            await t.WriteLineAsync($"  @X0A{exact} exact  @X0D{near} ice  @X08{new string(guess)}", ct);
            if (exact == 4)
            {
                won = true;
                var ms = (int)(Environment.TickCount64 - start);
                // Fewer rounds earn more credits: round 1 gives 130 and round 8 gives 60.
                ctx.User.Credits += 50 + (9 - round) * 10;
                scores.Add(new Score { Handle = ctx.User.Handle, Tries = round, Ms = ms });
                // The saved list is cut to 20 entries ranked by tries only.
                await ctx.Store.SetJsonAsync("hall",
                    scores.OrderBy(x => x.Tries).Take(20).ToList(), ct);
                await t.WriteLineAsync("@X0A  ICE down. +credits. Net is yours.", ct);
                ctx.Host.Log($"{ctx.User.Handle} cracked ICE in {round}");
                break;
            }
        }
        if (!won)
        {
            await t.WriteLineAsync("@X0C  Trace complete. ICE was @X0F" + new string(secret), ct);
            // A loss costs 10 credits but never takes the balance below zero.
            ctx.User.Credits = Math.Max(0, ctx.User.Credits - 10);
        }
        await t.PauseAsync(ct);
    }

    private sealed class Score { public string Handle { get; set; } = ""; public int Tries { get; set; } public int Ms { get; set; } }
}
