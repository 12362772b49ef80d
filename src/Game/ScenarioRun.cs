namespace Brinobex.Game;

/// <summary>
/// One scenario as it runs in a world: who takes part, their roles and numbers, what has been
/// said, and what waits for dawn. Saved with the game, so it round-trips through JSON.
/// </summary>
public class ScenarioRun
{
    public ScenarioSpec Spec { get; set; } = new();
    public bool Started { get; set; }
    public bool Over { get; set; }
    /// <summary>Everyone in the run, side characters included, by person id.</summary>
    public Dictionary<string, ScenarioPerson> People { get; set; } = [];
    public List<ScenarioLogEntry> Log { get; set; } = [];
    /// <summary>Dawn actions chosen, carried out when the next day begins.</summary>
    public List<ScenarioPending> Pending { get; set; } = [];
    /// <summary>Scenes the rules set up, waiting for their night.</summary>
    public List<ScenarioPendingEvent> PendingEvents { get; set; } = [];
    /// <summary>People whose real role everyone knows.</summary>
    public HashSet<string> PublicRoles { get; set; } = [];
    /// <summary>Role slots held for people who will take them later, by role id.</summary>
    public Dictionary<string, int> Reserved { get; set; } = [];
    /// <summary>How many times each once-rule has run, by rule key.</summary>
    public Dictionary<string, int> RuleRuns { get; set; } = [];
    /// <summary>Where each spot is now: by spot id, or by SpotKey for a per-person spot.</summary>
    public Dictionary<string, string> Spots { get; set; } = [];
    public string? WinnerId { get; set; }
    public string? WinnerName { get; set; }
    public int? WonDay { get; set; }
    /// <summary>The day a "highest" win is decided on once a tie has put it off; null = the
    /// victory's own day.</summary>
    public int? DecideDay { get; set; }
    /// <summary>Whether a win stops the rest of the rule it happens in ("effects after it in the
    /// same rule don't happen").</summary>
    public bool WinEndsRule { get; set; } = true;

    /// <summary>The people still in: not out, and not side characters.</summary>
    public IEnumerable<ScenarioPerson> Living => People.Values.Where(p => !p.Out && !p.Side);

    /// <summary>The side characters still around, who can be acted on but never act.</summary>
    public IEnumerable<ScenarioPerson> SideCast => People.Values.Where(p => p.Side && !p.Out);

    public static ScenarioRun Begin(ScenarioSpec spec) => new() { Spec = spec };

    public ScenarioRole? RoleOf(string personId) =>
        People.TryGetValue(personId, out var p) && p.Role.Length > 0 ? Spec.Roles.FirstOrDefault(r => r.Id == p.Role) : null;

    /// <summary>The team a role plays for: its team, else the role itself; "" for no role.</summary>
    public static string TeamOf(ScenarioRole? role) => role is null ? "" : role.Team.Length > 0 ? role.Team : role.Id;

    /// <summary>The key of one person's own place for a per-person spot.</summary>
    public static string SpotKey(string spot, string personId) => spot + "@" + personId;

    /// <summary>
    /// Where a place word points now: for a spot (with its ".actor"/".target"/".self" part), the
    /// person's own spot, else the shared one, else where the spot starts, else the spot's own id
    /// while it is placed nowhere yet. Any other word is returned as it is.
    /// </summary>
    public string PlaceNow(string at, string? personId = null)
    {
        var (name, _) = ScenarioEngine.SpotRef(at);
        if (Spec.Spots.FirstOrDefault(s => s.Id == name) is not { } spot) return at;
        if (personId != null && Spots.TryGetValue(SpotKey(name, personId), out var own)) return own;
        if (Spots.TryGetValue(name, out var shared)) return shared;
        return spot.Place.Length > 0 ? spot.Place : name;
    }
}

public class ScenarioPerson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Handle { get; set; } = "";
    public bool IsPlayer { get; set; }
    /// <summary>A side character: acted on, never acting, never counted as still in.</summary>
    public bool Side { get; set; }
    public string Role { get; set; } = "";
    public bool Out { get; set; }
    public string OutReason { get; set; } = "";
    public int OutDay { get; set; }
    public Dictionary<string, int> Stats { get; set; } = [];
    /// <summary>Pair stats: what this person has toward each other person.</summary>
    public Dictionary<string, int> Pairs { get; set; } = [];
    /// <summary>Uses of actions and rules, by the engine's keys (per day, per target, cooldowns).</summary>
    public Dictionary<string, int> Uses { get; set; } = [];
    /// <summary>Stat values as the day began, for "previous" conditions: by stat id, "game."
    /// stat, or "stat>other id" for a pair stat.</summary>
    public Dictionary<string, int> Held { get; set; } = [];
    /// <summary>People whose real role this person has learned.</summary>
    public HashSet<string> KnowsRoleOf { get; set; } = [];
    /// <summary>The moves a character weighed on DecidedDay.</summary>
    public List<string> DecidedMoves { get; set; } = [];
    public int DecidedDay { get; set; }

    public int Stat(string id) => Stats.GetValueOrDefault(id);
}

public class ScenarioLogEntry
{
    public int Day { get; set; }
    public string Text { get; set; } = "";
    public string Panel { get; set; } = "";
    /// <summary>Who knows it; null = everyone.</summary>
    public List<string>? KnownBy { get; set; }
    /// <summary>An announced move rather than narration.</summary>
    public bool Move { get; set; }

    public bool Public => KnownBy == null;
    public bool KnownTo(string personId) => KnownBy == null || KnownBy.Contains(personId);
}

/// <summary>A dawn action chosen and waiting for the next day.</summary>
public class ScenarioPending
{
    public string ActorId { get; set; } = "";
    public string ActionId { get; set; } = "";
    public string? TargetId { get; set; }
    public int Day { get; set; }
}

/// <summary>A scene a rule set up (an "event" command), waiting for its night.</summary>
public class ScenarioPendingEvent
{
    public int Day { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Goal { get; set; } = "";
    public string EventName { get; set; } = "";
    /// <summary>The handles of people also there.</summary>
    public string Also { get; set; } = "";
    public string Music { get; set; } = "";
    public string Notes { get; set; } = "";
    public string At { get; set; } = "";
    public string Gather { get; set; } = "";
    public string Settle { get; set; } = "";
    public int Rounds { get; set; }
    public int Difficulty { get; set; }
    public List<string> PeopleIds { get; set; } = [];
    public List<string> Except { get; set; } = [];
    public List<SceneChoice> Choices { get; set; } = [];
    public bool Missable { get; set; }
    public bool Unseen { get; set; }
}

/// <summary>A world as one person sees it: where they are is answered by isAt, the rest by the
/// world itself.</summary>
public sealed class ScenarioWorldAt(IScenarioWorld inner, string personId, Func<string, bool> isAt) : IScenarioWorld
{
    public int Read(string personId, string key, string otherId) => inner.Read(personId, key, otherId);
    public void Do(ScenarioCommand command) => inner.Do(command);
    public string Handle(string handle) => inner.Handle(handle);
    public bool HasStatus(string personId, string tag, string words) => inner.HasStatus(personId, tag, words);
    public bool? IsAt(string who, string where) => who == personId ? isAt(where) : inner.IsAt(who, where);
    public bool? CanEnter(string who, string where) => inner.CanEnter(who, where);
}
