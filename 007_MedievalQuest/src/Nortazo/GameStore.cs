/*
 * Keeps one WorldState in a nortazo.json file inside a given folder. The constructor creates the
 * folder and loads; Load reads or seeds the file; Save writes the whole state back as indented
 * JSON.
 */
using System.IO;
using Newtonsoft.Json;

namespace Nortazo;

public sealed class GameStore
{
    public string Path { get; }
    public WorldState State { get; private set; }

    public GameStore(string folder)
    {
        Directory.CreateDirectory(folder);
        Path = System.IO.Path.Combine(folder, "nortazo.json");
        Load();
    }

    public void Load()
    {
        if (File.Exists(Path))
        {
            State = JsonConvert.DeserializeObject<WorldState>(File.ReadAllText(Path)) ?? new WorldState();
        }
        else
        {
            State = new WorldState();
            Save();
        }

        // Collections absent from the file deserialize as null; refilling them means later code
        // sees empty lists.
        State.Travelers ??= [];
        State.Chat ??= [];
        State.News ??= [];
        if (!State.TurnsChosen && State.TurnsPerDay <= 0) State.TurnsPerDay = RoadClock.DefaultTurns;
    }

    public void Save()
    {
        File.WriteAllText(Path, JsonConvert.SerializeObject(State, Formatting.Indented));
    }
}
