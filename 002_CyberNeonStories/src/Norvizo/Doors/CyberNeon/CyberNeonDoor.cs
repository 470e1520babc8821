/*
 * Runs one user's session of a street-themed role-playing door game on a text terminal, reached
 * from a host menu by its key. Each session builds a GameEngine over one GameStore that is shared
 * across the process, then loads the caller's character or walks them through creating one. A loop
 * redraws status and a menu and sends each keypress to an engine action, whose ActionResult is
 * then shown. Every engine or store access runs under the shared DoorShell.Gate lock. Terminal
 * reads and writes happen outside it, since C# cannot await inside a lock. An active fight takes
 * over the loop, and being in the sewers swaps in a movement menu.
 */
using CyberNeonStories;
using Norvizo.Sdk;
using static Norvizo.Doors.DoorShell;
namespace Norvizo.Doors.CyberNeon;

public sealed class CyberNeonDoor : IDoorModule
{
    public DoorManifest Manifest { get; } = new DoorManifest
    {
        Id="cyberneon", Name="CYBERNEON STORIES", Version="1.0.0", Author="Oblivion/3",
        Description="Street work, jack-in, Barrens bounties, sewers under the city. Paid in nuyen.",
        MinSecurity=10, MenuKey='C'
    };

    // One store for every session in the process, so no session saves a stale copy over another's moves.
    static GameStore? _store;

    public async Task RunAsync(IDoorContext ctx, CancellationToken ct)
    {
        var t=ctx.Terminal;
        await t.WriteLineAsync("@X08  Lighting the grid...",ct);
        // The store is created lazily on the first session and then reused by every later one.
        GameEngine eng; lock(Gate) eng=new GameEngine(_store??=new GameStore(Folder("cyberneon")));
        Character? me; lock(Gate) me=eng.GetByUser(ctx.User.Id);
        if(me==null){
            await Banner(t,"CYBERNEON","pick a body",ct);
            // A name shorter than three characters, including an empty reply, is replaced by the
            // user's handle; "Jo" becomes the handle.
            var name=await Ask(t,"Street name",25,ct); if(name.Length<3)name=ctx.User.Handle;
            await t.WriteAsync("@X0B  gender [M]ale [F]emale: @X0F",ct);
            // Any key other than F gives Male.
            var g=await Key(t,ct); var gender=g=='F'?"Female":"Male";
            for(int i=0;i<Catalogs.Archetypes.Length;i++){var a=Catalogs.Archetypes[i]; await t.WriteLineAsync($"  @X0B{i+1,2} @X0F{a.Name,-22} @X08{a.Blurb}",ct);}
            // Input that is not a number, or a number outside the list, falls back to the first
            // archetype; "0" gives ix -1, which resets to 0.
            var n=await AskInt(t,"archetype #",ct); int ix=(n??1)-1; if(ix<0||ix>=Catalogs.Archetypes.Length)ix=0;
            var arch=Catalogs.Archetypes[ix].Name;
            ActionResult? made; lock(Gate) made=eng.Create(ctx.User.Id,ctx.User.Handle,name,gender,arch);
            await Show(t,made!,ct);
            // If creation failed, the session ends after the message is shown.
            if(!made!.Ok)return;
            lock(Gate) me=eng.GetByUser(ctx.User.Id);
        }
        while(!ct.IsCancellationRequested)
        {
            // The character is fetched again each pass so the menu reflects changes made by other
            // sessions; Touch runs only when it still exists.
            lock(Gate){me=eng.GetByUser(ctx.User.Id); if(me!=null)eng.Touch(me);}
            // A character that has disappeared ends the session without the log line below.
            if(me==null)return;
            // A pending fight must be resolved before any other menu is offered; the loop then
            // starts again with fresh state.
            if(me.Fight!=null){ await FightLoop(t,eng,me,ct); continue; }
            // Room index 0 counts as being outside the sewers even when a dungeon exists.
            bool inSewers=me.Dungeon!=null && me.DungeonHere>0;
            await Banner(t,"CYBERNEON",$"{me.Name}  {me.Archetype}  {me.Title}",ct);
            await t.WriteLineAsync($"@X08  HP @X0C{me.Hp}/{me.MaxHp}  @X08nuyen @X0E{Coin.Format(me.Nuyen)}  @X08turns @X0A{me.Turns}  @X08XP @X07{me.Xp}  @X08lvl @X0B{me.Level}",ct);
            if(inSewers)
            {
                await SewerHud(t,me,ct);
                await t.WriteLineAsync("@X0B  [N/E/S/W]  [I]sten  [R]ummage  [K] room  [X]it pipes  [Q]uit",ct);
            }
            else
                await t.WriteLineAsync("@X0B  [M]ission  [J]ack-in  [B]arrens  [P]ipes  [S]hop  [D]oc  [H]ome  [L]evel  [N]ews  [Q]uit",ct);
            await t.WriteAsync("@X07  > ",ct);
            var k=await Key(t,ct); if(k=='Q')break;
            ActionResult? r=null;
            if(inSewers)
            {
                if(k=='N'||k=='E'||k=='S'||k=='W') lock(Gate) r=eng.SewerMove(me,char.ToLowerInvariant(k).ToString());
                else if(k=='I') lock(Gate) r=eng.SewerListen(me);
                else if(k=='R') lock(Gate) r=eng.SewerSearch(me);
                else if(k=='K') { var idx=await AskInt(t,"room index",ct); if(idx!=null)lock(Gate) r=eng.SewerRoom(me,idx.Value); }
                else if(k=='X') lock(Gate) r=eng.LeaveSewers(me);
            }
            else if(k=='M') lock(Gate) r=eng.Mission(me);
            else if(k=='J') lock(Gate) r=eng.JackIn(me);
            else if(k=='B') r=await Barrens(t,eng,me,ct);
            else if(k=='P') lock(Gate) r=eng.EnterSewers(me);
            else if(k=='S') r=await Shop(t,eng,me,ct);
            else if(k=='D') r=await Doc(t,eng,me,ct);
            else if(k=='H') r=await Home(t,eng,me,ct);
            else if(k=='L') lock(Gate) r=eng.LevelUp(me);
            else if(k=='N') { List<string> news; lock(Gate) news=eng.G.News.Take(12).Select(n=>n.When.ToLocalTime().ToString("MM-dd")+"  "+n.Text).ToList(); foreach(var n in news) await t.WriteLineAsync("@X08  "+n,ct); await t.PauseAsync(ct); }
            // Unknown keys leave r null and simply redraw the menu.
            if(r!=null) await Show(t,r,ct);
        }
        ctx.Host.Log(ctx.User.Handle+" left CyberNeon");
    }

    private static async Task SewerHud(IDoorTerminal t,Character me,CancellationToken ct)
    {
        // If no room matches the current index, the HUD prints nothing.
        var room=me.Dungeon?.FirstOrDefault(x=>x.Index==me.DungeonHere); if(room==null)return;
        var ways=GameEngine.VisibleDoors(room).Select(d=>d.Dir.ToUpperInvariant()).ToList();
        await t.WriteLineAsync($"@X08  chamber @X0F{room.Index}  @X08ways @X0B{string.Join(" ",ways)}  @X07{room.Flavor}",ct);
        if(!string.IsNullOrEmpty(room.Result)) await t.WriteLineAsync("@X07  "+room.Result,ct);
    }

    private static async Task FightLoop(IDoorTerminal t,GameEngine eng,Character me,CancellationToken ct)
    {
        // The loop continues until the engine clears Fight or the session is cancelled.
        while(me.Fight!=null && !ct.IsCancellationRequested)
        {
            var fs=me.Fight;
            await Banner(t,"CLASH",fs.FoeName+"  lvl "+fs.FoeLevel,ct);
            await t.WriteLineAsync($"@X08  you @X0C{me.Hp}/{me.MaxHp}  @X08foe @X0C{fs.FoeHp}/{fs.FoeMaxHp}  @X08round @X07{fs.Round}",ct);
            // Only the newest log line is shown.
            if(fs.Log!=null && fs.Log.Count>0) await t.WriteLineAsync("@X07  "+fs.Log[^1],ct);
            await t.WriteLineAsync("@X0B  [S]trike  [F]irearms  [G]renade  [T]stim  [H]ack",ct);
            await t.WriteAsync("@X07  blow> ",ct);
            var k=await Key(t,ct);
            // Any unlisted key defaults to a plain strike.
            string blow=k switch{'T'=>"stim",'G'=>"grenade",'F'=>"firearms",'H'=>"hack",_=>"strike"};
            ActionResult r; lock(Gate) r=eng.FightMove(me,blow);
            await Show(t,r,ct);
            // If the lookup returns null, the old reference is kept so the loop condition still
            // has an object to test.
            lock(Gate) me=eng.GetByUser(me.UserId)??me;
        }
    }

    private static async Task<ActionResult?> Barrens(IDoorTerminal t,GameEngine eng,Character me,CancellationToken ct)
    {
        List<(string Id,string Name,string Handle,int Level)> alive;
        // The bounty list is copied under the lock so it can be printed after the lock is
        // released.
        lock(Gate) alive=(me.Barrens??new List<HuntNpc>()).Select(n=>(n.Id,n.Name,n.Handle,n.Level)).ToList();
        if(alive.Count==0)
        {
            await t.WriteLineAsync("@X08  The Barrens are quiet. Come back after a day tick.",ct);
            await t.PauseAsync(ct);
            return null;
        }
        foreach(var n in alive) await t.WriteLineAsync($"    @X0C{n.Id}  @X0F{n.Name} @X08\"{n.Handle}\" lvl {n.Level}",ct);
        // An empty id cancels without calling the engine.
        var id=await Ask(t,"bounty id",12,ct); if(id.Length==0)return null;
        ActionResult r; lock(Gate) r=eng.BarrensHunt(me,id);
        return r;
    }

    private static async Task<ActionResult?> Shop(IDoorTerminal t,GameEngine eng,Character me,CancellationToken ct)
    {
        List<MarketItem> market; lock(Gate) market=(eng.G.Market??new List<MarketItem>()).ToList();
        // The listing is grouped by category, then by ascending rank.
        foreach(var m in market.OrderBy(x=>x.Category).ThenBy(x=>x.Rank))
            await t.WriteLineAsync($"    @X0F{m.Category,-8} r{m.Rank}  @X0E{Coin.Format(m.Cost),-10} @X07{m.Name}",ct);
        var cat=(await Ask(t,"category armor/weapon/deck/grenade/medical",12,ct)).ToLowerInvariant();
        // Both a category and a numeric rank are required, otherwise nothing is bought.
        var rank=await AskInt(t,"rank",ct); if(rank==null||cat.Length==0)return null;
        ActionResult r; lock(Gate) r=eng.BuyItem(me,cat,rank.Value);
        return r;
    }

    private static async Task<ActionResult?> Home(IDoorTerminal t,GameEngine eng,Character me,CancellationToken ct)
    {
        // Tricks offered at a new title wait here; with none waiting, Home Base sells the next home.
        List<StreetTrick> offer; lock(Gate) offer=(me.PendingTricks??new List<StreetTrick>()).ToList();
        if(offer.Count==0) { ActionResult r; lock(Gate) r=eng.BuyHome(me); return r; }
        for(int i=0;i<offer.Count;i++) await t.WriteLineAsync($"    @X0C{i+1}  @X0F{offer[i].Name}  @X08{offer[i].Buff} +{offer[i].Power}  @X07{offer[i].Summary}",ct);
        // Choices are 1-based, so only 1 to offer.Count is accepted; with three tricks, "2" learns
        // offer[1].
        var n=await AskInt(t,"trick #",ct); if(n==null||n<1||n>offer.Count)return null;
        ActionResult r2; lock(Gate) r2=eng.LearnTrick(me,offer[n.Value-1].Name);
        return r2;
    }

    private static async Task<ActionResult?> Doc(IDoorTerminal t,GameEngine eng,Character me,CancellationToken ct)
    {
        await t.WriteLineAsync("@X0B  [H]eal  [I]nstall ware  [B]ack",ct);
        await t.WriteAsync("@X07  doc> ",ct);
        var k=await Key(t,ct);
        if(k=='H') { ActionResult r; lock(Gate) r=eng.DocHeal(me); return r; }
        // Any key other than H or I, including B, returns to the menu without a result.
        if(k!='I') return null;
        List<WareItem> ware; lock(Gate) ware=(eng.G.StreetDoc??new List<WareItem>()).ToList();
        foreach(var w in ware) await t.WriteLineAsync($"    @X0C{w.Id}  @X0F{w.Name}  @X0E{Coin.Format(w.Cost)}  @X08meat {w.MeatCost} r{w.Rank}",ct);
        var id=await Ask(t,"ware id",12,ct); if(id.Length==0)return null;
        ActionResult r2; lock(Gate) r2=eng.BuyWare(me,id);
        return r2;
    }

    /// <summary>
    /// Passes the result's Flavor through so Result can append it beneath the text.
    /// </summary>
    private static Task Show(IDoorTerminal t,ActionResult r,CancellationToken ct)
        => Result(t,r.Ok,r.Title,r.Text,r.Flavor,ct);
}
