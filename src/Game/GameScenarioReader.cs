using System.Text.Json;

namespace Brinobex.Game;

/// <summary>
/// The game's story as a scenario can read it. Deliberately small: a scenario that
/// asks for anything else simply never matches, which is the safe failure for a
/// condition and usually the right one for an effect.
/// </summary>
public class GameScenarioReader : IScenarioWorld
{
    private static readonly PlayerStats Ones = new();
    protected GameState G { get; }
    public GameScenarioReader(GameState g) => G = g;

    public virtual int Read(string personId, string key, string otherId)
    {
        var player = G.PlayerById(personId);
        var npc = player == null ? G.Users.GetValueOrDefault(personId) : null;
        // A character's levels live on their progress (or the living player's), which is
        // what lets a scenario's "level" condition mean somebody who leveled rather than
        // somebody who sat still.
        var prog = (IProgress?)player ?? (npc is { IsMain: true } ? npc.Progress : null);
        // An unknown key, like an unknown person, reads 0, so a condition on it fails rather than
        // throws.
        long value = key switch
        {
            "followers" => player?.Followers ?? npc?.FollowerCount ?? 0,
            "reputation" => player?.Reputation ?? npc?.Reputation ?? 0,
            "relationship" => Relationship(personId, otherId) ?? 0,
            "actions_left" => player != null ? G.ActionsPerDay - player.ActionsToday
                            : npc != null ? G.ActionsPerDay - (npc.TurnsDay == G.Day ? npc.TurnsUsed : 0) : 0,
            "xp" => prog?.Xp ?? 0,
            "stat_points" => prog?.StatPoints ?? 0,
            "influence" or "resilience" or "charisma" or "wit" or "empathy" =>
                (npc?.IsMain ?? true) ? (prog?.Stats ?? Ones).Get(LevelRules.KindOf(key)!.Value) : 1,
            "level" => prog?.Level ?? ((npc?.IsMain ?? false) ? 1 : 0),
            // What day the story is on, and what the date is: the world's own clock,
            // so a scenario that must end in October or start on a Tuesday says so by
            // reading it.
            "day" => G.Day,
            "monthday" or "weekday" or "month" or "year" or "date" =>
                G.DateOf(G.Day) is { } d ? ScenarioEngine.DateValue(d, key) : 0,
            "milestones" => G.MilestonesOf(personId).Count(m => m.Status == MilestoneStatus.Completed),
            "goal_progress" => G.ActiveMilestoneOf(personId)?.Progress ?? 0,
            _ => 0
        };
        // Only actions_left is floored at zero, so a day overspent still reads as none left; other
        // keys can go negative, and every long is narrowed to int without wrapping.
        return (int)Math.Clamp(Math.Max(key == "actions_left" ? 0 : long.MinValue, value), int.MinValue, int.MaxValue);
    }

    /// <summary>How the first person feels toward the second.</summary>
    protected int? Relationship(string a, string b)
    {
        // Asking how someone feels about themselves, or about nobody, reads as no relationship,
        // which Read turns into 0.
        if (b == null || a == b) return null;
        // A character's feeling toward a player is checked first in either order, so a player's
        // relationship with a character reads the character's side.
        if (G.Users.TryGetValue(a, out var na) && G.IsPlayer(b)) return na.RelationshipWith(b);
        if (G.Users.TryGetValue(b, out var nb) && G.IsPlayer(a)) return nb.RelationshipWith(a);
        // Between two characters only the first one's view counts; a player with a player reads
        // null.
        return na != null && G.Users.ContainsKey(b) ? na.RelationshipWith(b) : null;
    }

    /// <summary>
    /// The base reader changes nothing: every command is dropped, so only a subclass that overrides
    /// this lets effects reach the story.
    /// </summary>
    public virtual void Do(ScenarioCommand command) { }

    public bool HasStatus(string personId, string tag, string words) =>
        G.Properties.TryGetValue(personId, out var list) && list.Any(p =>
            ScenarioEngine.StatusMatches(p.Tag, p.Text, tag, words));

    public bool? IsAt(string personId, string where) => GameService.IsAtNamed(G, personId, where);

    public bool? CanEnter(string personId, string where)
    {
        // Null means there is no map to judge by, so callers can tell "no map" from "not allowed".
        if (G.Map == null) return null;
        var place = GameService.NamedPlace(G, where);
        return place != null && GameService.CanEnter(G, personId, place);
    }

    /// <summary>
    /// Pack keys are cleaned before a case-insensitive compare; an unknown handle, or no pack,
    /// comes back unchanged.
    /// </summary>
    public string Handle(string handle) => G.Pack?.Handles.FirstOrDefault(kv =>
        string.Equals(ScenarioEngine.CleanHandle(kv.Key), handle, StringComparison.OrdinalIgnoreCase)).Value
        ?? handle;
}
