/*
 * An in-memory test world that logs each command, passes it to the test's places, and keeps
 * per-character statuses. It stores game_add and game_set results in a flat Values map keyed
 * "person.key.other". Read answers from that map, derives day and date stats from Day and
 * StartDate, and treats xp gains as level-ups that it logs.
 */
using System.Text.Json;

namespace Brinobex.Game;

/// <summary>A world for tests: it holds only what a test sets up, and applies the
/// game's own commands to it.</summary>
public class NullScenarioWorld : IScenarioWorld
{
    /// <summary>The test's places, or null when the world has none.</summary>
    public TestPlaces Places { get; set; }

    public int Read(string personId, string key, string otherId)
    {
        if (key == "day") return Day;
        if (ScenarioEngine.DateStats.Contains(key))
            return ScenarioEngine.DateValue(StartDate.AddDays(Day - 1), key);
        // An unset level, or a stat that levels, is 1; anything else unset is 0.
        if (key == "level" && LevelOf is { } lv && lv.Item1 == personId) return lv.Item2;
        // The key ends with otherId only for relationship, so "p1.gold." and "p1.relationship.p2"
        // are separate entries; Do builds keys the same way.
        if (Values.TryGetValue($"{personId}.{key}.{(key == "relationship" ? otherId : "")}", out var v)) return v;
        return key == "level" || LevelRules.KindOf(key) is not null ? 1 : 0;
    }

    /// <summary>
    /// When set, Read returns this level for that one person instead of the stored value; GainXp
    /// does not consult it.
    /// </summary>
    public (string personId, int level)? LevelOf { get; set; }

    public bool HasStatus(string personId, string tag, string words) =>
        Statuses.TryGetValue(personId, out var l) && l.Any(s => ScenarioEngine.StatusMatches(s.tag, s.text, tag, words));
    /// <summary>
    /// Yields null when no places are set, so callers can tell "unknown" from false.
    /// </summary>
    public bool? IsAt(string personId, string where) => Places?.IsAt(personId, where);
    public bool? CanEnter(string personId, string where) => Places?.CanEnter(personId, where);
    public DateOnly StartDate { get; set; } = new(2001, 1, 1);

    public int Day { get; set; } = 1;

    public Dictionary<string, int> Values { get; } = [];

    public List<ScenarioCommand> Commands { get; } = [];

    /// <summary>Each character's statuses, as (tag, text).</summary>
    public Dictionary<string, List<(string tag, string text)>> Statuses { get; } = [];

    public List<(string personId, int level)> LevelUps { get; } = [];

    public void Do(ScenarioCommand c)
    {
        Commands.Add(c);
        Places?.Do(c);
        foreach (var id in c.Subjects)
        {
            // Every subject gets a status list, even for commands that change no status.
            if (!Statuses.TryGetValue(id, out var list)) Statuses[id] = list = [];
            // A status that already matches is not added again.
            if (c.Kind == "give_status" && !list.Any(s => ScenarioEngine.StatusMatches(s.tag, s.text, c.Key, c.Text)))
                list.Add((c.Key, c.Text));
            if (c.Kind == "remove_status")
                list.RemoveAll(s => ScenarioEngine.StatusMatches(s.tag, s.text, c.Key, c.Text));
        }
        foreach (var id in c.Subjects)
        {
            var k = $"{id}.{c.Key}.{(c.Key == "relationship" ? c.ActorId : "")}";
            // For game_add, Read supplies the base value, so an unset levelling stat starts at 1:
            // adding 2 stores 3.
            if (c.Kind == "game_add" && c.Key == "xp") GainXp(id, c.Value);
            else if (c.Kind == "game_add") Values[k] = Read(id, c.Key, c.ActorId) + c.Value;
            else if (c.Kind == "game_set") Values[k] = c.Value;
        }
        // Past 2000 entries, the oldest 1000 are dropped.
        if (Commands.Count > 2000) Commands.RemoveRange(0, 1000);
    }

    void GainXp(string id, int xp)
    {
        // Zero or negative xp changes nothing.
        if (xp <= 0) return;
        var key = id + ".xp.";
        Values[key] = Values.GetValueOrDefault(key) + xp;
        var level = Values.TryGetValue(id + ".level.", out var l) ? l : 1;
        // Levels rise one step at a time while total xp meets the next level's threshold, up to
        // 100; each step is logged.
        while (level < 100 && Values[key] >= GameService.XpForLevel(level + 1, 1))
            LevelUps.Add((id, ++level));
        Values[id + ".level."] = level;
    }
}

/// <summary>Everything a test of a plot needs from the web project's game service,
/// in a shape a console has.</summary>
public class ScenarioOutcome
{
    public bool Ok { get; set; }
    public string Error { get; set; }
    public bool Won { get; set; }
    public List<ScenarioMessage> Messages { get; } = [];
    public List<string> Eliminated { get; } = [];
    public ScenarioOutcome Fail(string error) { Ok = false; Error = error; return this; }
}

public record ScenarioChoice(ScenarioAction Action, List<ScenarioPerson> Targets);

public record ScenarioTestReport(List<string> Problems, List<string> Warnings, string Summary)
{
    /// <summary>
    /// Warnings do not affect passing.
    /// </summary>
    public bool Passed => Problems.Count == 0;
}
