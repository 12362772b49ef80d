using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Brinobex.Game;

/// <summary>
/// Everything Brinobex needs to remember — serialisable to JSON so a
/// whole world can be put away and resumed later.
/// </summary>
public class GameState
{
    /// <summary>
    /// The id is the first 12 hex digits of a new Guid, which keeps it short at the cost of being
    /// only part of the Guid.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public List<CalendarEntry> Calendar { get; set; } = new();
    public bool StoryDates { get; set; } = true;
    public List<ScheduledScene> ScheduledScenes { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime SavedAt { get; set; } = DateTime.UtcNow;
    public World World { get; set; } = new();
    /// <summary>What date day 1 falls on. If set, days are labelled with real
    /// calendar dates, so "tomorrow" and "three weeks" mean what they say.</summary>
    public DateOnly? StartDate { get; set; }
    /// <summary>What date the most recent written scene is set at (0 = unknown).</summary>
    public int LastStoryDate { get; set; }

    /// <summary>The entries this player sees: theirs plus everyone's.</summary>
    public IEnumerable<CalendarEntry> CalendarFor(string viewerId) =>
        Calendar.Where(e => e.SeenBy(viewerId));

    /// <summary>Adds an entry, re-sorts by day, and keeps the calendar from growing forever.
    /// Returns the new entry — or null if the title is empty, the day is before day 1, or the
    /// same item is already there.</summary>
    public CalendarEntry AddToCalendar(int day, string title, IEnumerable<string>? forIds = null,
        string by = "", string icon = "", string note = "")
    {
        title = (title ?? "").Trim();
        // Titles are checked after trimming, so a title of only spaces is refused. Day 0 and
        // negative days are refused too.
        if (title.Length == 0 || day < 1) return null;
        // A title is cut to 80 characters and then trimmed again, so a cut that ends on a space
        // doesn't leave trailing blanks.
        if (title.Length > 80) title = title[..80].TrimEnd();

        // Duplicate ids are removed but the order is kept, so the duplicate check below only
        // matches an entry whose For list has the same ids in the same order. The same people
        // listed in a different order count as a new item.
        var who = (forIds ?? []).Distinct().ToList();
        // The same item, added again and again — the same recruit on a new sheet, the
        // same delivery site arriving a second time, a banked line read once more.
        if (Calendar.Any(e => e.Day == day && string.Equals(e.Title, title, StringComparison.OrdinalIgnoreCase)
            && e.For.SequenceEqual(who))) return null;

        var entry = new CalendarEntry
        {
            Day = day, Title = title, For = who,
            By = by, Icon = icon ?? "", Note = note ?? ""
        };
        Calendar.Add(entry);
        // Re-sorting by day keeps the oldest days at the front, so the trim below drops the
        // earliest entries first; OrderBy is stable, so entries on the same day stay in the order
        // they were added.
        Calendar = Calendar.OrderBy(e => e.Day).ToList();
        // The calendar holds at most 400 entries. Adding a 401st removes the single earliest-day
        // entry, which can be the one just added if its day is the lowest.
        if (Calendar.Count > 400) Calendar.RemoveRange(0, Calendar.Count - 400);
        return entry;
    }

    /// <summary>The real-world date of an in-game day, if the game has a fixed start.</summary>
    public DateOnly? DateOf(int day) => StartDate?.AddDays(Math.Max(0, day - 1));

    /// <summary>“Thu 14 Jan 2027” — or “Day 9” if this world isn't dated.</summary>
    public string DayLabel(int day) => DateOf(day) is { } d
        ? d.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
        : $"Day {day}";

    /// <summary>“Thursday 14 January 2027 (day 9)” — or “day 9” if this world isn't dated.</summary>
    public string DayLong(int day) => DateOf(day) is { } d
        ? $"{d.ToString("dddd d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)} (day {day})"
        : $"day {day}";

    /// <summary>The in-game day a real calendar date falls on — none if this game has no fixed start.</summary>
    public int? DayOn(DateOnly date) => StartDate is { } s ? date.DayNumber - s.DayNumber + 1 : null;

    public bool Multiplayer { get; set; }
    public bool Spectated { get; set; }
    /// <summary>No circles: characters decide where they stand (or how) for themselves.</summary>
    public bool NoCircles { get; set; }
    /// <summary>Story characters hold to the circles the story gave them (each character's own, or an open arc's default).</summary>
    public bool StoryCircles { get; set; }
    /// <summary>
    /// Recruiting is worked out from the two circle flags and never saved. Turning on either
    /// NoCircles or StoryCircles switches it off.
    /// </summary>
    [JsonIgnore] public bool Recruiting => !NoCircles && !StoryCircles;
    /// <summary>
    /// Lobby state is JsonIgnored, so a world loaded from a save always starts with these cleared.
    /// </summary>
    [JsonIgnore] public bool Lobby { get; set; }
    [JsonIgnore] public bool Gathering { get; set; }
    public bool Night { get; set; }
    public WorldMap Map { get; set; }
    public bool MovesElsewhere { get; set; }
    public bool SideCharactersMove { get; set; }
    public TutorialProgress Tutorial { get; set; }
    public bool ScenesWait { get; set; }

    public bool NightEventsReady { get; set; }

    /// <summary>Scenes your character is part of — theirs and the ones to be.</summary>
    public IEnumerable<DayEvent> ScenesOf(string id) =>
        (PlayerById(id)?.Events ?? []).Concat(
            PastScenes.Concat(Scenes).Where(s => s.ParticipantIds.Contains(id) || s.InvolvedUserIds.Contains(id)));

    // --- Milestones ------------------------------------------------------

    /// <summary>Your character's active milestone, if they're seeing one through.</summary>
    public Milestone ActiveMilestoneOf(string playerId) =>
        Milestones.LastOrDefault(m => m.OwnerId == playerId && m.Status == MilestoneStatus.Active);

    /// <summary>All of a character's milestone history — active, done and failed.</summary>
    public IEnumerable<Milestone> MilestonesOf(string playerId) =>
        Milestones.Where(m => m.OwnerId == playerId);

    public int LastAutoGoalDay { get; set; }

    public Packs.PackProgress Pack { get; set; }
    /// <summary>The main characters still in the world.</summary>
    [JsonIgnore]
    public IEnumerable<NpcUser> MainCharacters => Users.Values.Where(u => u.IsMain && !u.Left);

    public bool AskToJoin { get; set; }
    /// <summary>
    /// These flags are fixed at true and not saved; making one of them settable would need its
    /// JsonIgnore removed.
    /// </summary>
    [JsonIgnore] public bool CharactersAskToJoin { get => true; }

    public bool CircleLoyalty { get; set; }

    public bool Schemes { get; set; }

    public bool SchemesDriveOut { get; set; }

    public bool HelpNeedsPosition { get; set; }

    public bool ScoutRecruits { get; set; }

    /// <summary>Everyone who hasn't joined yet — the open sheet, any character's offered sheet,
    /// someone made up, or one a running scheme is after. One pool, claimed by
    /// whichever wins.</summary>
    [JsonIgnore]
    public IEnumerable<CharacterCandidate> AllCandidates =>
        Candidates.Concat(RecruitOffers.Select(o => o.Candidate).OfType<CharacterCandidate>())
            .Concat(MadeUp.Select(m => m.Person))
            .Concat(SchemeList.Where(s => s.Running).Select(s => s.Custom).OfType<CharacterCandidate>());

    /// <summary>Characters need recruits and come to you with people who want to join — only where
    /// scouting is on, schemes are running, and people choose their own path.</summary>
    [JsonIgnore]
    public bool RecruitsComeToYou => ScoutRecruits && SchemesNow && Recruiting;

    public bool WaitForAll { get; set; }
    public bool Public { get; set; }

    public bool WaitForCharacters { get; set; }

    public bool Rumours { get; set; }
    public bool OtherWebsites { get; set; }

    public bool EvidenceJudging { get; set; }
    public bool? RivalFocus { get; set; }

    public bool NightPushback { get; set; }
    public GoalTalk GoalTalk { get; set; }

    public bool GoalTalkDaily { get; set; }
    public bool AskForHelp { get; set; }

    public bool ReadProgress { get; set; }

    public bool CharacterPostsJudged { get; set; }

    [JsonIgnore] public bool SameRulesForCharacters { get => true; }

    [JsonIgnore] public bool PlayerPromisesCount { get => true; }

    public bool NightRolls { get; set; }
    /// <summary>You can write calls to action — &quot;say below what you thought of…&quot; — and characters whose
    /// people see one often do, in words of their own.</summary>
    public bool CallsToAction { get; set; }

    public bool InfluenceSways { get; set; }
    public bool ResilienceCushions { get; set; }
    [JsonIgnore] public bool CharacterPlansAhead { get => true; }
    [JsonIgnore] public bool CharacterReplyRecall { get => true; }
    public bool DistantWitnessesSeeWho { get; set; } = true;
    public bool TrackProperties { get; set; } = true;
    public Dictionary<string, System.Collections.Generic.List<PersonProperty>> Properties { get; set; } = new();
    /// <summary>One person's properties that aren't hidden.</summary>
    public System.Collections.Generic.List<PersonProperty> PropertiesOf(string id) =>
        id != null && Properties.TryGetValue(id, out var ps)
            ? ps.Where(p => !p.Hidden && (TrackProperties || p.Tag.Length > 0)).ToList()
            : [];

    /// <summary>
    /// An unset RivalFocus follows the victory rules' race setting. An explicit true or false
    /// overrides it.
    /// </summary>
    [JsonIgnore] public bool RivalsFocus => RivalFocus ?? Victory.Racing;

    /// <summary>
    /// A character in "full" mode is always in the race. An "ally" character with at least one
    /// circle member is not. Anyone else is in the race only if they are free or full circles are
    /// on right now.
    /// </summary>
    public bool InRace(NpcUser u) =>
        u.IsMain && !u.Left
        && (u.CircleMode switch { "full" => true, "ally" when u.CircleOf.Count > 0 => false, _ => u.Free || FullCirclesNow });

    /// <summary>
    /// NoCircles overrides both the world's FullCircles setting and any running scenario that asks
    /// for full circles.
    /// </summary>
    [JsonIgnore]
    public bool FullCirclesNow => !NoCircles
        && (FullCircles || Scenarios.Any(r => r.Started && !r.Over && r.Spec.FullCircles));

    /// <summary>Schemes are on when you've chosen — the world's, or the scenario everyone's
    /// following.</summary>
    [JsonIgnore]
    public bool SchemesNow =>
        Scenarios.LastOrDefault(r => r.Started && !r.Over && r.Spec.Schemes is not null)?.Spec.Schemes ?? Schemes;

    /// <summary>The characters who count as one's circle right now.</summary>
    public IEnumerable<NpcUser> CircleOf(string playerId) =>
        MainCharacters.Where(u => playerId != null && u.CircleOf.Contains(playerId));

    /// <summary>
    /// A null id counts as not found, so these lookups never throw on null.
    /// </summary>
    public bool IsPlayer(string id) => id != null && Players.ContainsKey(id);
    public Player PlayerById(string id) => id != null && Players.TryGetValue(id, out var p) ? p : null;
    [JsonIgnore] public Player Host => PlayerById(HostId);

    // Multi-player
    /// <summary>Everyone who has joined.</summary>
    public Dictionary<string, Player> Players { get; set; } = new();
    /// <summary>Who created the game.</summary>
    public string HostId { get; set; } = "";
    /// <summary>Chat in the lobby, before the game begins.</summary>
    [JsonIgnore] public List<LobbyMessage> LobbyChat { get; set; } = [];
    /// <summary>Everyone who has pressed begin on the who's-here screen.</summary>
    [JsonIgnore] public HashSet<string> LobbyReady { get; set; } = [];

    /// <summary>Players who have joined, but not yet been let in.</summary>
    public List<Player> Arriving { get; set; } = [];
    /// <summary>The code the add-player screen asks for.</summary>
    public string JoinCode { get; set; } = "";

    public Dictionary<string, NpcUser> Users { get; set; } = new();
    public List<Post> Posts { get; set; } = new();
    public List<CharacterCandidate> Candidates { get; set; } = new();
    public int Day { get; set; } = 1;

    public int ActionsPerDay { get; set; } = 6;

    public List<DayEvent> CharacterPlans { get; set; } = new();
    public List<DayEvent> PastPlans { get; set; } = new();
    public List<DayEvent> Scenes { get; set; } = new();
    public List<CharacterChat> CharacterChats { get; set; } = new();
    public List<DayEvent> PastScenes { get; set; } = new();

    // --- Milestones --------------------------------------------------------

    /// <summary>Every character's milestones — several over a game; the last active one of
    /// each is the current one.</summary>
    public List<Milestone> Milestones { get; set; } = new();
    public VictoryRules Victory { get; set; } = new();
    public List<ChronicleEntry> Chronicle { get; set; } = new();
    public List<GroupChat> Groups { get; set; } = new();
    public List<ScenarioRun> Scenarios { get; set; } = new();
    public List<SpectatorEvent> SpectatorEvents { get; set; } = new();

    // Tags the TAG action made up, stamped with the day.
    public Dictionary<string, int> TagGeneratedDay { get; set; } = new();
    // Values are the total when the day began.
    public Dictionary<string, long> FollowersAtDayStart { get; set; } = new();
    public Dictionary<string, string> HandleAliases { get; set; } = new();
    public List<string> SpareNames { get; set; } = new();
    public List<StandingNote> StandingNotes { get; set; } = new();
    /// <summary>Pinned mood per profile key — overrides derived mood.</summary>
    public Dictionary<string, TrendNote> TrendNotes { get; set; } = new();
    /// <summary>When the player last checked what's going on.</summary>
    public DateTime BuzzReviewedAt { get; set; } = DateTime.MinValue;
    /// <summary>Per-user generated avatar images — key = "main/{userId}" or "user/{userId}", value = data URI ("data:image/png;base64,...").
    /// Stored in game state so they persist across server restarts.</summary>
    public Dictionary<string, string> AvatarImages { get; set; } = new();

    public AvatarRules Avatars { get; set; } = new();

    public bool FullCircles { get; set; } = true;
    public List<RecruitOffer> RecruitOffers { get; set; } = new();
    public List<MadeUpPerson> MadeUp { get; set; } = new();
    public List<SchemeSecret> Secrets { get; set; } = new();
    public List<GoalReveal> GoalReveals { get; set; } = new();
    public List<Scheme> SchemeList { get; set; } = new();
    public List<SchemeBar> SchemeBars { get; set; } = new();

    public List<JoinAttempt> JoinAttempts { get; set; } = new();
    public Dictionary<string, WebPage> WebPages { get; set; } = new();
}

/// <summary>What a save slot shows before it is opened.</summary>
public class SaveSummary
{
    public string Id { get; set; } = "";
    public string WorldName { get; set; } = "";
    public string PlayerHandle { get; set; } = "";
    public int Day { get; set; }
    public int Level { get; set; }
    public long Followers { get; set; }
    public DateTime SavedAt { get; set; }
    public bool Multiplayer { get; set; }
    public bool Spectated { get; set; }
    public int Cast { get; set; }
}

public class JournalEntry
{
    public int Day { get; set; }
    public DateTime At { get; set; } = DateTime.UtcNow;
    public string Text { get; set; } = "";
    public string Thought { get; set; } = "";
}
/// <summary>A chat message in the lobby, before the game begins.</summary>
public class LobbyMessage
{
    public string PlayerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime At { get; set; } = DateTime.UtcNow;
}
public class TutorialProgress
{
    public string Step { get; set; } = "";
    public bool Finished { get; set; }
}

public class CallToAction
{
    public CallKind Kind { get; set; }
    public string Target { get; set; } = "";
    public long Turnout { get; set; }
    public bool Settled { get; set; }
    public string Result { get; set; } = "";
}

/// <summary>
/// Pick a musical theme from a scene's setting.
/// </summary>
public static class MusicThemes
{
    public const string Default = "default";

    /// <summary>The themes and their display names, for a picker list.</summary>
    public static readonly (string Key, string Label, string Icon)[] Sets =
    [
        (Default, "Brinobex", "✦"),
        ("realworld", "Real world", "🏙️"),
        ("fantasy", "Fantasy", "🐉"),
        ("cyberpunk", "Cyberpunk", "🌃"),
        ("space", "Space", "🚀"),
        ("apocalypse", "Apocalypse", "🧟"),
        ("victorian", "Victorian", "🎩"),
        ("highschool", "High school", "🎒"),
        ("superheroes", "Superheroes", "🦸"),
    ];

    /// <summary>
    /// Because the patterns overlap, this order matters: the specific genres come first, and the
    /// broad words ("school", "modern") come last.
    /// </summary>
    private static readonly (string Key, System.Text.RegularExpressions.Regex Re)[] Rules =
    [
        ("cyberpunk", Words("cyber\\w*|neon|megacity|megacorp\\w*|hackers?|androids?|dystopi\\w*|blade ?runner")),
        ("space", Words("space\\w*|starships?|galax\\w*|planets?|orbit\\w*|aliens?|sci-?fi|mars|moon base|asteroids?")),
        ("apocalypse", Words("apocalyp\\w*|post-apocalyptic|zombies?|wasteland|survivors?|undead|plague|fallout|bunker")),
        ("victorian", Words("victorian|edwardian|regency|steampunk|gaslight|1[89]th century|18\\d0s|19[01]0s")),
        ("superheroes", Words("super ?heroe?s?|super ?villains?|villains?|vigilantes?|mutants?|capes?")),
        ("fantasy", Words("fantasy|magic\\w*|dragons?|kingdoms?|wizards?|witch\\w*|elf|elves|elven|dwar(f|ves)|medieval|guilds?|sorcer\\w*|knights?|castles?")),
        ("highschool", Words("high ?school|school|college|campus|teens?|teenagers?|students?|universit\\w*|academy")),
        ("realworld", Words("real world|modern|present[- ]day|contemporary|nowadays|busy city|big city")),
    ];

    /// <summary>
    /// Every alternative is wrapped in word boundaries, so "mars" matches the word on its own but
    /// not inside "marshal". IgnoreCase plus CultureInvariant means matching does not depend on the
    /// server's culture.
    /// </summary>
    private static System.Text.RegularExpressions.Regex Words(string alternatives) =>
        new(@"\b(" + alternatives + @")\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string For(string? theme)
    {
        // A null, empty or all-blank description always gives the default theme.
        if (string.IsNullOrWhiteSpace(theme)) return Default;
        // Canonical keys (including "default" and each of the theme keys) can be
        // passed straight through — no need to have written them as natural language.
        var asKey = theme.Trim().ToLowerInvariant();
        // Theme keys are matched exactly after trimming and lower-casing, so "Space " returns
        // "space" straight away. Label text such as "High school" is not a key and goes through
        // the word rules below instead.
        if (asKey == Default || Rules.Any(r => r.Key == asKey)) return asKey;
        // The rules are tried in the order they are listed and the first match wins. "space
        // wizards" gives "space" because space comes before fantasy, and "cyberpunk high school"
        // gives "cyberpunk". Moving an entry in Rules changes what mixed descriptions pick.
        foreach (var (theme_, re) in Rules)
            if (re.IsMatch(theme)) return theme_;
        // When nothing matches, the default theme is used, so this method never returns null.
        return Default;
    }
}
