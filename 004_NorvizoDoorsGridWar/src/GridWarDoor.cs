/*
 * Runs a turn-based arena game inside a door host. It loads the player's fighter sheet and a
 * shared list of earlier players' sheets, then loops on a menu: spend credits on stat upgrades, or
 * fight a generated drone or a copy of a stored sheet. Fights work on local hit-point copies, so
 * the sheet itself changes only through upgrades and the win/loss counts. However the loop ends,
 * the finally block saves the sheet and merges it into the shared list.
 */
using Norvizo.Sdk;

namespace Norvizo.Doors.GridWar;

public sealed class GridWarDoor : IDoorModule
{
    public DoorManifest Manifest { get; } = new()
    {
        Id = "gridwar", Name = "GRID WAR", Version = "1.0.0", Author = "Oblivion/3",
        Description = "Arena fights. Persistent chrome.", MinSecurity = 20, MenuKey = 'G'
    };

    private sealed class Fighter
    {
        public string Handle { get; set; } = "";
        public int Hp { get; set; }
        public int Atk { get; set; }
        public int Def { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        /// <summary>
        /// Field-by-field copy, so a ghost being fought or stored is never the same object as a
        /// list entry or the live sheet.
        /// </summary>
        public Fighter Clone() => new() { Handle = Handle, Hp = Hp, Atk = Atk, Def = Def, Wins = Wins, Losses = Losses };
    }

    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t = ctx.Terminal;
        // A user with no stored sheet starts at HP 20, ATK 4, DEF 2 with no record.
        var me = await ctx.Store.GetUserJsonAsync<Fighter>(ctx.User.Id, "sheet", ct)
                 ?? new Fighter { Handle = ctx.User.Handle, Hp = 20, Atk = 4, Def = 2 };
        var ghosts = await ctx.Store.GetJsonAsync<List<Fighter>>("ghosts", ct) ?? new();

        try
        {
            while (!ct.IsCancellationRequested)
            {
                await t.ClearAsync(ct);
                await t.WriteLineAsync("@X0C╔════════════════════════════════════════════════╗", ct);
                await t.WriteLineAsync("@X0C║ @X0FGRID WAR @X08» afterlife of last night's runners @X0C║", ct);
                await t.WriteLineAsync("@X0C╚════════════════════════════════════════════════╝", ct);
                await t.WriteLineAsync($"@X08  {me.Handle}  HP @X0A{me.Hp}@X08  ATK @X0C{me.Atk}@X08  DEF @X0B{me.Def}@X08  W/L @X0F{me.Wins}/{me.Losses}", ct);
                await t.WriteLineAsync($"@X08  wallet @X0E{ctx.User.Credits}", ct);
                await t.WriteLineAsync("@X0B  [F]ight CPU  [P]layer ghost  [U]pgrade  [Q]uit", ct);
                await t.WriteAsync("@X07  > ", ct);
                var k = char.ToUpperInvariant(await t.ReadKeyAsync(ct));
                await t.WriteLineAsync("", default);
                if (k == 'Q') break;
                if (k == 'U')
                {
                    await t.WriteLineAsync("@X08  40c ATK+1   40c DEF+1   30c HP+4", ct);
                    await t.WriteAsync("@X0B  A/D/H: ", ct);
                    var u = char.ToUpperInvariant(await t.ReadKeyAsync(ct)); await t.WriteLineAsync("", default);
                    // The balance is checked before each deduction, so credits never go negative
                    // here; a short balance or any other key prints a refusal and redraws the
                    // menu.
                    if (u == 'A' && ctx.User.Credits >= 40) { ctx.User.Credits -= 40; me.Atk++; }
                    else if (u == 'D' && ctx.User.Credits >= 40) { ctx.User.Credits -= 40; me.Def++; }
                    else if (u == 'H' && ctx.User.Credits >= 30) { ctx.User.Credits -= 30; me.Hp += 4; }
                    else await t.WriteLineAsync("@X0C  Can't.", ct);
                    continue;
                }
                Fighter foe;
                // Choosing P with no stored ghosts falls back to a drone that scales with wins: at
                // 7 wins it has HP 19, ATK 5, DEF 2.
                if (k == 'P' && ghosts.Count > 0)
                    foe = ghosts[Random.Shared.Next(ghosts.Count)].Clone();
                else
                    foe = new Fighter { Handle = "NETWATCH-DRONE", Hp = 12 + me.Wins, Atk = 3 + me.Wins / 3, Def = 1 + me.Wins / 4 };
                await t.WriteLineAsync($"@X0C  VS {foe.Handle} HP {foe.Hp} ATK {foe.Atk}", ct);
                // Only these copies lose hit points, so a loss never lowers the stored Hp.
                int hp = me.Hp, fhp = foe.Hp;
                while (hp > 0 && fhp > 0)
                {
                    // The player strikes first. Damage is attack minus half the defender's defence
                    // (integer division) plus 0 to 2, floored at 1, so every fight ends; ATK 4
                    // against DEF 2 deals 3 to 5. The foe strikes back only if it survived.
                    fhp -= Math.Max(1, me.Atk - foe.Def / 2 + Random.Shared.Next(0,3));
                    if (fhp > 0) hp -= Math.Max(1, foe.Atk - me.Def / 2 + Random.Shared.Next(0,3));
                    await t.WriteLineAsync($"  @X0Ayou {Math.Max(0,hp),2}  @X0Cthem {Math.Max(0,fhp),2}", ct);
                }
                if (hp > 0) { me.Wins++; ctx.User.Credits += 25; await t.WriteLineAsync("@X0A  Grid clear. +25c", ct); }
                else { me.Losses++; await t.WriteLineAsync("@X0C  Flatlined. The ghost keeps your last sheet.", ct); }
                await t.PauseAsync(ct);
            }
        }
        finally
        {
            // The sheet and ghosts are saved when the loop ends, on a hangup too, so what spent
            // credits bought is kept.
            await ctx.Store.SetUserJsonAsync(ctx.User.Id, "sheet", me, default);
            // Any entry with the same handle, ignoring case, is dropped before a fresh copy is
            // appended, so each handle appears once and the newest sheet is last.
            var all = ghosts.Where(x => !x.Handle.Equals(me.Handle, StringComparison.OrdinalIgnoreCase)).ToList();
            all.Add(me.Clone());
            // Keeps only the 20 most recently added ghosts.
            await ctx.Store.SetJsonAsync("ghosts", all.TakeLast(20).ToList(), default);
            ctx.Host.Log($"{ctx.User.Handle} left GRID WAR {me.Wins}-{me.Losses}");
        }
    }
}
