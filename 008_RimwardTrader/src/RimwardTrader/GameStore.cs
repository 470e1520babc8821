/*
 * Keeps the whole GameState in one indented JSON file, rimward-trader.json, in the given folder.
 * The constructor creates the folder and loads at once, so State is set before any caller uses it.
 * Load reads and repairs an existing file, or builds and saves a default game of 15 turns per day,
 * size 500, 90 days and corsair density 1. Save does nothing while Quiet is set, and ResetGame
 * replaces State and saves it.
 */
using Newtonsoft.Json;

namespace RimwardTrader;

public sealed class LedgerProof
{
    /// <summary>
    /// Keeps the first 12 of the 32 hex digits in a hyphen-free Guid.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..12];
    public int ActorUserId { get; set; }
    public int TargetUserId { get; set; }
    public string Kind { get; set; } = "";
    public string ActorName { get; set; } = "";
    public string TargetKey { get; set; } = "";
    public string TargetName { get; set; } = "";
    public System.DateTime WhenUtc { get; set; } = System.DateTime.UtcNow;
}

public sealed class GameStore
{
    public string Path { get; }
    public GameState State { get; private set; } = null!;
    public bool Quiet { get; set; }

    public GameStore(string folder)
    {
        Directory.CreateDirectory(folder);
        Path = System.IO.Path.Combine(folder, "rimward-trader.json");
        Load();
    }

    public void Load()
    {
        if (File.Exists(Path))
        {
            // A file that deserializes to null gets the default game; this branch never saves, so
            // repairs reach disk only on a later Save.
            State = JsonConvert.DeserializeObject<GameState>(File.ReadAllText(Path)) ?? WorldGen.NewGame(15, 500, 90, 1);
            if (State.GalaxySize < 100) State.GalaxySize = 500;
            if (State.Sectors is null || State.Sectors.Count == 0)
                State = WorldGen.NewGame(State.TurnsPerDay > 0 ? State.TurnsPerDay : 15, State.GalaxySize, State.ChronicleDays, State.CorsairDensity);
            return;
        }
        State = WorldGen.NewGame(15, 500, 90, 1);
        Save();
    }

    public void Save()
    {
        if (Quiet) return;
        File.WriteAllText(Path, JsonConvert.SerializeObject(State, Formatting.Indented));
    }

    public void ResetGame(int turnsPerDay, int galaxySize, int chronicleDays, int corsairDensity = 1)
    {
        State = WorldGen.NewGame(turnsPerDay, galaxySize, chronicleDays, corsairDensity);
        Save();
    }
}
