using Brinobex.Game;
using Brinobex.Game.Compute;
using Brinobex.Game.Runtime;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Brinobex.Tests;

/// <summary>
/// A world as the program joins it (AddBrinobexGame, the host's own AI in the pool, a host's
/// browser session), with the chat stand-in as its AI and a data folder of its own.
/// </summary>
sealed class World : IAsyncDisposable
{
    public WebApplication Chat { get; }
    public IHost Host { get; }
    public PlayerGame Game { get; }
    public GameService Engine => Host.Services.GetRequiredService<GameService>();
    readonly string _data;

    World(WebApplication chat, IHost host, PlayerGame game, string data) => (Chat, Host, Game, _data) = (chat, host, game, data);

    /// <summary>A fresh data folder pointed at the stand-in, and a host session; no world yet.</summary>
    public static async Task<World> StartAsync()
    {
        var chat = ChatStandIn.Server.Build(["--port", "0"]);
        await chat.StartAsync();
        var data = Directory.CreateTempSubdirectory("world-").FullName;
        Environment.SetEnvironmentVariable("CHIRP_DATA_DIR", data);
        File.WriteAllText(Path.Combine(data, "settings.json"), $$"""{"BaseUrl":"{{chat.Urls.First()}}/v1","Model":"stand-in-chat","IdleActivity":false}""");
        File.WriteAllText(Path.Combine(data, "runtime.json"), """{"BuiltInAi":false}""");
        var b = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        b.Logging.ClearProviders();
        b.Services.AddBrinobexGame();
        var host = b.Build();
        var s = host.Services;
        s.GetRequiredService<ComputePool>().SetHost(new HostEndpoint(s.GetRequiredService<LlmClient>(), s.GetRequiredService<RuntimeManager>()));
        var scope = s.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<PlayerSession>();
        session.IsLocal = session.IsHost = true;
        return new World(chat, host, scope.ServiceProvider.GetRequiredService<PlayerGame>(), data);
    }

    /// <summary>A world generated from a theme, started with its first candidate as main character
    /// (or with nobody in the player's circle).</summary>
    public async Task<GameState> MakeAsync(string theme = "A sleepy harbour town where the ferry is always late", bool firstCharacter = true)
    {
        var draft = await Game.GenerateWorldAsync(new WorldSetup { Theme = theme, PlayerName = "Ada Lune", PlayerHandle = "ada", ActionsPerDay = 3 },
            new Progress<string>(), CancellationToken.None);
        Game.StartGame(draft, firstCharacter ? draft.Candidates[0].Id : null);
        return Engine.State!;
    }

    /// <summary>Answers each of tonight's scenes (or picks a choice in a scripted one) and reads
    /// the outcome, until the given day has begun.</summary>
    public async Task UntilDayAsync(int day)
    {
        var g = Engine.State!;
        await Until(() =>
        {
            if (Game.ActiveScene is { } scene)
            {
                if (scene.Outcome is not null) Game.AcknowledgeScene();
                else if (Game.MyChoices() is [{ } first, ..]) Game.ChooseInScene(first.Id);
                else Game.RespondToEvent("I keep my head down and watch the harbour lights.");
            }
            return g.Day == day;
        }, "day " + day, 120);
    }

    /// <summary>The app's pages rendered for this world's host, as the browser's circuit has them.</summary>
    public BunitContext Pages()
    {
        var pages = new BunitContext();
        pages.JSInterop.Mode = JSRuntimeMode.Loose;
        pages.Services.AddSingleton(Game);
        pages.Services.AddFallbackServiceProvider(Host.Services);
        return pages;
    }

    /// <summary>Waits for a condition the background work brings about.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 60)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Still waiting for " + what);
    }

    public async ValueTask DisposeAsync()
    {
        Host.Dispose();
        await Chat.DisposeAsync();
        Environment.SetEnvironmentVariable("CHIRP_DATA_DIR", Local.Data);
    }
}

[Collection("Runtime")]
public class GameTests
{
    [Fact]
    public async Task GeneratingAWorldGivesANameACastAndAMapAndSavesIt()
    {
        await using var w = await World.StartAsync();
        var draft = await w.Game.GenerateWorldAsync(new WorldSetup { Theme = "Rival bakeries on a windy island", PlayerName = "Ada Lune", PlayerHandle = "ada" },
            new Progress<string>(), CancellationToken.None);

        Assert.NotEmpty(draft.World.Name);
        Assert.NotEmpty(draft.Candidates);
        Assert.NotEmpty(draft.Map!.Maps);

        w.Game.StartGame(draft, draft.Candidates[0].Id);
        Assert.Contains(w.Host.Services.GetRequiredService<SaveStore>().List(), s => s.Id == draft.Id);
    }

    [Fact]
    public async Task APlayersPostGetsReactionsWrittenByTheAi()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();

        var id = w.Game.Post("Who else saw the ferry leave without anyone on it this morning? #ferry");
        var post = g.Posts.Single(p => p.Id == id);

        await World.Until(() => g.Posts.Any(p => p.ReplyToId == post.Id), "replies to the post");
        var reply = g.Posts.First(p => p.ReplyToId == post.Id);
        Assert.NotEqual(w.Game.PlayerId, reply.AuthorId);
        Assert.NotEmpty(reply.Text);
    }

    [Fact]
    public async Task TheNightRunsAndTheNextDayStarts()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();

        // The day ends when its actions are spent.
        for (var i = 0; i < g.ActionsPerDay; i++) w.Game.Post($"Note {i + 1} from the quay.");
        await w.UntilDayAsync(2);
        Assert.False(g.Night);
    }

    /// <summary>A background task's key is free again once it has run, so the same kind of work
    /// (a character's turn, a reply, a tag) can run again; and the status line stops naming it.</summary>
    [Fact]
    public async Task ABackgroundTaskFreesItsKeyAndTheStatusLineWhenItEnds()
    {
        await using var w = await World.StartAsync();
        await w.MakeAsync();
        var llm = w.Host.Services.GetRequiredService<SettingsStore>().Llm;
        llm.IdleActivity = true;

        // A task can start and end between two looks, so the first lease is taken when it is announced.
        Lease? first = null;
        w.Engine.Changed += () => first ??= w.Engine.Leases.FirstOrDefault();
        await World.Until(() => first is not null, "a background task", 120);
        await World.Until(() => !w.Engine.Leases.Contains(first!), "its key freed", 120);

        // With idle activity off, no task is started and those running end.
        llm.IdleActivity = false;
        await World.Until(() => w.Engine.Leases.Count == 0, "the running tasks ended", 120);
        Assert.Null(w.Game.IdleActivity);
    }

    [Fact]
    public async Task ASavedWorldLoadsBackWithItsDayPlayersAndPosts()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        w.Game.Post("First light over the harbour.");

        var loaded = w.Host.Services.GetRequiredService<SaveStore>().Load(g.Id)!;

        Assert.Equal(g.Day, loaded.Day);
        Assert.Equal(g.Players.Keys.Order(), loaded.Players.Keys.Order());
        Assert.Contains(loaded.Posts, p => p.Text == "First light over the harbour.");
    }
}
