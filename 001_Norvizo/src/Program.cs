using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Host;
using Norvizo.Hosted;
using Norvizo.Options;
using Norvizo.Services;

Build(args).Run();

public partial class Program
{
    /// <summary>
    /// The board's one host: telnet, SSH, the console board and the NeonNet poller as hosted services,
    /// and /neonnet/toss on BbsOptions.HttpPort. Settings come from the "Bbs" section.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var bbs = builder.Configuration.GetSection("Bbs");
        builder.Services.Configure<BbsOptions>(bbs);
        builder.WebHost.UseUrls($"http://0.0.0.0:{(bbs.Get<BbsOptions>() ?? new BbsOptions()).HttpPort}");
        // The options value is read once, when the singleton is first resolved, so later
        // configuration changes do not reach it.
        builder.Services.AddSingleton(sp => new BbsDb(sp.GetRequiredService<IOptions<BbsOptions>>().Value));
        builder.Services.AddSingleton(sp => new NodeHub { Max = sp.GetRequiredService<IOptions<BbsOptions>>().Value.MaxNodes });
        builder.Services.AddSingleton<BoardRuntime>();
        builder.Services.AddHttpClient("neonnet");
        builder.Services.AddSingleton<EchoMailService>();
        builder.Services.AddHostedService<TelnetHost>();
        builder.Services.AddHostedService<SshHost>();
        builder.Services.AddHostedService<ConsoleHud>();
        builder.Services.AddHostedService<NeonNetPoller>();
        var app = builder.Build();
        app.MapNeonNet();
        return app;
    }
}
