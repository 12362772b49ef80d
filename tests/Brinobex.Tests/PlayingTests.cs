using Brinobex.Game;

namespace Brinobex.Tests;

/// <summary>
/// Playing a world through PlayerGame as the pages call it, with the chat stand-in as its AI:
/// messages, the map, plans and nights, progression and scenarios.
/// </summary>
[Collection("Runtime")]
public class PlayingTests
{
    /// <summary>Spends the player's actions left today, which brings on the night.</summary>
    static void EndTheDay(World w, GameState g)
    {
        // The loop starts at the actions already spent, so it posts only the ones left. With
        // ActionsPerDay 3 and ActionsToday 1 it posts "Note 2" and "Note 3". If the day is already
        // spent, it posts nothing.
        for (var i = w.Game.CurrentPlayer!.ActionsToday; i < g.ActionsPerDay; i++) w.Game.Post($"Note {i + 1} from the quay.");
    }

    [Fact]
    public async Task ADirectMessageGetsAReplyThatCountsAsUnreadUntilOpened()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        // A side character is chosen, not a main one, as the one to message.
        var someone = g.Users.Values.First(u => !u.IsMain);

        w.Game.SendDm(someone.Id, "Have you seen the ferry today?");

        // The reply is written by the AI in the background, so the test polls until a message not
        // from the player appears.
        await World.Until(() => w.Game.DmMessages(someone.Id).Any(m => !m.FromPlayer), "a reply to the message");
        Assert.NotEmpty(w.Game.DmMessages(someone.Id).First(m => !m.FromPlayer).Text);
        // Dms is keyed by the other user's id. This is the same thread object that MarkDmRead
        // changes, so its Unread flag can be checked before and after.
        var thread = w.Game.CurrentPlayer!.Dms[someone.Id];
        Assert.True(thread.Unread);
        w.Game.MarkDmRead(someone.Id);
        Assert.False(thread.Unread);
    }

    [Fact]
    public async Task ARepostCommentRewrittenBeforeItIsJudgedIsStillJudged()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        var me = w.Game.PlayerId!;
        // The world starts with no character posts, so the test waits for a top-level post written
        // by someone other than the player.
        await World.Until(() => g.Posts.Any(p => p.AuthorId != me && p.ReplyToId == null), "someone's post");
        var post = g.Posts.First(p => p.AuthorId != me && p.ReplyToId == null);

        // The judging waits for the engine while the player reposts, takes it back and reposts with new words.
        lock (w.Engine.Sync)
        {
            // Repost with a comment, take it back with the bare toggle, then repost with new
            // words. The test expects only the last text to end up judged.
            w.Game.ToggleRetweet(post.Id, "Told you the ferry was cursed.");
            w.Game.ToggleRetweet(post.Id);
            w.Game.ToggleRetweet(post.Id, "Actually, it was the tide.");
        }

        // Pending is written by the engine's background work, so it is read under the same lock.
        await World.Until(() => { lock (w.Engine.Sync) return !post.RepostComments[me].Pending; }, "the repost comment to settle");
        Assert.Equal("Actually, it was the tide.", post.RepostComments[me].Text);
        Assert.Contains(w.Game.CurrentPlayer!.Notices, n => n.Text.StartsWith("Your repost comment"));
    }

    [Fact]
    public async Task ACharacterAnsweringAnotherIsRemindedOfWhatTheirMessageIsAbout()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        // The lock keeps the engine's background work from changing users or DMs while the test
        // adds a memory and a message.
        lock (w.Engine.Sync)
        {
            var (u, from) = (g.Users.Values.First(x => x.IsMain), g.Users.Values.First(x => !x.IsMain));
            u.Memories.Add("Day 1: I hid the lighthouse key under the bait tins.");
            // The DM goes from "from" to "u", so the prompt for u's answer must carry u's memory
            // about the key.
            g.AddCharacterDm(from.Id, u.Id, "Where is the lighthouse key?");
            Assert.Contains("under the bait tins", Prompts.CharacterDmTurn(g, u, from));
        }
    }

    [Fact]
    public async Task TravellingToAnotherMapMovesThePlayerThereForItsActions()
    {
        await using var w = await World.StartAsync();
        // The tutorial world is used because its map list has at least one map with a travel cost
        // above zero.
        var g = await w.Game.StartTutorialAsync("Ada Lune", "ada", "", new Progress<string>(), CancellationToken.None);
        var away = w.Game.Whereabouts().Maps.First(m => m.Cost > 0);

        // A null result from GoTo is taken as the move having been made.
        Assert.Null(w.Game.GoTo(away.Places[0].Place.Id));

        var where = w.Game.Whereabouts();
        Assert.Equal(away.Places[0].Place.Id, where.Here.Id);
        // Travel cost counts as actions spent. A cost of 2 with 3 actions a day leaves
        // ActionsToday at 2 and ActionsLeft at 1.
        Assert.Equal(away.Cost, w.Game.CurrentPlayer!.ActionsToday);
        Assert.Equal(g.ActionsPerDay - away.Cost, where.ActionsLeft);
    }

    [Fact]
    public async Task APlanMadeForTonightIsStagedAsANightScene()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        // MakeAsync started the world with its first candidate as main character, so the circle
        // has at least this one friend.
        var friend = w.Game.MyCircle()[0];

        Assert.NotNull(w.Game.CreatePlan("Watch the ferry come in at the pier", [friend.Id]));
        EndTheDay(w, g);

        // A staged plan is recognised by its Planned flag, the same topic, and the player among
        // its participants.
        await World.Until(() => g.Scenes.Any(s => s.Planned && s.Topic == "Watch the ferry come in at the pier"
            && s.ParticipantIds.Contains(w.Game.PlayerId!)), "the plan staged at night");
    }

    /// <summary>Someone at the place of a scene sees it up close, though they are on its map too.</summary>
    [Fact]
    public async Task SomeoneAtASceneSeesItUpClose()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        // A main character out in the open, where the plan is made for (whether they come or not).
        var (neighbour, place) = g.Users.Values.Where(u => u.IsMain && g.Map!.People.ContainsKey(u.Id))
            .Select(u => (u.Id, Place: g.Map!.Place(g.Map.People[u.Id].PlaceId))).First(x => x.Place is { Private: false });

        Assert.NotNull(w.Game.CreatePlan("Watch the ferry come in at the pier", [neighbour], placeId: place!.Id));
        EndTheDay(w, g);
        // By day 2 the night's scenes have been played out, so the plan may have moved to
        // PastScenes. That is why both lists are searched.
        await w.UntilDayAsync(2);

        var plan = g.PastScenes.Concat(g.Scenes).Single(s => s.Planned && s.Topic == "Watch the ferry come in at the pier");
        Assert.Equal(place.Id, plan.PlaceId);
        // Witnesses is keyed by user id; true marks someone who saw the scene up close.
        Assert.True(plan.Witnesses[neighbour]);
    }

    [Fact]
    public async Task ChoosingInAScriptedNightSceneGivesThatChoicesOutcome()
    {
        await using var w = await World.StartAsync();
        // One nightly trigger, for each player, raises an event with two fixed choices, so the
        // outcome depends only on the pick.
        var fog = ScenarioEngine.Normalize(new ScenarioSpec
        {
            Id = "fog", Name = "Fog", Summary = "Fog rolls in each night.", Rules = "Each night the fog brings a choice.",
            Stats = { new() { Id = "calm", Name = "Calm", Initial = 0, Min = 0, Max = 5, Visibility = "public" } },
            Actions = { new() { Id = "breathe", Label = "Breathe", Target = "none", PerDay = 1,
                Effects = { new ScenarioEffect { Kind = "add", Who = "actor", Stat = "calm", Value = 1 } } } },
            Triggers = { new ScenarioTrigger { When = "night", For = "each", Effects = { new ScenarioEffect
            {
                Kind = "event", Who = "actor", Title = "A bell in the fog", Text = "Fog covers the quay and a bell rings out at sea.",
                Choices =
                {
                    new SceneChoice { Text = "Row out to the bell", Outcome = "You find the ferry adrift and tow it home." },
                    new SceneChoice { Text = "Stay ashore", Outcome = "You listen until the bell stops." },
                },
            } } } },
        });
        var draft = await w.Game.GenerateWorldAsync(new WorldSetup { Theme = "A harbour town", PlayerName = "Ada Lune", PlayerHandle = "ada", ActionsPerDay = 3, Scenarios = [fog] },
            new Progress<string>(), CancellationToken.None);
        w.Game.StartGame(draft, draft.Candidates[0].Id);

        EndTheDay(w, draft);
        SceneChoice? chosen = null;
        await World.Until(() =>
        {
            // Only the first offered choice is picked, and only once. Recording it in chosen stops
            // later polls from choosing again.
            if (chosen is null && w.Game.MyChoices() is [{ } first, ..]) w.Game.ChooseInScene((chosen = first).Id);
            return chosen is not null && w.Game.ActiveScene is { Resolved: true };
        }, "the scene's outcome", 120);

        Assert.Equal("You find the ferry adrift and tow it home.", chosen!.Outcome);
        // Picks is keyed by player id, and its first entry is the choice the player made.
        Assert.Equal(chosen.Id, w.Game.ActiveScene!.Picks[w.Game.PlayerId!][0]);
    }

    [Fact]
    public async Task SpendingAStatPointRaisesTheStat()
    {
        await using var w = await World.StartAsync();
        var me = (await w.MakeAsync()).Players[w.Game.PlayerId!];
        // Both values are captured before spending so they can be compared with the values after.
        var (wit, points) = (me.Stats.Wit, me.StatPoints);

        Assert.True(w.Game.SpendStat(StatKind.Wit));

        // One spend raises the stat by one and costs one point.
        Assert.Equal((wit + 1, points - 1), (me.Stats.Wit, me.StatPoints));
    }

    [Fact]
    public async Task AScenarioMoveIsLoggedAndTheScenariosWinnerWinsTheWorld()
    {
        await using var w = await World.StartAsync();
        // Victory is reaching 1 flag, so a single plant wins the scenario and with it the world.
        var flags = ScenarioEngine.Normalize(new ScenarioSpec
        {
            Id = "flags", Name = "Flag Race", Summary = "The first to plant a flag wins.", Rules = "Plant a flag.",
            Stats = { new() { Id = "flags", Name = "Flags", Initial = 0, Min = 0, Max = 5, Visibility = "public" } },
            Actions = { new() { Id = "plant", Label = "Plant a flag", Target = "none", PerDay = 1, Announce = "{actor} planted a flag.",
                Effects = { new ScenarioEffect { Kind = "add", Who = "actor", Stat = "flags", Value = 1 } } } },
            Victory = new() { Kind = "reaches", Stat = "flags", Value = 1 },
        });
        var draft = await w.Game.GenerateWorldAsync(new WorldSetup { Theme = "A harbour town", PlayerName = "Ada Lune", PlayerHandle = "ada", Scenarios = [flags] },
            new Progress<string>(), CancellationToken.None);
        w.Game.StartGame(draft, draft.Candidates[0].Id);

        Assert.Null(w.Game.DoScenarioAction("flags", "plant", null));

        var run = w.Game.MyScenarios().Single().Run;
        // In the log, the action's "{actor}" announcement shows the player's handle.
        Assert.Contains(run.Log, l => l.Text.Contains("@ada planted a flag."));
        Assert.True(w.Game.IsWinner());
        Assert.Equal("by winning Flag Race", draft.Victory.WonBy);
    }

    [Fact]
    public async Task AWorldStartedAfterAnotherPutsItsChosenCharacterInTheHostsCircle()
    {
        await using var w = await World.StartAsync();
        await w.MakeAsync();

        // A second world is made in the same World; its host's circle should hold only the chosen
        // character.
        var second = await w.MakeAsync("Rival bakeries on a windy island");

        Assert.Single(second.CircleOf(second.HostId));
    }

    [Fact]
    public async Task AWorldTheHostLoadsIsStillTheirsToPlay()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync();
        // Closing and then loading by id reads the world back from the save, and the host should
        // still be playing, not spectating.
        w.Game.Close();

        Assert.True(w.Game.Load(g.Id));

        Assert.False(w.Game.Spectating);
        Assert.Equal("ada", w.Game.CurrentPlayer!.Handle);
    }
}
