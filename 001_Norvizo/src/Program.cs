using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Norvizo.Data;
using Norvizo.Host;
using Norvizo.Hosted;
using Norvizo.Options;
using Norvizo.Services;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.Configure<BbsOptions>(builder.Configuration.GetSection("Bbs"));
builder.Services.AddSingleton(sp => new BbsDb(sp.GetRequiredService<IOptions<BbsOptions>>().Value));
builder.Services.AddSingleton(sp => new NodeHub { Max = sp.GetRequiredService<IOptions<BbsOptions>>().Value.MaxNodes });
builder.Services.AddSingleton<BoardRuntime>();
builder.Services.AddHttpClient("neonnet");
builder.Services.AddSingleton<EchoMailService>();
builder.Services.AddHostedService<TelnetHost>();
builder.Services.AddHostedService<ConsoleHud>();
builder.Build().Run();
