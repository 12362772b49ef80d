using Brinobex.Game;
using Brinobex.Game.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Brinobex.Tests;

[Collection("Runtime")]
public class PictureTests
{
    [Fact]
    public async Task AMissingPortraitIsPaintedThroughComfyUiAndServedFromAvatars()
    {
        // Port 0 lets the OS pick a free port; comfy.Urls holds the real address once StartAsync
        // has run.
        await using var comfy = PictureStandIn.Server.Build(["--port", "0"]);
        await comfy.StartAsync();
        await using var w = await World.StartAsync();
        w.Host.Services.GetRequiredService<SettingsStore>().Save(new ImageSettings
        {
            Enabled = true, BaseUrl = comfy.Urls.First(), Checkpoint = "stand-in.safetensors", Size = 320,
        });
        // Resolving the service makes the container build it before the game is made; the returned
        // instance is not used.
        w.Host.Services.GetRequiredService<AvatarService>();
        var g = await w.MakeAsync();
        var seed = g.Players.Values.Single().AvatarSeed;

        await World.Until(() => g.AvatarImages.ContainsKey(seed), "the player's portrait", 120);

        // Served as the program serves it: the game's web endpoints over the same services.
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        b.Services.AddRazorComponents().AddInteractiveServerComponents();
        // The web host gets the game services from the running world instead of its own, so it
        // serves the portrait the world already recorded.
        b.Services.AddBrinobexGameFrom(w.Host.Services);
        await using var web = b.Build();
        web.MapBrinobex(Path.GetTempPath(), hostCookies: false, _ => { });
        await web.StartAsync();
        var png = await new HttpClient().GetByteArrayAsync(web.Urls.First() + g.AvatarImages[seed]);

        Assert.StartsWith($"/avatars/{g.Id}/{seed}.png", g.AvatarImages[seed]);
        // These are the first four bytes of the PNG signature. The size check below reads bytes 16
        // to 19: a width of 320 is stored as 0, 0, 1, 64.
        Assert.Equal([137, 80, 78, 71], png[..4]);
        // The picture settings' size reached the painter (IHDR width, big-endian).
        Assert.Equal(320, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
    }

    [Fact]
    public async Task AComfyUiThatDoesntAnswerLeavesTheDrawnFacesAndSaysWhy()
    {
        await using var w = await World.StartAsync();
        w.Host.Services.GetRequiredService<SettingsStore>().Save(new ImageSettings
        {
            Enabled = true, BaseUrl = $"http://127.0.0.1:{ServerListTests.FreePort()}", Checkpoint = "any.safetensors",
        });
        var avatars = w.Host.Services.GetRequiredService<AvatarService>();
        var g = await w.MakeAsync();

        // Each face is tried once and not asked for again, so nothing stays waiting.
        await World.Until(() => avatars.LastError is not null && avatars.Remaining == 0, "every face tried", 120);

        // Because no picture was ever painted, no seed has an image entry.
        Assert.Empty(g.AvatarImages);
    }
}
