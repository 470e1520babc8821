/*
 * Lists the doors the caller's security admits and lets the caller pick one by its menu key. The
 * chosen door runs with a DoorContext built over the shared runtime and this connection. A door's
 * failure is logged and reported without ending the session, and the caller's record is saved
 * after every run.
 */
using Norvizo.Sdk;
using Norvizo.Session;

namespace Norvizo.Host;

/// <summary>[D]oors: the door menu and a door's run.</summary>
public sealed partial class BoardSession
{
    private async Task DoorsAsync(CancellationToken ct)
    {
        while (true)
        {
            Status("doors");
            // Filtered again on each pass, so the list follows the caller's current security.
            var doors = _rt.Doors.Where(d => d.Manifest.MinSecurity <= Me.Security).ToList();
            await ShowAsync("doors.ans", ct);
            await _io.WriteLineAsync(ct: ct);
            foreach (var d in doors)
            {
                await _io.WriteLineAsync($"@X0B  [{d.Manifest.MenuKey}] @X0F{d.Manifest.Name,-22} @X07{d.Manifest.Description} @X08by {d.Manifest.Author}", ct);
            }

            if (doors.Count == 0)
            {
                await _io.WriteLineAsync("@X08  No doors are open to you.", ct);
            }

            await _io.WriteAsync("@CR@X0FDoor @X08(Q quits): @X07", ct);
            var key = await ReadCommandAsync(ct);
            // Door keys are matched before Q, so a door whose key is Q shadows quitting.
            var door = doors.FirstOrDefault(d => char.ToUpperInvariant(d.Manifest.MenuKey) == key);
            if (door is null)
            {
                if (key == 'Q')
                {
                    return;
                }

                continue;
            }

            await RunDoorAsync(door, ct);
        }
    }

    private async Task RunDoorAsync(IDoorModule door, CancellationToken ct)
    {
        Status(door.Manifest.Name);
        try
        {
            await door.RunAsync(new DoorContext(_rt, _io, door.Manifest), ct);
        }
        catch (HangupException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Db.Syslog($"Door {door.Manifest.Name} failed for {Me.Handle}: {ex.Message}");
            await _io.WriteLineAsync($"@CR@X0C  {door.Manifest.Name} crashed. The sysop has been told.", ct);
            await _io.PauseAsync(ct);
        }
        finally
        {
            // Credits and minutes a door changed are kept on the caller's record.
            Db.SaveUser(Me);
        }
    }
}
