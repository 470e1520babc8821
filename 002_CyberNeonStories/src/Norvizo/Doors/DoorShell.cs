/*
 * Holds shared helpers for door modules: a single lock that serializes engine access, a per-door
 * data folder, and terminal prompts and output formatting.
 */
using Norvizo.Sdk;
namespace Norvizo.Doors;

internal static class DoorShell
{
    /// <summary>
    /// One lock for all sessions; callers hold it only around synchronous engine work.
    /// </summary>
    public static readonly object Gate=new();

    public static string Folder(string id)
    {
        // For example, "cyberneon" maps to data/doors/cyberneon under the application directory;
        // the folder is created if it is missing.
        var p=Path.Combine(AppContext.BaseDirectory,"data","doors",id);
        Directory.CreateDirectory(p); return p;
    }

    public static async Task Banner(IDoorTerminal t,string title,string tag,CancellationToken ct)
    {
        // The screen is cleared first, so each banner starts a fresh page.
        await t.ClearAsync(ct);
        await t.WriteLineAsync("@X05╔════════════════════════════════════════════════════════════════════════════╗",ct);
        await t.WriteLineAsync($"@X05║ @X0B{title,-20} @X08» @X0F{tag}",ct);
        await t.WriteLineAsync("@X05╚════════════════════════════════════════════════════════════════════════════╝",ct);
    }

    public static async Task Show(IDoorTerminal t,bool ok,string title,string text,CancellationToken ct)
    {
        // The title color code depends on whether the action succeeded.
        await t.WriteLineAsync((ok?"@X0A":"@X0C")+title,ct);
        await Print(t,text??"",ct);
        await t.PauseAsync(ct);
    }

    public static async Task Print(IDoorTerminal t,string text,CancellationToken ct)
    {
        if(string.IsNullOrEmpty(text))return;
        // CRLF is normalized first so that splitting on LF leaves no stray CR.
        foreach(var line in text.Replace("\r\n","\n").Split('\n'))
            await t.WriteLineAsync("@X07"+line,ct);
    }

    public static async Task<char> Key(IDoorTerminal t,CancellationToken ct)
    {
        char k=char.ToUpperInvariant(await t.ReadKeyAsync(ct));
        // Enter echoes as an empty line instead of a raw carriage return.
        await t.WriteLineAsync(k=='\r'?"":k.ToString(),ct); return k;
    }

    public static async Task<string> Ask(IDoorTerminal t,string prompt,int max,CancellationToken ct)
    {
        await t.WriteAsync("@X0B  "+prompt+": @X0F",ct);
        return (await t.ReadLineAsync(max,false,ct)).Trim();
    }

    public static async Task<int?> AskInt(IDoorTerminal t,string prompt,CancellationToken ct)
    {
        var s=await Ask(t,prompt,12,ct);
        // Returns null for blank or non-numeric input, so callers can cancel.
        return int.TryParse(s,out int n)?n:null;
    }

    public static Task Result(IDoorTerminal t,bool ok,string title,string text,string flavor,CancellationToken ct)
    {
        var body=text??"";
        // Flavor goes on its own line after the text, or stands alone if there is no text.
        if(!string.IsNullOrEmpty(flavor)) body=string.IsNullOrEmpty(body)?flavor:body+"\n"+flavor;
        return Show(t,ok,string.IsNullOrEmpty(title)?(ok?"OK":"No"):title,body,ct);
    }
}
