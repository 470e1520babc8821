using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Host;
using Norvizo.Options;

namespace Norvizo.Hosted;

/// <summary>Console status board. Skips redirected output and the Windows service host.</summary>
public sealed class ConsoleHud(NodeHub nodes, IOptions<BbsOptions> opt, BbsDb db) : BackgroundService
{
    /// <summary>
    /// Draws a live status board on the server console every two seconds. It shows the banner,
    /// board settings, ports, node count, uptime, total and today's counters from the database
    /// snapshot, and one row per active node from NodeHub. It does nothing when running as a
    /// Windows service or when output is redirected. It stops once the delay is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (WindowsServiceHelpers.IsWindowsService())
        {
            return;
        }

        if (Console.IsOutputRedirected)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var o = opt.Value;
            try
            {
                // Clearing can fail on some consoles. The failure is ignored, and the board is
                // then printed below the previous one.
                Console.Clear();
            }
            catch
            {
                // ignore
            }

            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("╔══════════════════════════════════════════════════════════════════════╗");
            Console.WriteLine("║                      O B L I V I O N  /  3                           ║");
            Console.WriteLine("╚══════════════════════════════════════════════════════════════════════╝");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"  {o.BoardName}  {o.Location}  FTN {o.FtnAddress}");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine($"  telnet {o.TelnetPort}   ssh {o.SshPort}   neonnet http {o.HttpPort}   nodes {nodes.Count}/{o.MaxNodes}");
            // The uptime format prints days, then hours, minutes and seconds. For example, 1 day 2
            // h 3 min 4 s shows as 1.02:03:04.
            Console.WriteLine($"  uptime {DateTime.UtcNow - nodes.StartedUtc:d\\.hh\\:mm\\:ss}");
            WriteStats();
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("  Node  Handle           Status          Time  IP");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            foreach (var n in nodes.All())
            {
                // Columns are padded, not truncated, so a handle longer than 16 characters shifts
                // the rest of its row.
                Console.WriteLine($"  {n.Node,4}  {n.Handle,-16} {n.Status,-14} {n.TimeLeft,4}m {n.Ip}");
            }

            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("  SyncTERM / NetRunner →  hostname  telnet " + o.TelnetPort + "  or  SSH " + o.SshPort + "  (CP437, ANSI-BBS)");

            try
            {
                // Any exception from the delay, including cancellation, ends the loop.
                await Task.Delay(2000, stoppingToken);
            }
            catch
            {
                break;
            }
        }
    }

    private void WriteStats()
    {
        BoardStats? s;
        try
        {
            // If the snapshot fails, the counter lines are skipped for this pass.
            s = db.Snapshot();
        }
        catch
        {
            return;
        }

        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine($"  CALL tot {s.CallsTotal,7}  tdy {s.CallsToday,5}     MSG tot {s.MsgsTotal,7}  tdy {s.MsgsToday,5}");
        Console.WriteLine($"  FILE tot {s.FilesTotal,7}  UL  {s.FilesUlToday,5}  DL  {s.FilesDlToday,5}");
        Console.ForegroundColor = ConsoleColor.Gray;
    }
}
