using System.Diagnostics;
using System.Net;

namespace Brinobex.Tests;

public class AppTests
{
    /// <summary>The real program (its own start-up wiring) on a free loopback port, with a data
    /// folder of its own.</summary>
    [Fact]
    public async Task TheAppStartsAndAnswersItsPages()
    {
        int port = ServerListTests.FreePort();
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Brinobex.dll"), "--urls", $"http://127.0.0.1:{port}"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["CHIRP_DATA_DIR"] = Directory.CreateTempSubdirectory("app-").FullName;
        start.Environment["CHIRP_LAN"] = "0";
        using var app = Process.Start(start)!;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HttpResponseMessage? home = null;
            for (var until = DateTime.UtcNow.AddSeconds(60); home is null && DateTime.UtcNow < until; await Task.Delay(250))
                try { home = await http.GetAsync("/"); } catch (HttpRequestException) { }

            Assert.Equal(HttpStatusCode.OK, home!.StatusCode);
            Assert.Contains("_framework/blazor.web", await home.Content.ReadAsStringAsync());
            // No public world is running, so the hello probe finds none.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/chirp-hello")).StatusCode);
        }
        finally { app.Kill(entireProcessTree: true); }
    }
}
