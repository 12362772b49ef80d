/*
 * Defines the serializable shape of a setting pack: one SettingPack root holding world text, game
 * options, avatar style, characters, posts, relationships, night events, milestones, day beats, a
 * calendar and scenarios. The types are plain property bags with no behaviour beyond a few
 * computed read-only members, and those are marked JsonIgnore so System.Text.Json neither writes
 * nor expects them. Lists and nested objects start non-null, so a pack whose JSON omits them still
 * reads with empty collections and default sub-objects.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Brinobex.Game.Packs;

public sealed class SettingPack
{
    /// <summary>
    /// Every new pack gets this value through Format's initializer. A JSON pack with no Format
    /// field also reads back as this value, because deserialization only overwrites properties it
    /// finds.
    /// </summary>
    public const int CurrentFormat = 1;

    /// <summary>
    /// Map has no initializer, so unlike World, Options and Avatars it stays null unless it is set
    /// or present in the JSON.
    /// </summary>
    public WorldMap Map { get; set; }
    public int Format { get; set; } = CurrentFormat;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    public string Look { get; set; } = "";
    public string Music { get; set; } = "";
    public string TitleMusic { get; set; } = "";
    public List<string> ReservedMusic { get; set; } = new();

    public PackWorld World { get; set; } = new();

    public PackOptions Options { get; set; } = new();
    public PackAvatars Avatars { get; set; } = new();
    public List<PackCharacter> MainCharacters { get; set; } = new();
    public List<PackCharacter> SideCharacters { get; set; } = new();

    public List<PackPost> Posts { get; set; } = new();
    public List<PackRelationship> Relationships { get; set; } = new();
    public List<PackEvent> NightEvents { get; set; } = new();
    public List<PackMilestone> Milestones { get; set; } = new();
    public List<PackBeat> Beats { get; set; } = new();
    public List<PackCalendarEntry> Calendar { get; set; } = new();

    public List<ScenarioSpec> Scenarios { get; set; } = new();
}

public sealed class PackWorld
{
    /// <summary>
    /// Only Setting decides this: a world with a Theme and Lore but a blank or whitespace-only
    /// Setting counts as not written.
    /// </summary>
    [JsonIgnore] public bool Written => !string.IsNullOrWhiteSpace(Setting);
    public string Theme { get; set; } = "";
    public string Details { get; set; } = "";
    public string Name { get; set; } = "";
    public string Setting { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Situation { get; set; } = "";
    public List<string> Trending { get; set; } = new();
    public string Lore { get; set; } = "";
    public string StartDate { get; set; } = "";
}

/// <summary>
/// Every option is nullable, so an option the pack leaves out stays null and can be told apart from
/// an explicit false or zero. Victory and GoalTalk are nullable the same way.
/// </summary>
public sealed class PackOptions
{
    public int? ActionsPerDay { get; set; }
    public VictoryMode? Victory { get; set; }
    public int? FirstToTarget { get; set; }
    public int? MostOfTarget { get; set; }
    public bool? Circles { get; set; }
    public bool? FullCircles { get; set; }
    public bool? Recruiting { get; set; }
    public bool? StoryDates { get; set; }
    public bool? AskToJoin { get; set; }
    public bool? CircleLoyalty { get; set; }
    public bool? Schemes { get; set; }
    public bool? SchemesDriveOut { get; set; }
    public bool? HelpNeedsPosition { get; set; }
    public bool? ScoutRecruits { get; set; }
    public bool? Rumours { get; set; }
    public bool? OtherWebsites { get; set; }
    public bool? EvidenceJudging { get; set; }
    public bool? RivalFocus { get; set; }
    public bool? NightPushback { get; set; }
    public bool? Properties { get; set; }
    public GoalTalk? GoalTalk { get; set; }
    public bool? GoalTalkDaily { get; set; }
    public bool? AskForHelp { get; set; }
    public bool? ReadProgress { get; set; }
    public bool? CharacterPostsJudged { get; set; }
    public bool? NightRolls { get; set; }
    public bool? CallsToAction { get; set; }
    public bool? InfluenceSways { get; set; }
    public bool? ResilienceCushions { get; set; }
    public bool? Places { get; set; }
    public bool? DistantWitnessesSeeWho { get; set; }
    public bool? ScenesWait { get; set; }
    public bool? MovesElsewhere { get; set; }
    public bool? SideCharactersMove { get; set; }
    public bool? WaitForAll { get; set; }
    public bool? WaitForCharacters { get; set; }
}

public sealed class PackAvatars
{
    public string Style { get; set; } = "";
    public bool? AllowAbstract { get; set; }
    public string CustomStyle { get; set; } = "";
}

/// <summary>
/// The boolean flags and ArrivesDay read as false and 0 when the JSON omits them. Stats maps string
/// keys to integers, and Milestones reuses the pack-level milestone type.
/// </summary>
public sealed class PackCharacter
{
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Personality { get; set; } = "";
    public string Storyline { get; set; } = "";
    public string Appearance { get; set; } = "";
    public string Picture { get; set; } = "";
    public string FirstPost { get; set; } = "";
    public string Home { get; set; } = "";
    public List<string> Haunts { get; set; } = new();
    public string ArrivesDate { get; set; } = "";
    public string CircleMode { get; set; } = "";
    public List<PackMilestone> Milestones { get; set; } = new();
    public Dictionary<string, int> Stats { get; set; } = new();
    /// <summary>
    /// Starts as an empty preset, so its Empty is true until roles or stats are added.
    /// </summary>
    public PackScenarioPreset Scenario { get; set; } = new();
    public bool Playable { get; set; }
    public bool StaysHome { get; set; }
    public int ArrivesDay { get; set; }
    public bool StartsInCircle { get; set; }
    public bool Leader { get; set; }
    public bool Locked { get; set; }
    public bool Reserved { get; set; }
    public string Group { get; set; } = "";
}

public sealed class PackPost
{
    public string Handle { get; set; } = "";
    /// <summary>
    /// Site is recomputed from this text on every read. It is the first address
    /// GameService.WebAddressesIn finds, or null when it finds none.
    /// </summary>
    public string Text { get; set; } = "";
    /// <summary>The web address the post shares, if it shares one.</summary>
    [JsonIgnore] public string? Site => GameService.WebAddressesIn(Text).FirstOrDefault();
}

public sealed class PackRelationship
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Value { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// Events appear both in SettingPack.NightEvents and inside a PackBeat. Scenario and Effects mirror
/// the same pair on PackBeat, and Choices, People, Also and Except start empty.
/// </summary>
public sealed class PackEvent
{
    public bool Reserved { get; set; }
    public bool Repeat { get; set; }
    public int Rounds { get; set; }
    public int Difficulty { get; set; }
    public bool Watch { get; set; }
    public bool Missable { get; set; }
    public bool Unseen { get; set; }
    public string Id { get; set; } = "";
    public string Music { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Goal { get; set; } = "";
    public List<SceneChoice> Choices { get; set; } = new();
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> People { get; set; } = new();
    public List<string> Also { get; set; } = new();
    public string At { get; set; } = "";
    public string Gather { get; set; } = "";
    public List<string> Except { get; set; } = new();
    public string Focus { get; set; } = "";
    public string Settle { get; set; } = "";
    public string Scenario { get; set; } = "";
    public List<ScenarioEffect> Effects { get; set; } = new();
}

public sealed class PackMilestone
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Objectives { get; set; } = new();
    /// <summary>
    /// A milestone built in code, or read without a For field, carries "anyone" rather than an
    /// empty string.
    /// </summary>
    public string For { get; set; } = "anyone";
}

/// <summary>
/// Day and Date are separate fields with no link enforced between them here, and a missing Day
/// reads as 0.
/// </summary>
public sealed class PackCalendarEntry
{
    public int Day { get; set; }
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class PackBeat
{
    public int Day { get; set; }
    public string Calendar { get; set; } = "";
    public string CalendarIcon { get; set; } = "";
    public string Date { get; set; } = "";
    /// <summary>
    /// Post and Event are both nullable, so a beat may carry either, both or neither. Unlike the
    /// lists below, they have no initializer and stay null when omitted.
    /// </summary>
    public PackPost? Post { get; set; }
    public PackEvent? Event { get; set; }
    public bool Missable { get; set; }
    public string Situation { get; set; } = "";
    public List<string> Trending { get; set; } = new();
    public string Scenario { get; set; } = "";
    public List<ScenarioEffect> Effects { get; set; } = new();
    /// <summary>
    /// Requires starts empty, so a beat read without it lists no conditions.
    /// </summary>
    public List<ScenarioCondition> Requires { get; set; } = new();
}

public sealed class PackScenarioPreset
{
    public Dictionary<string, string> Roles { get; set; } = new();            // role name → character handle
    /// <summary>
    /// Each inner dictionary maps string keys to integers. Empty does not look inside them and only
    /// checks that both outer dictionaries have no entries.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> Stats { get; set; } = new();
    [JsonIgnore] public bool Empty => Roles.Count == 0 && Stats.Count == 0;
}
