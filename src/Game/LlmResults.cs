using System.Text.Json.Serialization;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

// The shapes the model's JSON replies are read into (camelCase on the wire).
// Field texts live in Prompts*.cs; numbers the model gives for list items are 1-based.

// ---------------------------------------------------------------------------
// Pieces of replies: people, posts and what they change
// ---------------------------------------------------------------------------

/// <summary>A post the model writes for someone other than a player.</summary>
public class GenPost
{
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Text { get; set; } = "";
    public string Picture { get; set; } = "";
    public string Place { get; set; } = "";
}

/// <summary>A reply in a thread: 0 answers the post itself, n answers reply n of the same batch.</summary>
public class GenReply : GenPost
{
    public int ReplyTo { get; set; }
}

public class GenCharacter
{
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Mood { get; set; } = "";
    public string Personality { get; set; } = "";
    public string Goal { get; set; } = "";
    public string Group { get; set; } = "";
    public string Fame { get; set; } = "";
    public string Region { get; set; } = "";
    public string Appearance { get; set; } = "";
    public string Storyline { get; set; } = "";
}

/// <summary>A new character, with the post they arrive with.</summary>
public class GenNewcomer : GenCharacter
{
    public string FirstPost { get; set; } = "";
}

public class GenUser
{
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string Bio { get; set; } = "";
}

/// <summary>One line of a written-out exchange (a recruit's approach, a DM).</summary>
public class GenConversationLine
{
    public string Handle { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>A date for the calendar, days from today; For holds the only handles who know of it (empty = everyone).</summary>
public class GenCalendarDate
{
    public string Title { get; set; } = "";
    public int InDays { get; set; }
    public List<string> For { get; set; } = [];
}

/// <summary>A later scene a night's people agreed on.</summary>
public class GenFollowUp
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public int InDays { get; set; }
    public bool OnCalendar { get; set; }
}

/// <summary>A promise, filed in Handle's list.</summary>
public class GenPromise
{
    public string Handle { get; set; } = "";
    public string By { get; set; } = "";
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>An open promise settled: Number in Handle's list, Status kept, broken or cancelled.</summary>
public class GenPromiseUpdate
{
    public string Handle { get; set; } = "";
    public int Number { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>An edit to someone's facts: Op add, update or remove; Index for update and remove.</summary>
public class GenFactChange
{
    /// <summary>Whose facts; the prompts call this field "handle".</summary>
    [JsonPropertyName("handle")]
    public string Who { get; set; } = "";
    public string Op { get; set; } = "";
    public int Index { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>An edit to what is lastingly true about someone; Fades for what wears off by itself.</summary>
public class GenPropertyChange
{
    public string Handle { get; set; } = "";
    public string Op { get; set; } = "";
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool Fades { get; set; }
}

/// <summary>How Handle's feelings move (Delta): toward the one the prompt is about, or toward Toward where it asks.</summary>
public class GenRelChange
{
    public string Handle { get; set; } = "";
    public string Toward { get; set; } = "";
    public int Delta { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>A free scenario move: an action id and its target handle.</summary>
public class GenScenarioMove
{
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
}

/// <summary>Stat points a character puts into each stat.</summary>
public class GenStatSpend
{
    public int Charisma { get; set; }
    public int Wit { get; set; }
    public int Empathy { get; set; }
    public int Influence { get; set; }
    public int Resilience { get; set; }

    public IEnumerable<(StatKind Kind, int Want)> All()
    {
        yield return (StatKind.Charisma, Charisma);
        yield return (StatKind.Wit, Wit);
        yield return (StatKind.Empathy, Empathy);
        yield return (StatKind.Influence, Influence);
        yield return (StatKind.Resilience, Resilience);
    }
}

public class GenTrendReason
{
    /// <summary>"@handle" or "#tag", as listed in the prompt.</summary>
    public string Key { get; set; } = "";
    public string Why { get; set; } = "";
}

/// <summary>What public talk does to someone's standing (-5..5); By names the posters behind it.</summary>
public class GenBuzzImpact
{
    public string Handle { get; set; } = "";
    public int Impact { get; set; }
    public string Reason { get; set; } = "";
    public List<string> By { get; set; } = [];
}

// ---------------------------------------------------------------------------
// Nights and scenes
// ---------------------------------------------------------------------------

public class GenNightEvent
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Participants { get; set; } = [];
    public List<string> Extras { get; set; } = [];
    public string Opposition { get; set; } = "";
    public int Difficulty { get; set; }
    public string Place { get; set; } = "";
}

/// <summary>How a scene went for one person in it; Stat only where the dice left it open.</summary>
public class GenSceneParticipant : GenRollStat
{
    public string Outcome { get; set; } = "";
    public int Appeal { get; set; }
    public bool Achieved { get; set; }
}

// ---------------------------------------------------------------------------
// Milestones
// ---------------------------------------------------------------------------

/// <summary>A goal discussion's change to objective Number: new progress, new wording (or empty) and a note.</summary>
public class GenObjectiveChange
{
    public int Number { get; set; }
    public int Progress { get; set; }
    public string NewText { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>A day review's mark for objective Number; Evidence holds the tags of the items that moved it.</summary>
public class GenObjectiveUpdate
{
    public int Number { get; set; }
    public int Progress { get; set; }
    public string Note { get; set; } = "";
    public List<string> Evidence { get; set; } = [];
}

/// <summary>A main character who leaves because a milestone was won.</summary>
public class GenDeparture
{
    public string Handle { get; set; } = "";
    public string Reason { get; set; } = "";
    public string FarewellPost { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Maps
// ---------------------------------------------------------------------------

/// <summary>One area of the world's map, with the names of the areas it links to.</summary>
public class GenMap
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool NobodyLivesHere { get; set; }
    public List<GenPlace> Places { get; set; } = [];
    public List<string> LinkedTo { get; set; } = [];
}

public class GenPlace
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Home { get; set; }
}

// ---------------------------------------------------------------------------
// Setting packs (posts and relationships come back as PackPost and PackRelationship)
// ---------------------------------------------------------------------------

public class GenPackMilestone
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Objectives { get; set; } = [];
}

public class GenPackEvent
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> People { get; set; } = [];
    public string At { get; set; } = "";
    public string Gather { get; set; } = "";
    public bool Unseen { get; set; }
}

/// <summary>A story beat as the model writes it, flat: an optional morning post and an optional night event.</summary>
public class GenPackBeat
{
    public int Day { get; set; }
    public string Situation { get; set; } = "";
    public string PostBy { get; set; } = "";
    public string PostText { get; set; } = "";
    public string EventTitle { get; set; } = "";
    public string EventDescription { get; set; } = "";
    public string EventAt { get; set; } = "";
    public string EventGather { get; set; } = "";
    public bool EventMissable { get; set; }
    public bool EventUnseen { get; set; }
}

// ---------------------------------------------------------------------------
// Results: characters' turns and conversations
// ---------------------------------------------------------------------------

/// <summary>A main character's turn: one action, plus the free extras that ride along with it.</summary>
public class CharacterTurnResult
{
    public string Action { get; set; } = "";
    public string Text { get; set; } = "";
    public string Target { get; set; } = "";
    public string Picture { get; set; } = "";
    public int PostNumber { get; set; }
    public int OldPostNumber { get; set; }
    public string GoTo { get; set; } = "";
    public int Objective { get; set; }
    public string SchemeKind { get; set; } = "";
    public string Agent { get; set; } = "";
    public List<GenConversationLine> Conversation { get; set; } = [];
    public string PlanTopic { get; set; } = "";
    public string PlanPlace { get; set; } = "";
    public int PlanInDays { get; set; }
    public bool PlanExtended { get; set; }
    public List<string> Invite { get; set; } = [];
    /// <summary>The group chat to act in, by name.</summary>
    public string Group { get; set; } = "";
    /// <summary>The group chat to act in, by its number in the prompt (what the prompt asks for).</summary>
    public int GroupNumber { get; set; }
    public string GroupName { get; set; } = "";
    /// <summary>A line for the group chat the turn was asked from.</summary>
    public string GroupMessage { get; set; } = "";
    public string StartTrend { get; set; } = "";
    public string CallKind { get; set; } = "";
    public string CallTarget { get; set; } = "";
    public string NewBio { get; set; } = "";
    public string ScenarioAction { get; set; } = "";
    public List<GenScenarioMove> ScenarioFree { get; set; } = [];
    public List<int> CallOff { get; set; } = [];
    public bool DropScheme { get; set; }
    public string Memory { get; set; } = "";
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPromiseUpdate> PromiseUpdates { get; set; } = [];
    public List<int> Like { get; set; } = [];
    public string ReadSite { get; set; } = "";
    public GenStatSpend StatPoints { get; set; } = new();
}

/// <summary>A character's answer to a player's DM; a Lookup alone asks to search their history first.</summary>
public class DmReplyResult
{
    public string Lookup { get; set; } = "";
    public string Reply { get; set; } = "";
    public string Picture { get; set; } = "";
    public int RelationshipDelta { get; set; }
    public string Memory { get; set; } = "";
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPromise> Promises { get; set; } = [];
    public List<GenPromiseUpdate> PromiseUpdates { get; set; } = [];
    public string PublicPost { get; set; } = "";
    public string PublicPostPicture { get; set; } = "";
}

/// <summary>A character's answer to another character's DM.</summary>
public class CharacterDmReplyResult
{
    public string Lookup { get; set; } = "";
    public string Reply { get; set; } = "";
    public int RelationshipDelta { get; set; }
    public string Memory { get; set; } = "";
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPromise> Promises { get; set; } = [];
    public List<GenPromiseUpdate> PromiseUpdates { get; set; } = [];
}

/// <summary>A DM a character sends after a public exchange with the player.</summary>
public class FollowUpDmResult
{
    public string Message { get; set; } = "";
    public string Picture { get; set; } = "";
    public string Memory { get; set; } = "";
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPromise> Promises { get; set; } = [];
    public List<GenPromiseUpdate> PromiseUpdates { get; set; } = [];
}

/// <summary>One member's moment in a group chat; an empty Message stays quiet.</summary>
public class GroupMemberTurnResult
{
    public string Lookup { get; set; } = "";
    public string Message { get; set; } = "";
    public string Picture { get; set; } = "";
    public int RelationshipDelta { get; set; }
    public string Memory { get; set; } = "";
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPromise> Promises { get; set; } = [];
    public List<GenPromiseUpdate> PromiseUpdates { get; set; } = [];
    public string PublicPost { get; set; } = "";
    public string PublicPostPicture { get; set; } = "";
}

public class InviteResponsesResult
{
    public List<InviteAnswer> Responses { get; set; } = [];
}

/// <summary>One invitee's answer to a plan.</summary>
public class InviteAnswer
{
    public string Handle { get; set; } = "";
    public bool Accept { get; set; }
    public string Reply { get; set; } = "";
}

/// <summary>A new circle member's hello: a DM and a public post.</summary>
public class IntroResult
{
    public string Dm { get; set; } = "";
    public string Post { get; set; } = "";
}

public class JoinAnswerResult
{
    public string Reply { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Results: posts and the crowd
// ---------------------------------------------------------------------------

/// <summary>How the world takes a player's post.</summary>
public class PostReactionResult
{
    public int Appeal { get; set; }
    public string Verdict { get; set; } = "";
    public List<GenReply> Replies { get; set; } = [];
    public List<GenRelChange> RelationshipChanges { get; set; } = [];
    public List<string> RepostedBy { get; set; } = [];
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPost> TimelinePosts { get; set; } = [];
    public string SituationUpdate { get; set; } = "";
    public List<GenCalendarDate> CalendarDates { get; set; } = [];
    public List<string> Trending { get; set; } = [];
}

/// <summary>How the world takes a character's post.</summary>
public class PostAppealResult
{
    public int Appeal { get; set; }
    public string Verdict { get; set; } = "";
    public List<GenRelChange> RelationshipChanges { get; set; } = [];
    public List<string> RepostedBy { get; set; } = [];
}

/// <summary>How the world takes a repost's comment; Stance is praise, mock or neutral.</summary>
public class RepostCommentResult
{
    public int Appeal { get; set; }
    public string Verdict { get; set; } = "";
    public string Stance { get; set; } = "";
}

public class SinglePostResult
{
    public string Text { get; set; } = "";
}

public class TagPostsResult
{
    public List<GenPost> Posts { get; set; } = [];
}

public class ThreadRepliesResult
{
    public List<GenReply> Replies { get; set; } = [];
}

public class TrendWhyResult
{
    public List<GenTrendReason> Reasons { get; set; } = [];
}

public class BuzzReviewResult
{
    public List<GenBuzzImpact> Impacts { get; set; } = [];
}

// ---------------------------------------------------------------------------
// Results: nights and scenes
// ---------------------------------------------------------------------------

public class NightEventsResult
{
    public List<GenNightEvent> Events { get; set; } = [];
    public List<GenCalendarDate> CalendarDates { get; set; } = [];
}

/// <summary>One night moment: a player's own event, a plan's moment or a scheme's test.</summary>
public class EventGenResult
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> InvolvedHandles { get; set; } = [];
    public string Opposition { get; set; } = "";
    public int Difficulty { get; set; }
    public string Place { get; set; } = "";
}

/// <summary>What a character attempts in a scene, in the first person.</summary>
public class SceneIntentResult
{
    public string Intent { get; set; } = "";
}

/// <summary>The stat the narrator reads each open roll as.</summary>
public class NightStatsResult
{
    public List<GenRollStat> Stats { get; set; } = [];
}

/// <summary>How a scene ended, for everyone in it and for the world.</summary>
public class SceneOutcomeResult
{
    public string Outcome { get; set; } = "";
    public List<GenSceneParticipant> Participants { get; set; } = [];
    public List<GenRelChange> RelationshipChanges { get; set; } = [];
    public List<GenFactChange> FactChanges { get; set; } = [];
    public List<GenPropertyChange> PropertyChanges { get; set; } = [];
    public List<GenPost> Posts { get; set; } = [];
    public string SituationUpdate { get; set; } = "";
    public List<GenCalendarDate> CalendarDates { get; set; } = [];
    public List<string> Trending { get; set; } = [];
    public List<GenFollowUp> FollowUps { get; set; } = [];
}

/// <summary>Only routed on (ComputeDispatcher); no prompt asks for it yet.</summary>
public class EventOutcomeResult;

// ---------------------------------------------------------------------------
// Results: milestones
// ---------------------------------------------------------------------------

public class MilestoneGenResult
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Objectives { get; set; } = [];
}

/// <summary>A day's review of a milestone; Status is active, completed or bypassed.</summary>
public class MilestoneReviewResult
{
    public List<GenObjectiveUpdate> ObjectiveUpdates { get; set; } = [];
    public string Status { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<GenPropertyChange> PropertyChanges { get; set; } = [];
    public string Rumour { get; set; } = "";
}

/// <summary>How the world changes when a milestone is won; empty texts change nothing.</summary>
public class MilestoneConsequencesResult
{
    public string Summary { get; set; } = "";
    public string WorldName { get; set; } = "";
    public string Setting { get; set; } = "";
    public string Situation { get; set; } = "";
    public List<GenCalendarDate> CalendarDates { get; set; } = [];
    public List<string> Trending { get; set; } = [];
    public List<GenDeparture> Departures { get; set; } = [];
    public List<GenNewcomer> Newcomers { get; set; } = [];
    public List<GenNewcomer> JoiningCircle { get; set; } = [];
    public List<GenRelChange> RelationshipChanges { get; set; } = [];
    public List<GenPost> Posts { get; set; } = [];
    public string OwnerStoryline { get; set; } = "";
    public List<GenFactChange> FactChanges { get; set; } = [];
}

/// <summary>The game master's answer in a goal discussion.</summary>
public class GoalChatResult
{
    public string Reply { get; set; } = "";
    public string Verdict { get; set; } = "";
    public List<GenObjectiveChange> ObjectiveChanges { get; set; } = [];
    public string Status { get; set; } = "";
    public string Reason { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Results: the world and its people
// ---------------------------------------------------------------------------

public class WorldGenResult
{
    public string WorldName { get; set; } = "";
    public string Setting { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Situation { get; set; } = "";
    public List<string> Trending { get; set; } = [];
    public List<GenCharacter> Characters { get; set; } = [];
    public List<GenCalendarDate> CalendarDates { get; set; } = [];
}

/// <summary>The ordinary users of a new world, their first posts and names kept for later.</summary>
public class PopulationResult
{
    public List<GenUser> Users { get; set; } = [];
    public List<GenPost> Posts { get; set; } = [];
    public List<string> SpareNames { get; set; } = [];
}

public class SpareNamesResult
{
    public List<string> Names { get; set; } = [];
}

public class NewcomersResult
{
    public List<GenNewcomer> Characters { get; set; } = [];
}

public class CharacterGenResult
{
    public GenCharacter Character { get; set; } = new();
}

public class MapGenResult
{
    public List<GenMap> Maps { get; set; } = [];
}

public class AiAnswerResult
{
    public string Answer { get; set; } = "";
}

/// <summary>One part of a long prompt, condensed.</summary>
public class CondensedTextResult
{
    public string Text { get; set; } = "";
}

public class PictureDescriptionResult
{
    public string Description { get; set; } = "";
}

/// <summary>A page of a website in the world: the site, the page and what it shows.</summary>
public class WebPageResult
{
    public string SiteName { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Byline { get; set; } = "";
    public List<string> Paragraphs { get; set; } = [];
    public List<WebLink> Links { get; set; } = [];
    public List<GenWebPicture> Pictures { get; set; } = [];
    public string Summary { get; set; } = "";
}

/// <summary>A picture on a web page: what it shows, and the line printed under it.</summary>
public class GenWebPicture
{
    public string Picture { get; set; } = "";
    public string Caption { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Results: setting packs
// ---------------------------------------------------------------------------

public class PackLoreResult
{
    public string Lore { get; set; } = "";
}

public class PackMilestonesResult
{
    public List<GenPackMilestone> Milestones { get; set; } = [];
}

public class PackEventsResult
{
    public List<GenPackEvent> Events { get; set; } = [];
}

public class PackBeatsResult
{
    public List<GenPackBeat> Beats { get; set; } = [];
}

public class PackPostsResult
{
    public List<PackPost> Posts { get; set; } = [];
}

public class PackRelationshipsResult
{
    public List<PackRelationship> Relationships { get; set; } = [];
}

/// <summary>A pack's colours, each "#rrggbb".</summary>
public class PackPaletteResult
{
    public string Background { get; set; } = "";
    public string Panel { get; set; } = "";
    public string PanelRaised { get; set; } = "";
    public string Lines { get; set; } = "";
    public string Text { get; set; } = "";
    public string MutedText { get; set; } = "";
    public string Accent { get; set; } = "";
    public string AccentLight { get; set; } = "";
}

/// <summary>A character's choice in a running scenario: the action, its target, and the free moves
/// that ride along.</summary>
public class ScenarioDecisionResult
{
    public string ScenarioAction { get; set; } = "";
    public string Target { get; set; } = "";
    public string Why { get; set; } = "";
    public string Memory { get; set; } = "";
    public List<GenScenarioMove> ScenarioFree { get; set; } = [];
}
