using Brinobex.Game.Runtime;

namespace Brinobex.Tests;

/// <summary>The built-in AI's first run: the tier that fits this machine, and the setup screen's start.</summary>
[Collection("Runtime")]
public class BuiltInAiTests
{
    [Theory]
    [InlineData("0", "cpu")]
    [InlineData("1.5", "cpu")] // under 2 GB a card doesn't count
    [InlineData("4", "low")]
    [InlineData("8", "medium")]
    [InlineData("12", "high")]
    [InlineData("24", "ultra")]
    public void TheTierFollowsTheVideoMemory(string fakeGb, string tier)
    {
        Environment.SetEnvironmentVariable("CHIRP_FAKE_VRAM_GB", fakeGb);
        try
        {
            using var runtime = Local.Runtime(Local.Settings(builtInAi: true));
            Assert.Equal(tier, runtime.ActiveTier.Id);
        }
        finally { Environment.SetEnvironmentVariable("CHIRP_FAKE_VRAM_GB", null); }
    }

    [Fact]
    public async Task ChoosingATierStartsTheEngineLaidIntoTheDataFolderAndTheSetupScreenCloses()
    {
        // A data folder of its own, with the chat stand-in laid in as the CPU engine and the tier's model file.
        _ = Local.Data; // Local points CHIRP_DATA_DIR at its own folder when first used
        var data = Directory.CreateTempSubdirectory("setup-").FullName;
        Environment.SetEnvironmentVariable("CHIRP_DATA_DIR", data);
        try
        {
            RuntimeManager.BundledLlamaServer = null;
            var engine = Path.Combine(data, "runtime", "engines", ModelCatalog.LlamaEngine(false).FileName.Replace(".tar.gz", ""));
            Directory.CreateDirectory(engine);
            var script = Path.Combine(engine, "llama-server");
            File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > '{data}/args.txt'\nexec dotnet '{typeof(ChatStandIn.Server).Assembly.Location}' \"$@\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var model = Path.Combine(data, "runtime", "models", ModelCatalog.Find("cpu")!.Llm.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(model)!);
            File.WriteAllText(model, "");
            using var runtime = Local.Runtime(Local.Settings(builtInAi: true));

            await runtime.SetUpAsync("cpu");
            await runtime.WaitForLlmAsync(new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);

            Assert.Equal(EngineState.Ready, runtime.LlmState);
            Assert.False(runtime.NeedsSetup);
            Assert.Contains($"-m {model} ", File.ReadAllText(Path.Combine(data, "args.txt")));
        }
        finally { Environment.SetEnvironmentVariable("CHIRP_DATA_DIR", Local.Data); }
    }
}
