using System.Text.Json;
using Norvizo.Data;
using Norvizo.Sdk;
using Norvizo.Session;

namespace Norvizo.Host;

/// <summary>What the board hands a door: the caller, their terminal, the door's store and the host.</summary>
public sealed class DoorContext : IDoorContext
{
    /// <summary>
    /// Built per caller and door. The store is keyed by the manifest's id, so two doors with the
    /// same id share their data.
    /// </summary>
    public DoorContext(BoardRuntime rt, AnsiIo io, DoorManifest door)
    {
        User = new DoorUser(io);
        Terminal = io;
        Store = new DoorStore(rt.Db, door.Id);
        Host = new DoorHost(rt, io);
    }

    public IDoorUser User { get; }
    public IDoorTerminal Terminal { get; }
    public IDoorStore Store { get; }
    public IDoorHost Host { get; }

    private sealed class DoorUser(AnsiIo io) : IDoorUser
    {
        /// <summary>
        /// Reads the caller's live user object on every access, so a caller must be logged in.
        /// Credits writes land on that same object.
        /// </summary>
        private User Me => io.User!;
        public int Id => Me.Id;
        public string Handle => Me.Handle;
        public string Location => Me.Location;
        public int Security => Me.Security;
        public int Node => io.Node;
        public int TimeLeftMinutes => io.TimeLeft();
        public bool IsSysop => Me.Security >= Access.CoSysop;

        public int Credits
        {
            get => Me.Credits;
            set => Me.Credits = value;
        }
    }

    /// <summary>Values as JSON in door_kv, scoped by the door's id, and by user for the user variants.</summary>
    private sealed class DoorStore(BbsDb db, string doorId) : IDoorStore
    {
        /// <summary>
        /// Door "trivia" and user 7 give "door:trivia:user:7", and with no user the scope is
        /// "door:trivia", so board-wide and per-user keys never collide.
        /// </summary>
        private string Scope(int? userId) => userId is null ? $"door:{doorId}" : $"door:{doorId}:user:{userId}";

        /// <summary>
        /// A missing key gives default(T) rather than an error.
        /// </summary>
        private T? Get<T>(int? userId, string key) =>
            db.DoorGet(Scope(userId), key) is { } json ? JsonSerializer.Deserialize<T>(json) : default;

        private void Set<T>(int? userId, string key, T value) => db.DoorSet(Scope(userId), key, JsonSerializer.Serialize(value));

        /// <summary>
        /// The store works synchronously: the token is never consulted and the returned task is
        /// already complete.
        /// </summary>
        public Task<T?> GetJsonAsync<T>(string key, CancellationToken ct = default) => Task.FromResult(Get<T>(null, key));

        public Task SetJsonAsync<T>(string key, T value, CancellationToken ct = default)
        {
            Set(null, key, value);
            return Task.CompletedTask;
        }

        public Task<T?> GetUserJsonAsync<T>(int userId, string key, CancellationToken ct = default) => Task.FromResult(Get<T>(userId, key));

        public Task SetUserJsonAsync<T>(int userId, string key, T value, CancellationToken ct = default)
        {
            Set(userId, key, value);
            return Task.CompletedTask;
        }
    }

    private sealed class DoorHost(BoardRuntime rt, AnsiIo io) : IDoorHost
    {
        public string BoardName => rt.Opt.BoardName;
        public string SysopName => rt.Opt.SysopName;
        /// <summary>
        /// Assumes every listed caller has a user attached.
        /// </summary>
        public IReadOnlyList<string> OnlineHandles() => rt.Callers().Select(c => c.User!.Handle).ToList();
        public void Log(string message) => rt.Db.Syslog(message);
        public void ChargeMinutes(int minutes) => io.User!.MinutesToday += minutes;
    }
}
