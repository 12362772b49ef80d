namespace Brinobex.Game;

/// <summary>
/// A scenario: game rules written as data (Prompts.ScenarioFormat describes every field) that
/// ScenarioEngine runs. Kept in saves, setting packs and "my scenarios", so it round-trips through
/// JSON; mutable and compared by reference.
/// </summary>
public class ScenarioSpec
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Rules { get; set; } = "";
    /// <summary>Background for the storyteller alone, never shown to players.</summary>
    public string Notes { get; set; } = "";
    public string MenuLabel { get; set; } = "";
    public string MenuIcon { get; set; } = "";
    /// <summary>How many people should take part from the start; 0 = whoever is there.</summary>
    public int Cast { get; set; }
    public List<ScenarioAvailability> Availability { get; set; } = [];
    public List<ScenarioPanel> Panels { get; set; } = [];
    public List<string> SideCharacters { get; set; } = [];
    public string LateRole { get; set; } = "";
    public bool FullCircles { get; set; }
    /// <summary>Whether schemes run alongside it; null = the world's own setting.</summary>
    public bool? Schemes { get; set; }
    public List<ScenarioRole> Roles { get; set; } = [];
    public List<ScenarioStat> Stats { get; set; } = [];
    public List<ScenarioPlace> Places { get; set; } = [];
    public List<ScenarioSpot> Spots { get; set; } = [];
    public List<ScenarioStatus> Statuses { get; set; } = [];
    public List<ScenarioAction> Actions { get; set; } = [];
    public List<ScenarioTrigger> Triggers { get; set; } = [];
    public ScenarioVictory Victory { get; set; } = new();
    public ScenarioProgression? Progression { get; set; }
    public List<ScenarioRecruiting> Recruiting { get; set; } = [];
}

/// <summary>When someone can be acted on: on these weekdays (1 = Monday) between two dates.</summary>
public class ScenarioAvailability
{
    public string Handle { get; set; } = "";
    public List<int> Weekdays { get; set; } = [];
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>An extra menu page, shown to a person while its requirements hold.</summary>
public class ScenarioPanel
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Description { get; set; } = "";
    public List<ScenarioCondition> Requires { get; set; } = [];
}

public class ScenarioRole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Team { get; set; } = "";
    public string TeamName { get; set; } = "";
    /// <summary>How many get it; 0 = everyone else.</summary>
    public int Count { get; set; }
    public bool Secret { get; set; }
    public bool KnowsTeam { get; set; }
    /// <summary>anyone | players | characters</summary>
    public string Who { get; set; } = "";
    /// <summary>False: once someone has had it, nobody joining later gets it.</summary>
    public bool Refill { get; set; } = true;
    public bool Unaware { get; set; }
    public bool Unlisted { get; set; }
    /// <summary>Another role's id, shown to whoever doesn't know this one.</summary>
    public string Cover { get; set; } = "";
    public string Home { get; set; } = "";
}

public class ScenarioStat
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Panel { get; set; } = "";
    public int Initial { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    /// <summary>public | private | hidden</summary>
    public string Visibility { get; set; } = "";
    /// <summary>One number for each pair of people instead of one each.</summary>
    public bool Pair { get; set; }
    /// <summary>"" | team | everyone</summary>
    public string Shared { get; set; } = "";
}

/// <summary>A place the rules name, merged into the world's map.</summary>
public class ScenarioPlace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Map { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Home { get; set; }
    public bool Private { get; set; }
    public bool Locked { get; set; }
    public List<string> OpenTo { get; set; } = [];
}

/// <summary>A place that moves with the story; set_spot moves it.</summary>
public class ScenarioSpot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The place it starts at; empty = nowhere yet.</summary>
    public string Place { get; set; } = "";
    /// <summary>Everyone has their own.</summary>
    public bool PerPerson { get; set; }
}

/// <summary>Something that can be true about someone, which the rules give, take and check.</summary>
public class ScenarioStatus
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Icon { get; set; } = "";
    /// <summary>private | public | hidden</summary>
    public string Visibility { get; set; } = "";
    public bool Locked { get; set; }
    /// <summary>Handles: only these people can ever have it.</summary>
    public List<string> Only { get; set; } = [];
    public bool Fades { get; set; }
}

public class ScenarioAction
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Description { get; set; } = "";
    public string Panel { get; set; } = "";
    public List<string> Roles { get; set; } = [];
    /// <summary>none | other | anyone</summary>
    public string Target { get; set; } = "";
    /// <summary>Where players also get its button: profile and/or post.</summary>
    public List<string> Place { get; set; } = [];
    public bool Secret { get; set; }
    public string Announce { get; set; } = "";
    public int PerDay { get; set; }
    public int PerTargetPerDay { get; set; }
    public int Total { get; set; }
    public int Every { get; set; }
    public int PerTargetEvery { get; set; }
    public bool UsesAction { get; set; }
    public bool Critical { get; set; }
    /// <summary>now | dawn</summary>
    public string Timing { get; set; } = "";
    public int Priority { get; set; }
    public List<ScenarioCondition> Requires { get; set; } = [];
    public List<ScenarioEffect> Effects { get; set; } = [];
}

/// <summary>A rule that runs by itself, at dawn, at night, on a post, a circle, a scene's end,
/// a stat reached or a level.</summary>
public class ScenarioTrigger
{
    public string When { get; set; } = "";
    /// <summary>each | once</summary>
    public string For { get; set; } = "";
    public string Event { get; set; } = "";
    public string Stat { get; set; } = "";
    public int Value { get; set; }
    public int Total { get; set; }
    public int Priority { get; set; }
    public List<ScenarioCondition> Requires { get; set; } = [];
    public List<ScenarioEffect> Effects { get; set; } = [];
}

/// <summary>How the scenario is won. Not the world's own race (GameState.Victory).</summary>
public class ScenarioVictory
{
    /// <summary>none | highest | reaches | last_team | last_person</summary>
    public string Kind { get; set; } = "";
    public string Stat { get; set; } = "";
    public int Value { get; set; }
    public int Day { get; set; }
    public string ParityTeam { get; set; } = "";
    public string Text { get; set; } = "";
    public bool StoryDates { get; set; }
}

public class ScenarioCondition
{
    /// <summary>actor | target | self | anyone | nobody</summary>
    public string Who { get; set; } = "";
    public string Handle { get; set; } = "";
    public string NotHandle { get; set; } = "";
    /// <summary>True: one of the scenario's side characters; false: not one.</summary>
    public bool? Side { get; set; }
    public string Stat { get; set; } = "";
    public string Op { get; set; } = "";
    public int Value { get; set; }
    /// <summary>Compare the value the stat had as the day began.</summary>
    public bool Previous { get; set; }
    public string Role { get; set; } = "";
    public string NotRole { get; set; } = "";
    public string Status { get; set; } = "";
    public string NotStatus { get; set; } = "";
    public string At { get; set; } = "";
    public string NotAt { get; set; } = "";
    public string CanEnter { get; set; } = "";
    public string CannotEnter { get; set; } = "";
    public int EveryDays { get; set; }
    public int EveryWeeks { get; set; }
    public int FromDay { get; set; }
    public string FromDate { get; set; } = "";
    /// <summary>Post triggers: the post contains these words.</summary>
    public string Text { get; set; } = "";
}

public class ScenarioEffect
{
    public string Kind { get; set; } = "";
    public string Who { get; set; } = "";
    public string Stat { get; set; } = "";
    public int Value { get; set; }
    public string ScaleStat { get; set; } = "";
    public string ScaleWho { get; set; } = "";
    public int ScalePercent { get; set; }
    public string Role { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Goal { get; set; } = "";
    public string Status { get; set; } = "";
    public string Handle { get; set; } = "";
    public string Circle { get; set; } = "";
    public string Mode { get; set; } = "";
    public bool Locked { get; set; }
    public bool Write { get; set; }
    public string To { get; set; } = "";
    /// <summary>Percent; 0 = always.</summary>
    public int Chance { get; set; }
    public bool OneRoll { get; set; }
    public string Icon { get; set; } = "";
    public string Event { get; set; } = "";
    public int In { get; set; }
    public string On { get; set; } = "";
    public string Calendar { get; set; } = "";
    public string CalendarFor { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Music { get; set; } = "";
    public int Rounds { get; set; }
    public int Difficulty { get; set; }
    public string At { get; set; } = "";
    public bool RespectLock { get; set; }
    public bool Unseen { get; set; }
    public bool Missable { get; set; }
    public string Gather { get; set; } = "";
    public List<string> Except { get; set; } = [];
    public string Settle { get; set; } = "";
    public string Spot { get; set; } = "";
    public List<SceneChoice> Choices { get; set; } = [];
    public List<ScenarioCondition> Requires { get; set; } = [];
}

/// <summary>How levelling works while the scenario runs.</summary>
public class ScenarioProgression
{
    public List<ScenarioProgressionStat> Stats { get; set; } = [];
    public bool RulesXp { get; set; }
    public bool RulesStats { get; set; }
    /// <summary>0 = the usual, -1 = none, 1-5.</summary>
    public int PointsPerLevel { get; set; }
}

/// <summary>One of the game's stats under another name.</summary>
public class ScenarioProgressionStat
{
    public string Stat { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>Who may be asked into a circle while the scenario runs.</summary>
public class ScenarioRecruiting
{
    public List<string> Handles { get; set; } = [];
    public bool Never { get; set; }
    public List<ScenarioCondition> Requires { get; set; } = [];
    public string Text { get; set; } = "";
}

/// <summary>A scenario the model designed: the spec itself.</summary>
public class ScenarioGenResult : ScenarioSpec;

/// <summary>What a review of a designed scenario found that doesn't match the description.</summary>
public class ScenarioReviewResult
{
    public List<string> Mismatches { get; set; } = [];
}
