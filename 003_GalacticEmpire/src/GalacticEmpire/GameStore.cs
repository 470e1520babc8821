/*
 * Keeps the one GameState in a single galaxy-empire JSON file inside the given folder and loads it
 * as soon as the store is built. It replaces unreadable or planet-less saves with a new game and
 * calls Grid.Use with the galaxy size after every load or reset. While Quiet is true, saving is
 * skipped.
 */
using System.IO;
using Newtonsoft.Json;

namespace GalacticEmpire
{
    public sealed class GameStore
    {
        public string Path { get; }
        public GameState State { get; private set; }

        public GameStore(string folder)
        {
            Directory.CreateDirectory(folder);
            Path = System.IO.Path.Combine(folder, "galactic-empire.json");
            Load();
        }

        public void Load()
        {
            if (File.Exists(Path))
            {
                State = JsonConvert.DeserializeObject<GameState>(File.ReadAllText(Path)) ?? WorldGen.NewGame();
                // Sizes below 25 are raised to 50 before the grid is set up.
                if (State.GalaxySize < 25) State.GalaxySize = 50;
                Grid.Use(State.GalaxySize);
                // A save with no planets is replaced by a fresh galaxy that keeps its size and
                // chronicle length, using 10 turns per day if the stored value is not positive.
                if (State.Planets == null || State.Planets.Count == 0)
                    State = WorldGen.NewGame(State.TurnsPerDay > 0 ? State.TurnsPerDay : 10, State.GalaxySize, State.ChronicleDays);
            }
            else
            {
                State = WorldGen.NewGame();
                Save();
            }
            Grid.Use(State.GalaxySize);
        }

        public void Save()
        {
            // Quiet is false by default, so the Save called from the constructor on a missing file
            // writes to disk.
            if (Quiet) return;
            File.WriteAllText(Path, JsonConvert.SerializeObject(State, Formatting.Indented));
        }

        public bool Quiet { get; set; }

        public void ResetGame(int turnsPerDay, int galaxySize, int chronicleDays)
        {
            State = WorldGen.NewGame(turnsPerDay, galaxySize, chronicleDays);
            Grid.Use(State.GalaxySize);
            Save();
        }
    }
}
