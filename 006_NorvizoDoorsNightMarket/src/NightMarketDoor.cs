/*
 * Runs a shop screen where the user buys items from a fixed catalog with credits, fences items
 * back for credits, or rolls a random street event, until they press Q or the session is
 * cancelled. The user's pack is a list of item names loaded from per-user JSON storage before the
 * loop. Buying, selling and events all change that in-memory list and `ctx.User.Credits` directly.
 * Each pass clears the terminal, redraws the stall, handles one key, then pauses.
 */
using Norvizo.Sdk;

namespace Norvizo.Doors.NightMarket;

public sealed class NightMarketDoor : IDoorModule
{
    public DoorManifest Manifest { get; } = new()
    {
        Id = "nightmarket",
        Name = "NIGHT MARKET",
        Version = "1.0.0",
        Author = "Oblivion/3",
        Description = "Buy and fence chrome between jobs.",
        MinSecurity = 10,
        MenuKey = 'N',
    };

    /// <summary>
    /// Array order sets the menu numbers 1 to 7. Fencing finds prices by item name, so a renamed
    /// entry makes saved packs holding the old name refund the flat 20c.
    /// </summary>
    private static readonly Item[] Catalog =
    [
        new("Kiroshi Optics", 80), new("Mantis Blades", 120), new("Syn-Lungs", 60),
        new("Kerenzikov", 150), new("Sandevistan", 200), new("Mono-wire", 90),
        new("Subdermal Armor", 70),
    ];

    private sealed record Item(string Name, int Price);

    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t = ctx.Terminal;
        // When nothing is stored under "pack", the null result becomes an empty list, so a new
        // user starts with nothing.
        var pack = await ctx.Store.GetUserJsonAsync<List<string>>(ctx.User.Id, "pack", ct) ?? new();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await t.ClearAsync(ct);
                await t.WriteLineAsync("@X05╔════════════════════════════════════════════════╗", ct);
                await t.WriteLineAsync("@X05║ @X0BNIGHT MARKET @X08» no questions. cash only.     @X05║", ct);
                await t.WriteLineAsync("@X05╚════════════════════════════════════════════════╝", ct);
                await t.WriteLineAsync($"@X08  {ctx.User.Handle}  @X0E{ctx.User.Credits}c", ct);
                await t.WriteLineAsync("@X0D  Stall:", ct);
                for (var i = 0; i < Catalog.Length; i++)
                    await t.WriteLineAsync($"    @X0B{i + 1}@X08. @X0F{Catalog[i].Name,-20} @X0E{Catalog[i].Price}c", ct);
                await t.WriteLineAsync("@X08  Pack: @X07" + (pack.Count == 0 ? "(empty)" : string.Join(", ", pack)), ct);
                await t.WriteLineAsync("@X0B  [B]uy  [S]ell  [E]vent  [Q]uit", ct);
                await t.WriteAsync("@X07  > ", ct);
                // The key is upper-cased so lowercase input works. Any other key changes nothing
                // and just reaches the pause and redraw.
                var c = char.ToUpperInvariant(await t.ReadKeyAsync(ct));
                await t.WriteLineAsync("", default);
                if (c == 'Q') break;
                if (c == 'B')
                {
                    await t.WriteAsync("@X0B  #: ", ct);
                    var s = await t.ReadLineAsync(3, false, ct);
                    // Non-numbers and out-of-range values such as "0" or "8" are ignored without a
                    // message.
                    if (int.TryParse(s, out var n) && n >= 1 && n <= Catalog.Length)
                    {
                        var item = Catalog[n - 1];
                        // A price equal to the balance is allowed and leaves the user at 0c.
                        if (ctx.User.Credits >= item.Price)
                        {
                            ctx.User.Credits -= item.Price;
                            pack.Add(item.Name);
                            await t.WriteLineAsync("@X0A  Installed.", ct);
                        }
                        else await t.WriteLineAsync("@X0C  Not enough eddies.", ct);
                    }
                }
                else if (c == 'S' && pack.Count > 0)
                {
                    // This list is only shown when the pack has items. Pressing S with an empty
                    // pack falls through like an unknown key.
                    for (var i = 0; i < pack.Count; i++)
                        await t.WriteLineAsync($"    @X0B{i + 1}@X08. {pack[i]}", ct);
                    await t.WriteAsync("@X0B  fence #: ", ct);
                    var s = await t.ReadLineAsync(3, false, ct);
                    if (int.TryParse(s, out var n) && n >= 1 && n <= pack.Count)
                    {
                        var name = pack[n - 1];
                        pack.RemoveAt(n - 1);
                        var price = Catalog.FirstOrDefault(c => c.Name == name)?.Price;
                        // The refund is half the catalog price, using integer division: Kerenzikov
                        // 150 gives 75 and Mono-wire 90 gives 45. A name not in the catalog gives
                        // 20.
                        var refund = price.HasValue ? price.Value / 2 : 20;
                        ctx.User.Credits += refund;
                        await t.WriteLineAsync($"@X0A  Fenced for {refund}c.", ct);
                    }
                }
                else if (c == 'E')
                {
                    // Next(3) returns 0, 1 or 2. A 1 with an empty pack shows the rain message
                    // instead of a loss.
                    var roll = Random.Shared.Next(3);
                    if (roll == 0)
                    {
                        ctx.User.Credits += 25;
                        await t.WriteLineAsync("@X0A  A corpo drops a credchip. +25c", ct);
                    }
                    else if (roll == 1 && pack.Count > 0)
                    {
                        // The item taken is the last in the list, which is the most recently
                        // bought if nothing else moved it.
                        var lost = pack[^1];
                        pack.RemoveAt(pack.Count - 1);
                        await t.WriteLineAsync($"@X0C  Scavs lift your {lost}.", ct);
                    }
                    else
                    {
                        await t.WriteLineAsync("@X08  Rain. Nobody talks. You walk.", ct);
                    }
                }
                // Waits for the user after every action, so the result can be read before the next
                // clear.
                await t.PauseAsync(ct);
            }
        }
        finally
        {
            // The pack is saved when the loop ends, on a hangup too, so what spent credits bought is
            // kept. Changes made during the session stay in memory until then.
            await ctx.Store.SetUserJsonAsync(ctx.User.Id, "pack", pack, default);
            // Logs the item count after the save.
            ctx.Host.Log($"{ctx.User.Handle} left Night Market with {pack.Count} pieces");
        }
    }
}
