using System.Diagnostics;
using Brinobex.Game;
using Brinobex.Game.Dedicated;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Brinobex.Tests;

public class DedicatedTests
{
    /// <summary>
    /// The server script as RemoteServers uploads it, run here on a temp folder with a package of
    /// its own, a "dotnet" that stands in for the .NET runtime (it notes how the game was started
    /// and answers HTTP on the game port) and a "crontab" that keeps the user's table in a file.
    /// </summary>
    [Fact]
    public void TheServerScriptInstallsStartsReportsGivesTheGamesKeyAndStops()
    {
        var root = Directory.CreateTempSubdirectory("dedicated-").FullName;
        var script = Path.Combine(root, "brinobex-server.sh");
        using (var from = typeof(RemoteServers).Assembly.GetManifestResourceStream("brinobex-server.sh")!)
        using (var to = File.Create(script)) from.CopyTo(to);
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "dotnet"), """
            #!/usr/bin/env bash
            # Stands in for the .NET runtime.
            printf '%s\n' "$PWD" "$CHIRP_DATA_DIR" "$CHIRP_LAN_PORT" "$@" > "$(dirname "$0")/started"
            url=${@: -1}
            exec python3 -m http.server "${url##*:}" --bind 127.0.0.1
            """);
        File.WriteAllText(Path.Combine(bin, "crontab"), """
            #!/usr/bin/env bash
            if [ "$1" = -l ]; then cat "$(dirname "$0")/table"; else cat >"$(dirname "$0")/table"; fi
            """);
        foreach (var tool in new[] { "dotnet", "crontab" }) File.SetUnixFileMode(Path.Combine(bin, tool), (UnixFileMode)0b111_101_101);
        var game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "Brinobex.dll"), "");
        File.WriteAllText(Path.Combine(game, "VERSION"), "1.2.3\n");
        var package = Path.Combine(root, "brinobex-server.tar.gz");
        Process.Start("tar", ["-czf", package, "-C", game, "."])!.WaitForExit();
        var dir = Path.Combine(root, "server");
        var port = ServerListTests.FreePort();

        ServerReport Run(params string[] args)
        {
            var start = new ProcessStartInfo("bash", [script, .. args, "--dir", dir]) { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            using var p = Process.Start(start)!;
            var (output, error) = (p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
            p.WaitForExit();
            return ServerReport.Parse(output.Result, error.Result, p.ExitCode);
        }

        try
        {
            var install = Run("install", "--port", port.ToString(), "--source", "http://127.0.0.1:9", "--package", package);
            Assert.True(install.Ok, install.Message);
            Assert.Equal(("running", "1.2.3"), (install.State, install.Version));
            // The game is started in dedicated mode on its data, from its own folder (see Program).
            Assert.Equal([$"{dir}/app", $"{dir}/data", port.ToString(), $"{dir}/app/Brinobex.dll", "--dedicated", $"{dir}/data", "--urls", $"http://localhost:{port}"],
                File.ReadAllLines(Path.Combine(bin, "started")));
            Assert.Equal("running", Run("status").State);
            // It starts again after a reboot, until it is uninstalled.
            var table = Path.Combine(bin, "table");
            Assert.Contains($"@reboot \"{dir}/brinobex-server.sh\" start --dir \"{dir}\"", File.ReadAllText(table));
            // The key the script gives is the game's own admin key, which /host/{key} accepts.
            Assert.Equal(new ServerStore(Path.Combine(dir, "data")).AdminKey(), Run("key").Values["KEY"]);
            Assert.Equal("stopped", Run("stop").State);
            Assert.Equal("missing", Run("uninstall").State);
            Assert.DoesNotContain("@reboot", File.ReadAllText(table));
        }
        finally { Run("stop"); }
    }

    [Fact]
    public void AServerReportReadsItsLinesAndSaysWhyItFailed()
    {
        var ok = ServerReport.Parse("STATE=running\r\nVERSION=1.2.3\nLOG=one\nLOG=two\nstate=not a key\n", "", 0);
        Assert.True(ok.Ok);
        Assert.Equal(("running", "1.2.3", "one\ntwo", ""), (ok.State, ok.Version, ok.Values["LOG"], ok.Message));
        Assert.DoesNotContain("state", ok.Values.Keys);

        var refused = ServerReport.Parse("LOG=starting\n", "ERROR=Port 5283 is already in use by another program.\n", 1);
        Assert.Equal((false, "Port 5283 is already in use by another program."), (refused.Ok, refused.Message));
        // Without an ERROR line a failure tells its last three other lines; an ERROR fails even on exit 0.
        Assert.Equal("b c d", ServerReport.Parse("", "a\nb\nc\nd\n", 127).Message);
        Assert.False(ServerReport.Parse("ERROR=No server folder given (--dir).", "", 0).Ok);
        Assert.False(ServerReport.Parse("STATE=running", "", null).Ok);
    }

    /// <summary>latest.json and the APK from an update site on this machine.</summary>
    [Fact]
    public async Task AnUpdateIsReadFromTheSiteAndOnlyANewerVersionIsFetched()
    {
        await using var site = Local.App();
        site.MapGet("/updates/latest.json", () => Results.Text("""{"version":"1.4.0","subject":"Faster nights"}""", "application/json"));
        site.MapGet("/updates/" + AppUpdate.ApkName, () => Results.Bytes("apk"u8.ToArray(), "application/vnd.android.package-archive"));
        await site.StartAsync();
        var source = site.Urls.First() + "/updates";
        using var http = new HttpClient();
        var folder = Directory.CreateTempSubdirectory("update-").FullName;

        var latest = await AppUpdate.LatestAsync(http, source);
        Assert.Equal(("1.4.0", "Faster nights"), (latest.Version, latest.Subject));

        Assert.Null((await AppUpdate.CheckAsync(http, source, "1.4.0", folder)).Apk);
        Assert.Null((await AppUpdate.CheckAsync(http, source, "1.10.0", folder)).Apk);
        var newer = await AppUpdate.CheckAsync(http, source, "1.3.9", folder);
        Assert.Equal("apk", File.ReadAllText(newer.Apk!));
    }
}

[Collection("Runtime")]
public class DedicatedLoopTests
{
    /// <summary>
    /// A dedicated server with no AI gathers the people who arrive; once an AI is there it makes a
    /// world and takes them into its lobby.
    /// </summary>
    [Fact]
    public async Task AnEmptyServerTakesThePlayersWhoArrivedIntoANewWorldsLobby()
    {
        await using var w = await World.StartAsync();
        var server = w.Engine;
        server.StartDedicated(new ServerStore(Directory.CreateTempSubdirectory("server-").FullName));
        await World.Until(() => server.State is { Gathering: true }, "the gathering");

        var player = server.Join(server.Server.JoinCode);
        Assert.NotNull(player);
        // The server's own AI (the stand-in) is turned on, as a player's lent AI would arrive.
        var config = server.Server;
        config.OwnAi = true;
        server.SaveServer(config);

        await World.Until(() => server.State is { Lobby: true, Gathering: false }, "the new world's lobby", 120);
        Assert.Contains(player.Id, server.State!.Players.Keys);
        Assert.NotEmpty(server.State.Candidates);
    }

    /// <summary>
    /// The /server page: an edit reaches the running server only on Save, and a Save made after the
    /// rotation moved on keeps its place.
    /// </summary>
    [Fact]
    public async Task TheServerPageChangesTheServerOnlyOnSaveAndKeepsTheRotationsPlace()
    {
        await using var w = await World.StartAsync();
        var server = w.Engine;
        server.StartDedicated(new ServerStore(Directory.CreateTempSubdirectory("server-").FullName));
        await World.Until(() => server.State is { Gathering: true }, "the gathering");
        server.Join(server.Server.JoinCode);
        var config = server.Server;
        config.Rotation = [new WorldSetup { Theme = "A harbour town" }, new WorldSetup { Theme = "A windy island" }];
        server.SaveServer(config);
        using var pages = w.Pages();
        var page = pages.Render<Brinobex.Components.Pages.Server>();

        // The server's own AI (the stand-in) is turned on and saved: the first world is built.
        page.FindAll("label.check").Single(l => l.TextContent.Contains("own AI")).QuerySelector("input")!.Change(true);
        page.Find("button.primary").Click();
        page.Find("input[maxlength='60']").Change("An unsaved name");
        Assert.Equal("Brinobex server", server.Server.Name);

        await World.Until(() => server.State is { Lobby: true, Gathering: false }, "the first world's lobby", 120);
        Assert.Equal(1, server.Server.Next);
        page.Find("button.primary").Click();
        Assert.Equal(("An unsaved name", 1), (server.Server.Name, server.Server.Next));
    }
}
