/*
 * Owns the game's JSON save file and the GameState loaded from it, and edits the neighbouring
 * Nortazo module's JSON file. The constructor creates the folder, fixes the path and loads at
 * once, so State is set before any other call. Load falls back to a new world when the file is
 * missing, deserializes to null, or fails the catalog-size check. ResetGame writes a fresh world
 * and then rewrites the Nortazo file, while the drain and unmake calls edit Nortazo traveler
 * entries in place as loose JSON. Each Nortazo call finds that file through NortazoPath and
 * catches exceptions, reporting failure as false or doing nothing.
 */
using System.IO;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MedievalQuest;

public sealed class GameStore
{
    public string Path { get; }
    public GameState State { get; private set; }
    public GameStore(string folder)
    {
        // Path has to be set before Load, which reads it; the file name inside folder is fixed.
        Directory.CreateDirectory(folder); Path=System.IO.Path.Combine(folder,"medieval-quest.json"); Load();
    }
    public void Load()
    {
        if(File.Exists(Path))
        {
            // A file that deserializes to null is replaced by a new world at 12 turns a day.
            State=JsonConvert.DeserializeObject<GameState>(File.ReadAllText(Path))??WorldGen.NewGame(12);
            // A save with a kit list that is not exactly 11 entries, or fewer than 160 spells, is
            // thrown away; the rebuild keeps the old turns per day when positive, else 12, and it
            // is not written until the next Save.
            if(State.ClassKits==null||State.ClassKits.Count!=11||State.Spells==null||State.Spells.Count<160)
            {
                State=WorldGen.NewGame(State.TurnsPerDay>0?State.TurnsPerDay:12);
                return;
            }
            // Writes to disk only when EnsureCatalog reports true.
            if(WorldGen.EnsureCatalog(State)) Save();
        }
        else { State=WorldGen.NewGame(12); Save(); }
    }
    /// <summary>
    /// Overwrites the whole file with indented JSON of the current State.
    /// </summary>
    public void Save() => File.WriteAllText(Path,JsonConvert.SerializeObject(State,Formatting.Indented));

    /// <summary>Reforge the world. Also resets the sibling Nortazo save so nobody is mid-dungeon in a dead world.</summary>
    public bool ResetGame(int turnsPerDay,int? roadTurnsPerDay=null)
    {
        // The game file is saved first; the returned flag reports only whether the Nortazo file
        // was rewritten, so false can also mean Nortazo is absent.
        State=WorldGen.NewGame(turnsPerDay);
        Save();
        return ResetNortazoIfPresent(roadTurnsPerDay);
    }

    public bool NortazoInstalled()
    {
        // Any exception while probing the folders counts as not installed.
        try { return NortazoPath(out _,out _); } catch { return false; }
    }

    /// <summary>Sibling Nortazo folder next to this module's data folder, or a DesktopModules/Nortazo folder further up. False when neither exists.</summary>
    bool NortazoPath(out string? roadDir,out string? roadFile)
    {
        roadDir=null; roadFile=null;
        // The Nortazo folder is looked for beside the data folder: a save at
        // A/B/medieval-quest.json leads to A/Nortazo/nortazo.json, and either that file or just
        // that folder is enough.
        var dataDir=System.IO.Path.GetDirectoryName(Path);
        if(string.IsNullOrEmpty(dataDir))return false;
        var doorsData=Directory.GetParent(dataDir);
        if(doorsData==null)return false;
        roadDir=System.IO.Path.Combine(doorsData.FullName,"Nortazo");
        roadFile=System.IO.Path.Combine(roadDir,"nortazo.json");
        bool has=File.Exists(roadFile)||Directory.Exists(roadDir);
        if(!has)
        {
            // Fallback goes two levels above the parent and looks for DesktopModules/Nortazo.
            // roadDir and roadFile still point at the sibling path in that case.
            var siteRoot=doorsData.Parent?.Parent;
            if(siteRoot!=null)
                has=Directory.Exists(System.IO.Path.Combine(siteRoot.FullName,"DesktopModules","Nortazo"));
        }
        return has;
    }

    /// <summary>Zero the character's Nortazo turns for today, adding them at the starting room when absent.</summary>
    public bool DrainNortazoTurns(int characterId)
    {
        try
        {
            if(characterId<1)return false;
            if(!NortazoPath(out var roadDir,out var roadFile))return false;
            Directory.CreateDirectory(roadDir!);
            // A missing file starts from an empty object, so a first drain creates nortazo.json
            // holding only Travelers.
            var root=File.Exists(roadFile!)?JObject.Parse(File.ReadAllText(roadFile!)):new JObject();
            if(root==null)return false;
            // Without a TurnsPerDay value the Nortazo default applies; zero or less returns false
            // before anything is written.
            var tpd=(int?)root["TurnsPerDay"]??Nortazo.RoadClock.DefaultTurns;
            if(tpd<=0)return false;
            var trav=root["Travelers"] as JArray; if(trav==null){trav=new JArray();root["Travelers"]=trav;}
            JObject? e=null;
            // Only the first entry with this CharacterId is updated.
            foreach(var t in trav){ if(t is JObject j && (int?)j["CharacterId"]==characterId){e=j;break;} }
            // The reset date is the local calendar date, not UTC.
            var today=DateTime.Now.Date;
            if(e==null)
            {
                // A new traveler starts at Nortazo.Atlas.Start with zero turns.
                e=new JObject{["CharacterId"]=characterId,["RoomId"]=Nortazo.Atlas.Start,["Turns"]=0,["LastResetDate"]=today};
                trav.Add(e);
            }
            else
            {
                e["Turns"]=0;e["LastResetDate"]=today;
            }
            File.WriteAllText(roadFile!,root.ToString(Formatting.Indented));
            return true;
        }
        catch{return false;}
    }

    /// <summary>Remove the character's Nortazo traveler entries.</summary>
    public void UnmakeNortazoTraveler(int characterId)
    {
        try
        {
            if(characterId<1)return;
            if(!NortazoPath(out _,out var roadFile))return;
            if(!File.Exists(roadFile!))return;
            var root=JObject.Parse(File.ReadAllText(roadFile!));
            if(root==null)return;
            var trav=root["Travelers"] as JArray; if(trav==null)return;
            // Walking backwards lets RemoveAt drop every matching entry without skipping the one
            // after it.
            for(int i=trav.Count-1;i>=0;i--)
                if(trav[i] is JObject e && (int?)e["CharacterId"]==characterId)trav.RemoveAt(i);
            // The file is rewritten even when nothing matched.
            File.WriteAllText(roadFile!,root.ToString(Formatting.Indented));
        }
        catch{}
    }

    static int ClampRoadTurns(int n)
    {
        // Only 0, 25, 50, 75 and 100 pass through; 30, for example, becomes
        // Nortazo.RoadClock.DefaultTurns.
        foreach(var v in new[]{0,25,50,75,100}) if(n==v)return n;
        return Nortazo.RoadClock.DefaultTurns;
    }

    /// <summary>Reset Nortazo's per-day clock + travelers when a fresh world is forged, and adopt the siblings' new cadence.</summary>
    bool ResetNortazoIfPresent(int? roadTurnsPerDay)
    {
        try
        {
            if(!NortazoPath(out var roadDir,out var roadFile))return false;
            var n=ClampRoadTurns(roadTurnsPerDay??Nortazo.RoadClock.DefaultTurns);
            Directory.CreateDirectory(roadDir!);
            // The whole file is replaced: travelers and dungeons start empty, AdoptTurnsPerDay is
            // set, and History holds one UTC-stamped line whose wording depends on whether n is
            // zero.
            var roadState=new
            {
                TurnsPerDay=n,AdoptTurnsPerDay=true,Travelers=Array.Empty<object>(),Dungeons=Array.Empty<object>(),
                History=new[]{new{When=DateTime.UtcNow,Line=(n<=0?"The Quest chronicle began again. The road is unmetered.":$"The Quest chronicle began again. The road is {n} turns a day.")}}
            };
            File.WriteAllText(roadFile!,JsonConvert.SerializeObject(roadState,Formatting.Indented));
            return true;
        }
        catch{return false;}
    }
}
