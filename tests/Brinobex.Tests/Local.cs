using Brinobex.Game;
using Brinobex.Game.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brinobex.Tests;

/// <summary>
/// What the AI and runtime tests share: one data folder for the whole run (DataPaths reads it from
/// the environment), so they run one at a time in the "Runtime" collection.
/// </summary>
static class Local
{
    public static readonly string Data = Directory.CreateTempSubdirectory("brinobex-").FullName;

    static Local() => Environment.SetEnvironmentVariable("CHIRP_DATA_DIR", Data);

    public static SettingsStore Settings(bool builtInAi)
    {
        var s = new SettingsStore(new ConfigurationBuilder().Build());
        s.Runtime.BuiltInAi = builtInAi;
        return s;
    }

    public static RuntimeManager Runtime(SettingsStore s, HttpClient? http = null) =>
        new(s, http ?? new HttpClient(), NullLogger<RuntimeManager>.Instance, new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));

    /// <summary>An empty app on a free loopback port, for a test to map its own answers on.</summary>
    public static WebApplication App()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        return b.Build();
    }
}

[CollectionDefinition("Runtime", DisableParallelization = true)]
public class RuntimeCollection;
