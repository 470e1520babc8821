/*
 * Text terminal a door program reaches through IDoorContext.Terminal; every member except Width
 * and Height returns a Task and takes an optional cancellation token defaulting to none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norvizo.Sdk;

public interface IDoorTerminal
{
    int Width { get; }
    int Height { get; }
    Task ClearAsync(CancellationToken ct = default);
    Task WriteAsync(string text, CancellationToken ct = default);
    Task WriteLineAsync(string text = "", CancellationToken ct = default);
    /// <summary>
    /// Line input allows up to 80 characters unless maxLength says otherwise, with password off by
    /// default.
    /// </summary>
    Task<string> ReadLineAsync(int maxLength = 80, bool password = false, CancellationToken ct = default);
    Task<char> ReadKeyAsync(CancellationToken ct = default);
    /// <summary>y/n — returns true if user chose yes.</summary>
    Task<bool> YesNoAsync(string prompt, bool defaultYes = true, CancellationToken ct = default);
    Task PauseAsync(CancellationToken ct = default);
}
