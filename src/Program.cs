using Brinobex.Components;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Brinobex.Game.Dedicated;
using Brinobex.Game.Runtime;
using Brinobex.Game.ServerList;
using Brinobex.Game.Web;

if (ServerListApp.Wanted(args)) { ServerListApp.Run(args); return; }

var builder = WebApplication.CreateBuilder(args);
// The game port opens to the network when it is the loopback address on Lan.Port (see Lan).
var urls = builder.Configuration["urls"] ?? "http://localhost:5283";
builder.WebHost.UseUrls(Lan.OpenGamePort(urls) ?? urls);
// The framework's and the components' own files, also when run from the build rather than published.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddBrinobexGame();

var app = builder.Build();
AppPlatform.WebRoot = app.Environment.WebRootPath;
app.MapBrinobex(app.Environment.WebRootPath, hostCookies: true, a => a.MapStaticAssets());

// The host's own AI joins the pool first; the services below start their loops as they are made.
var services = app.Services;
services.GetRequiredService<ComputePool>().SetHost(
    new HostEndpoint(services.GetRequiredService<LlmClient>(), services.GetRequiredService<RuntimeManager>()));
var game = services.GetRequiredService<GameService>();
services.GetRequiredService<AvatarService>();
services.GetRequiredService<WorkerClient>();
services.GetRequiredService<PublicListing>();
services.GetRequiredService<RemoteServers>();
services.GetRequiredService<RuntimeManager>().Warmup();
// A dedicated server (as brinobex-server.sh starts it): --dedicated <its data folder>.
if (builder.Configuration["dedicated"] is { Length: > 0 } serverDir)
    game.StartDedicated(new ServerStore(serverDir));

app.Run();
