using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Brinobex.Game.Compute;

/// <summary>
/// How demanding a kind of work is. This decides where the work is allowed to run.
/// </summary>
public enum WorkLoad
{
    /// <summary>The most demanding work.</summary>
    Hard,

    /// <summary>An ordinary response, and the default for a contract that hasn't declared itself.</summary>
    Normal,

    /// <summary>The least demanding work.</summary>
    Light,
}

/// <summary>
/// Which kind of computation a schema is, for routing purposes. A contract that isn't in
/// either set is <see cref="WorkLoad.Normal"/>.
/// </summary>
public static class WorkDifficulty
{
    /// <summary>
    /// Hard is checked first, so a type in both sets counts as Hard.
    /// </summary>
    public static WorkLoad For(Type contract) =>
        HardWork.Contains(contract) ? WorkLoad.Hard :
        LightWork.Contains(contract) ? WorkLoad.Light :
        WorkLoad.Normal;

    /// <summary>
    /// Replies to what a player just did, and the scene and event work around them.
    /// </summary>
    private static readonly HashSet<Type> HardWork =
    [
        typeof(CharacterTurnResult), typeof(DmReplyResult), typeof(CharacterDmReplyResult),
        typeof(FollowUpDmResult), typeof(GroupMemberTurnResult), typeof(SceneIntentResult),
        typeof(SceneOutcomeResult), typeof(NightEventsResult), typeof(EventOutcomeResult),
        typeof(MilestoneReviewResult), typeof(MilestoneConsequencesResult), typeof(GoalChatResult),
        typeof(PostReactionResult), typeof(PostAppealResult), typeof(IntroResult),
        typeof(ScenarioDecisionResult),
    ];

    /// <summary>
    /// Generation and analysis nobody is waiting on: the world filling itself in, the feed, and
    /// summaries.
    /// </summary>
    static readonly HashSet<Type> LightWork =
    [
        typeof(MilestoneGenResult), typeof(TrendWhyResult), typeof(TagPostsResult),
        typeof(SinglePostResult), typeof(BuzzReviewResult), typeof(PopulationResult),
        typeof(SpareNamesResult), typeof(NewcomersResult), typeof(CharacterGenResult),
        typeof(InviteResponsesResult), typeof(PictureDescriptionResult), typeof(CondensedTextResult),
        typeof(EventGenResult),
    ];
}

/// <summary>A request to a model: the system and user prompts and the schema its answer follows.</summary>
public record ChatRequest(string System, string User, string SchemaName, JsonNode Schema);

/// <summary>
/// This exception carries its message, and whether the computer was only busy with other work.
/// </summary>
public class EndpointUnavailableException(string message, bool busy = false) : Exception(message)
{
    public bool Busy => busy;
}
