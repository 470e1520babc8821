using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Norvizo.Sdk;

/// <summary>
/// A door program runs on a node as a Task. Return when the user quits; cooperate with cancellationToken.
/// </summary>
public interface IDoorModule
{
    DoorManifest Manifest { get; }
    /// <summary>
    /// The task should finish when the user quits and stop early once cancellationToken is
    /// cancelled, since a node runs the door until one of these happens.
    /// </summary>
    Task RunAsync(IDoorContext ctx, CancellationToken cancellationToken);
}

/// <summary>Load/save program-local data (per program, optionally per user).</summary>
public interface IDoorStore
{
    /// <summary>
    /// Returns null or default when nothing is stored under key.
    /// </summary>
    Task<T?> GetJsonAsync<T>(string key, CancellationToken ct = default);
    Task SetJsonAsync<T>(string key, T value, CancellationToken ct = default);
    /// <summary>
    /// User variants key data by userId as well as key, so the same key can hold separate values
    /// per user.
    /// </summary>
    Task<T?> GetUserJsonAsync<T>(int userId, string key, CancellationToken ct = default);
    Task SetUserJsonAsync<T>(int userId, string key, T value, CancellationToken ct = default);
}

public interface IDoorContext
{
    IDoorUser User { get; }
    IDoorTerminal Terminal { get; }
    IDoorStore Store { get; }
    IDoorHost Host { get; }
}

/// <summary>Host-only callbacks (online users, logging).</summary>
public interface IDoorHost
{
    string BoardName { get; }
    string SysopName { get; }
    IReadOnlyList<string> OnlineHandles();
    void Log(string message);
    /// <summary>
    /// Charges time to the current caller.
    /// </summary>
    void ChargeMinutes(int minutes);
}
