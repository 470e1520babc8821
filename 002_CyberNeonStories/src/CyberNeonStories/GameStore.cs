/*
 * Keeps one game state in a JSON file inside a given folder. It loads or creates the state on
 * construction and writes it back with Newtonsoft.Json on Save and ResetGame.
 */
using Newtonsoft.Json;
using System.IO;
namespace CyberNeonStories
{
    public sealed class GameStore
    {
        public string Path { get; }
        public GameState State { get; private set; }
        public GameStore(string folder)
        {
            Directory.CreateDirectory(folder);
            Path = System.IO.Path.Combine(folder, "cyber-neon-stories.json");
            Load();
        }
        public void Load()
        {
            if (File.Exists(Path))
            {
                // A file holding JSON null yields a fresh 12-turn game. Malformed JSON throws out
                // of Load.
                State = JsonConvert.DeserializeObject<GameState>(File.ReadAllText(Path))
                    ?? WorldGen.NewGame(12);
                if (State.Characters == null)
                {
                    // Rebuilds the game, keeping TurnsPerDay when it is positive, and returns
                    // without saving, so the file keeps its old content until the next Save.
                    State = WorldGen.NewGame(State.TurnsPerDay > 0 ? State.TurnsPerDay : 12);
                    return;
                }
                if (WorldGen.EnsureWorld(State))
                    Save();
            }
            else
            {
                State = WorldGen.NewGame(12);
                Save();
            }
        }
        public void Save() => File.WriteAllText(Path,
            JsonConvert.SerializeObject(State, Formatting.Indented));
        public void ResetGame(int turnsPerDay)
        {
            State = WorldGen.NewGame(turnsPerDay);
            Save();
        }
    }
}
