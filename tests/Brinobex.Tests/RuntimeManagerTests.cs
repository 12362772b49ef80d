using System.Security.Cryptography;
using Brinobex.Game;
using Brinobex.Game.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Brinobex.Tests;

[Collection("Runtime")]
public class RuntimeManagerTests
{
    /// <summary>Sends every request to <paramref name="to"/>, keeping its path.</summary>
    sealed class ToLocal(Uri to) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the scheme, host and port change; the path and query stay, so the catch-all
            // route in the first test answers any model path.
            request.RequestUri = new Uri(to, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Each read creates a new source whose token cancels one minute later.
    /// </summary>
    static CancellationToken Minute => new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ADownloadOfTheWrongSizeOrChecksumIsRefusedAndRemoved(bool wrongSize)
    {
        var served = "these are not the weights you wanted"u8.ToArray();
        await using var files = Local.App();
        files.MapGet("/{**path}", () => Results.Bytes(served));
        await files.StartAsync();
        var name = $"fetched-{wrongSize}.gguf";
        var settings = Local.Settings(builtInAi: true);
        settings.Runtime.DownloadsApproved = true;
        // With wrongSize true, Bytes is one larger than the served length and the checksum is the
        // real SHA-256. With false, the length matches but the checksum is 64 zeros, which does
        // not match the served bytes. In each case exactly one check fails.
        settings.Runtime.CustomModel = new CustomModelChoice
        {
            Label = "Fetched", Repo = "someone/model", Revision = "main", RepoPath = name,
            Bytes = served.Length + (wrongSize ? 1 : 0),
            Sha256 = wrongSize ? Convert.ToHexString(SHA256.HashData(served)) : new string('0', 64),
        };
        // The test never creates this path; the bad download is expected to fail before any engine
        // launch.
        RuntimeManager.BundledLlamaServer = "/never/started/llama-server";
        using var runtime = Local.Runtime(settings, new HttpClient(new ToLocal(new Uri(files.Urls.First()))));

        await Assert.ThrowsAsync<LlmException>(() => runtime.WaitForLlmAsync(Minute));

        Assert.Contains("thrown away", runtime.LlmError);
        // The trailing wildcard also matches partial files whose names extend the model name.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(RuntimeManager.Root, "models"), name + "*"));
    }

    [Fact]
    public async Task TheChatEngineStartsWithTheModelPortAndContextAndIsReady()
    {
        // The chat stand-in as llama-server, behind a script that writes down its command line.
        var dir = Directory.CreateTempSubdirectory("engine-").FullName;
        var script = Path.Combine(dir, "llama-server");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > '{dir}/args.txt'\nexec dotnet '{typeof(ChatStandIn.Server).Assembly.Location}' \"$@\"\n");
        // The execute bit is needed for the script to be run as a program; this uses Unix file
        // modes.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        RuntimeManager.BundledLlamaServer = script;
        var model = Path.Combine(dir, "my-model.gguf");
        File.WriteAllText(model, "weights");
        var settings = Local.Settings(builtInAi: true);
        settings.Runtime.DownloadsApproved = true;
        // Bytes is 7 because the model file holds the seven characters of "weights".
        settings.Runtime.CustomModel = new CustomModelChoice { Label = "Mine", LocalPath = model, Bytes = 7 };
        using var runtime = Local.Runtime(settings);

        var url = await runtime.WaitForLlmAsync(Minute);

        Assert.Equal(EngineState.Ready, runtime.LlmState);
        var args = File.ReadAllText(Path.Combine(dir, "args.txt"));
        // Each expected fragment ends in a space, so a value that is only a prefix of a longer
        // one, such as port 80 within 8080, does not match.
        Assert.Contains($"-m {model} ", args);
        Assert.Contains($"--port {new Uri(url).Port} ", args);
        Assert.Contains($"-c {runtime.ActiveTier.Context} ", args);
    }
}
