
namespace Brinobex.Game.Packs;

/// <summary>
/// What the Packs editor is holding of a pack while it's being worked on.
/// </summary>
public sealed class PackProgress
{
    /// <summary>The pack's track for a file (any folder, either slash), among its playlist and
    /// its reserved tracks; null when there's none.</summary>
    public PackTrack? Track(string? file)
    {
        // Backslashes become slashes first, so "music\a.ogg" and "music/a.ogg" both give "a.ogg"
        // on any platform.
        string name = Path.GetFileName((file ?? "").Replace('\\', '/'));
        if (name.Length == 0) return null;
        // Matching is by file name alone, case-insensitively, with playlist tracks before reserved
        // ones; when two share a name the first one wins.
        return MusicTracks.Concat(ReservedTracks)
            .FirstOrDefault(t => string.Equals(Path.GetFileName(t.File), name, StringComparison.OrdinalIgnoreCase));
    }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Look { get; set; } = "";
    public string Music { get; set; } = "";
    /// <summary>The pack's own page style. See SettingPack.LookCss.</summary>
    public string LookCss { get; set; } = "";
    /// <summary>The pack's own playlist: see SettingPack.MusicTracks and TitleMusic.</summary>
    public List<PackTrack> MusicTracks { get; set; } = new();
    /// <summary>
    /// The title track, given as a file, which Track can look up among the playlist and reserved
    /// tracks.
    /// </summary>
    public string TitleMusic { get; set; } = "";
    public List<PackTrack> ReservedTracks { get; set; } = new();

    /// <summary>Who's playing from the start, in order.</summary>
    public List<PackCharacter> MainQueue { get; set; } = new();
    /// <summary>Who's come to be picked from, in the order they arrived.</summary>
    public List<PackCharacter> Arrivals { get; set; } = new();
    public List<PackCharacter> SideArrivals { get; set; } = new();
    public List<PackCharacter> Reserved { get; set; } = new();
    public List<PackCharacter> ReservedSide { get; set; } = new();
    public List<PackCharacter> Circle { get; set; } = new();
    /// <summary>Scenario places a player is still in, off the map.</summary>
    public List<PackHeldPlace> Holding { get; set; } = new();
    public List<PackEvent> ReservedEvents { get; set; } = new();
    /// <summary>Every event fired so far, in order.</summary>
    public List<PackFiredEvent> Fired { get; set; } = new();
    public List<PackEvent> Events { get; set; } = new();
    public List<PackMilestone> Milestones { get; set; } = new();
    public Dictionary<string, List<PackMilestone>> Storylines { get; set; } = new();
    public List<PackBeat> Beats { get; set; } = new();
    public List<PackRelationship> Relationships { get; set; } = new();
    public Dictionary<string, Dictionary<string, int>> StartingStats { get; set; } = new();
    public HashSet<string> StatsGiven { get; set; } = new();
    public Dictionary<string, PackScenarioPreset> ScenarioPresets { get; set; } = new();
    public Dictionary<string, string> Handles { get; set; } = new();
    public Dictionary<string, string> Homes { get; set; } = new();
    public Dictionary<string, List<string>> Haunts { get; set; } = new();

    public List<string> StaysHome { get; set; } = new();
    /// <summary>The people the writer can pick to play.</summary>
    public List<PackCharacter> Playable { get; set; } = new();
    /// <summary>
    /// Keys are kept by string; the shown code doesn't say what they identify.
    /// </summary>
    public Dictionary<string, string> PlayerKeys { get; set; } = new();
}

/// <summary>One scenario spot a run is standing in, off the map (see PackProgress.Holding).</summary>
public sealed class PackHeldPlace
{
    /// <summary>
    /// The scenario, handle and role of the one held in it; an empty string means not set.
    /// </summary>
    public string Scenario { get; set; } = "";
    public string Handle { get; set; } = "";
    public string Role { get; set; } = "";
}

/// <summary>One event that has fired: its day, id, the people in it and the event itself.</summary>
public sealed class PackFiredEvent
{
    /// <summary>
    /// The day the event fired on, kept with it so the order in Fired can be matched back to days.
    /// </summary>
    public int Day { get; set; }
    public string Id { get; set; } = "";
    public List<string> PeopleIds { get; set; } = new();
    /// <summary>
    /// Starts as an empty event, so Event is never null on a new record.
    /// </summary>
    public PackEvent Event { get; set; } = new();
}

/// <summary>One track of a pack's playlist: its file and its title.</summary>
public sealed class PackTrack
{
    public string File { get; set; } = "";
    public string Title { get; set; } = "";
}
