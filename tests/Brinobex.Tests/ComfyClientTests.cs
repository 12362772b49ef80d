/*
 * Checks that ComfyClient fills a custom workflow's placeholders: the picture it returns must
 * match what the picture stub draws from the filled positive text, the seed and the size.
 */
using Brinobex.Game;

namespace Brinobex.Tests;

public class ComfyClientTests
{
    [Fact]
    public async Task ACustomWorkflowIsQueuedWithItsPlaceholdersFilled()
    {
        await using var server = PictureStandIn.Server.Build(["--port", "0"]);
        await server.StartAsync();
        var s = new ImageSettings
        {
            BaseUrl = server.Urls.First(),
            Size = 320,
            CustomWorkflow = """
                {"1": {"class_type": "CLIPTextEncode", "inputs": {"text": "oil painting of {{prompt}}, not {{negative}}"}},
                 "2": {"class_type": "CLIPTextEncode", "inputs": {"text": "{{negative}}"}},
                 "3": {"class_type": "KSampler", "inputs": {"seed": {{seed}}, "positive": ["1", 0], "negative": ["2", 0]}},
                 "4": {"class_type": "EmptyLatentImage", "inputs": {"width": "{{width}}", "height": {{height}}}},
                 "5": {"class_type": "SaveImage", "inputs": {"images": ["3", 0]}}}
                """,
        };

        var png = await new ComfyClient(new HttpClient()).GenerateAsync(s, "a \"cat\" in a hat", "a \"dog\"", 42, CancellationToken.None);

        // The stand-in draws from the positive text (here holding both texts), the seed and the size it was queued with.
        Assert.Equal(PictureStandIn.Png.Draw("oil painting of a \"cat\" in a hat, not a \"dog\"", 42, 320, 320), png);
    }
}
