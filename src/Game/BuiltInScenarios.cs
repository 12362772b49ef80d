/*
 * Builds the game's two built-in scenarios as object initializers and passes each through
 * ScenarioEngine.Normalize before returning it. Each factory method constructs a new spec on every
 * call. All gathers both into one list. The specs are pure data, made of stats, actions, dawn
 * triggers and a victory rule, and they refer to each other only by string ids such as
 * "popularity" or "murderer".
 */
namespace Brinobex.Game;

public static class BuiltInScenarios
{
    /// <summary>
    /// A single public stat starts at 0 and stays within -50 to 50. The upvote and downvote actions
    /// target someone other than the actor, at most 3 uses each per day and 1 per target per day,
    /// and each adds +1 or -1 to the target's popularity. The dawn trigger runs for each person and
    /// scales "game.followers" by their own popularity at ScalePercent 1000, which is ten times the
    /// stat. For example, popularity 4 adds 40 followers and popularity -3 removes 30. Victory goes
    /// to the highest popularity on day 7.
    /// </summary>
    public static ScenarioSpec Reputation() => ScenarioEngine.Normalize(new()
    {
        Id = "reputation", Name = "Reputation",
        Summary = "Everyone can publicly rate anyone else up or down. The most popular person at the end of day 7 wins.",
        Rules = "Every day you can give up to 3 people a public +1 or -1 to their popularity (once per person per day; never yourself). Everyone sees who rated whom. Popularity runs from -50 to 50, and every morning each point of it brings 10 followers (or costs 10, below zero). At the end of day 7, whoever has the highest popularity wins the game (a tie plays on for another day).",

        MenuLabel = "Popularity",
        MenuIcon = "⭐",

        Stats = { new() { Id = "popularity", Name = "Popularity", Initial = 0, Min = -50, Max = 50, Visibility = "public" } },
        Actions =
        {
            new() { Id = "upvote", Label = "Give +1", Icon = "👍", Description = "Publicly raise someone's popularity by 1.", Target = "other", PerDay = 3, PerTargetPerDay = 1, Announce = "{actor} gave {target} a +1.", Effects = { new ScenarioEffect { Kind = "add", Who = "target", Stat = "popularity", Value = 1 } } },
            new() { Id = "downvote", Label = "Give -1", Icon = "👎", Description = "Publicly lower someone's popularity by 1.", Target = "other", PerDay = 3, PerTargetPerDay = 1, Announce = "{actor} gave {target} a -1.", Effects = { new ScenarioEffect { Kind = "add", Who = "target", Stat = "popularity", Value = -1 } } }
        },

        // Every dawn each point of popularity adds ten followers (or takes ten away).
        Triggers = { new ScenarioTrigger { When = "dawn", For = "each", Effects =
        { new ScenarioEffect { Kind = "add", Who = "actor", Stat = "game.followers", ScaleStat = "popularity", ScaleWho = "self", ScalePercent = 1000 } } } },

        Victory = new() { Kind = "highest", Stat = "popularity", Day = 7, Text = "{winner} is the most popular person in town and wins!" }
    });

    /// <summary>
    /// The cast is 5, with one murderer and one detective, and the townsperson role has Count 0.
    /// Kill is secret, has Timing "dawn", and removes its target with a "leave" effect that
    /// everyone is told about. Investigate reveals the target's role only to the actor. Accuse is
    /// public, can be placed on a profile or a post, and adds 1 to the target's accusations. The
    /// two triggers depend on their order: the per-person arrest check for 2 or more accusations
    /// comes before the reset that sets everyone's accusations to 0. For example, if two people
    /// accuse Sam on one day, Sam reaches 2 and is eliminated and revealed. A lone accusation is
    /// wiped at the reset, so accusations never carry over to the next day. If the reset came
    /// first, no one could ever reach 2. Victory uses "last_team" with "killer" as the parity team.
    /// </summary>
    public static ScenarioSpec MurderMystery() => ScenarioEngine.Normalize(new()
    {
        Id = "murder_mystery", Name = "Murder Mystery",
        Summary = "A murderer hides among the cast, killing one person each night. A detective investigates; everyone can accuse.",
        Rules = "One person is secretly the Murderer and one is secretly the Detective; everyone else is a Townsperson. Each day the Murderer may choose one victim, who is found dead at dawn. The Detective may investigate one person a day and privately learns their role. Anyone may accuse one person a day (everyone sees the accusation). At dawn, anyone with 2 or more accusations is arrested and their role revealed; then all accusations are cleared. The town wins if the Murderer is arrested; the Murderer wins once only one other person is left alive.",

        Cast = 5,
        MenuLabel = "Case file",
        MenuIcon = "🔍",

        Roles =
        {
            new() { Id = "murderer", Name = "Murderer", Team = "killer", Count = 1, Secret = true, Description = "Kill one person a night without being caught. Act innocent in public; throw suspicion on others." },
            new() { Id = "detective", Name = "Detective", Team = "town", Count = 1, Secret = true, Description = "Investigate one person a day to learn their role. Find the Murderer and convince the others to accuse them, without becoming the next victim." },
            new() { Id = "townsperson", Name = "Townsperson", Team = "town", Count = 0, Secret = true, Description = "Work out who the Murderer is and accuse them. Two accusations get someone arrested at dawn: choose carefully." }
        },

        Stats = { new() { Id = "accusations", Name = "Accusations", Initial = 0, Min = 0, Max = 20, Visibility = "public" } },
        Actions =
        {
            new() { Id = "kill", Label = "Kill", Icon = "🔪", Description = "Choose tonight's victim. They are found dead at dawn; nobody learns who did it.", Roles = { "murderer" }, Target = "other", PerDay = 1, Secret = true, Timing = "dawn",
                Effects = { new ScenarioEffect { Kind = "leave", Who = "target", Text = "{who} was found dead this morning.", To = "everyone" } } },
            new() { Id = "investigate", Label = "Investigate", Icon = "🔍", Description = "Secretly learn someone's role.", Roles = { "detective" }, Target = "other", PerDay = 1, Secret = true,
                Effects = { new ScenarioEffect { Kind = "reveal_role", Who = "target", To = "actor", Text = "Your investigation shows that {who} is the {role}." } } },
            new() { Id = "accuse", Label = "Accuse", Icon = "☝", Description = "Publicly accuse someone of being the Murderer. Two accusations get them arrested at dawn.", Target = "other", PerDay = 1, Place = { "profile", "post" }, Announce = "{actor} accused {target} of being the murderer.",
                Effects = { new ScenarioEffect { Kind = "add", Who = "target", Stat = "accusations", Value = 1 } } }
        },

        Triggers =
        {
            // Two accusations at dawn: the accused is arrested and their role revealed.
            new() { For = "each", Requires = { new ScenarioCondition { Who = "actor", Stat = "accusations", Op = ">=", Value = 2 } },
                Effects =
                {
                    new ScenarioEffect { Kind = "eliminate", Who = "actor", Text = "{who} was arrested by the town.", To = "everyone" },
                    new ScenarioEffect { Kind = "reveal_role", Who = "actor", To = "everyone", Text = "{who} was the {role}." }
                } },
            // Then the accusations are cleared, for everyone.
            new() { For = "once", Effects = { new ScenarioEffect { Kind = "set", Who = "everyone", Stat = "accusations", Value = 0 } } }
        },

        Victory = new() { Kind = "last_team", ParityTeam = "killer", Text = "{winner} won the Murder Mystery!" }
    });

    /// <summary>
    /// Returns a new list on every call, with Reputation first and MurderMystery second. Because it
    /// calls both factory methods, each call also builds and normalizes fresh copies of both specs.
    /// </summary>
    public static IReadOnlyList<ScenarioSpec> All() => [Reputation(), MurderMystery()];
}
