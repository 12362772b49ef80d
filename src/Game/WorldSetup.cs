/*
 * Holds the options for setting up a game world as settable properties with defaults, and has no
 * behaviour of its own. A new instance starts with most feature switches on, first-to victory, six
 * actions per day and a start date of the day it was created; nullable members stay null until
 * set.
 */
namespace Brinobex.Game;

public class WorldSetup
{
    public string Theme { get; set; } = "Modern day real world";
    public string Details { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public string PlayerHandle { get; set; } = "";
    public string PlayerBio { get; set; } = "";
    public string PlayerAppearance { get; set; } = "";
    /// <summary>
    /// No default is given, so this stays null until a caller sets it.
    /// </summary>
    public string? PlayAs { get; set; }
    public bool Multiplayer { get; set; }
    public bool Spectate { get; set; }
    /// <summary>
    /// Plain int with no range check, so zero or negative values are accepted.
    /// </summary>
    public int ActionsPerDay { get; set; } = 6;
    /// <summary>
    /// Evaluated per instance from the local clock's date at construction, so instances created
    /// either side of midnight get different dates; null is also allowed.
    /// </summary>
    public System.DateOnly? StartDate { get; set; } = System.DateOnly.FromDateTime(System.DateTime.Today);
    public bool StoryDates { get; set; } = true;
    public bool AskToJoin { get; set; } = true;
    public bool CircleLoyalty { get; set; } = true;
    /// <summary>
    /// These three circle flags are independent, and nothing here stops more than one from being
    /// true.
    /// </summary>
    public bool NoCircles { get; set; } = false;
    public bool FullCircles { get; set; } = false;
    public bool StoryCircles { get; set; } = false;
    public bool WaitForAll { get; set; } = false;
    public bool Public { get; set; } = false;
    public bool Schemes { get; set; } = true;
    public bool SchemesDriveOut { get; set; } = true;
    public bool HelpNeedsPosition { get; set; } = true;
    public bool ScoutRecruits { get; set; } = true;
    public bool Rumours { get; set; } = true;
    public bool OtherWebsites { get; set; } = true;
    public bool EvidenceJudging { get; set; } = true;
    public bool WaitForCharacters { get; set; } = true;
    public bool NightPushback { get; set; } = true;
    public bool TrackProperties { get; set; } = true;
    public bool GoalTalkDaily { get; set; } = true;
    public bool AskForHelp { get; set; } = true;
    public bool ReadProgress { get; set; } = true;
    public bool CharacterPostsJudged { get; set; } = true;
    public bool NightRolls { get; set; } = true;
    public bool CallsToAction { get; set; } = true;
    public bool InfluenceSways { get; set; } = true;
    public bool ResilienceCushions { get; set; } = true;
    public bool Places { get; set; } = true;
    public bool ScenesWait { get; set; } = true;
    public bool MovesElsewhere { get; set; } = true;
    public bool SideCharactersMove { get; set; } = true;

    /// <summary>
    /// Each instance gets its own new empty list, so instances never share scenarios.
    /// </summary>
    public List<ScenarioSpec> Scenarios { get; set; } = [];

    /// <summary>
    /// Both targets are stored whatever the mode, and each defaults to 10.
    /// </summary>
    public VictoryMode Victory { get; set; } = VictoryMode.FirstTo;
    public int FirstToTarget { get; set; } = 10;
    public int MostOfTarget { get; set; } = 10;
    public string? PackId { get; set; }
    /// <summary>
    /// Nullable bool, so it has three states: null, true and false.
    /// </summary>
    public bool? RivalFocus { get; set; }
    public GoalTalk? GoalTalk { get; set; }
    public bool DistantWitnessesSeeWho { get; set; }

    /// <summary>
    /// Defaults to "photo", while the custom style below starts empty.
    /// </summary>
    public string AvatarStyle { get; set; } = "photo";
    public string CustomAvatarStyle { get; set; } = "";
    public bool AbstractAvatars { get; set; } = true;
}
