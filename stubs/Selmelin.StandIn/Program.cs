// Local stand-in for the academy's servers: the central server, the academy's mini server,
// the /hubs/ping SignalR hub and the CDN, in one process on 127.0.0.1. It keeps in memory what
// it is sent and answers from that. Start: dotnet run --project stubs/Selmelin.StandIn --urls http://127.0.0.1:5080
using Selmelin.StandIn;

var dataDir = Path.Combine(AppContext.BaseDirectory, "Data");

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton(Store.Load(dataDir));
builder.Services.AddSingleton(ContentDb.Build(dataDir, Path.Combine(Path.GetTempPath(), "selmelin-standin")));

var app = builder.Build();
var content = app.Services.GetRequiredService<ContentDb>();

// The clients read the server's clock and content version from these headers on every answer.
app.Use((ctx, next) =>
{
    ctx.Response.Headers["X-Selmelin-Time"] = DateTimeOffset.Now.ToString("o");
    ctx.Response.Headers["X-Selmelin-Content"] = content.Version;
    return next(ctx);
});

app.MapCentral();
app.MapMini(Path.Combine(dataDir, "media"));
app.MapScoring();
app.MapResults();
app.MapPoints(Path.Combine(dataDir, "photos"));
app.MapPortfolio();

app.Run();
