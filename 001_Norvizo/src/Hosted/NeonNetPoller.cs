using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Norvizo.Options;
using Norvizo.Services;

namespace Norvizo.Hosted;

/// <summary>Polls the NeonNet peers every NeonNet.PollMinutes (none when it is zero or less).</summary>
public sealed class NeonNetPoller(EchoMailService echo, IOptions<BbsOptions> opt) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var every = opt.Value.NeonNet.PollMinutes;
        if (every <= 0)
        {
            return;
        }

        // Cancellation at shutdown ends the loop without an error.
        try
        {
            while (true)
            {
                // The wait comes first, so the first poll runs one interval after start.
                await Task.Delay(TimeSpan.FromMinutes(every), stoppingToken);
                await echo.PollPeersAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
