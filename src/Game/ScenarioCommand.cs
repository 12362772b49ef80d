/*
 * Describes one command that a scenario hands to IScenarioWorld.Do. The positional members must be
 * given when it is built. The init-only extras below default to empty strings, false, zero or a
 * fresh empty list, so a caller sets only those it needs.
 */
using System.Collections.Generic;

namespace Brinobex.Game;

public record ScenarioCommand(string Kind, string ActorId, List<string> Subjects,
    string TargetId, string Title, string Text, int Value, string Key, bool Write)
{
    public string Goal { get; init; } = "";
    public string EventName { get; init; } = "";
    public string Mode { get; init; } = "";
    public bool Locked { get; init; } = false;
    public int Delay { get; init; } = 0;
    public string On { get; init; } = "";
    public string Calendar { get; init; } = "";
    public bool CalendarEveryone { get; init; } = false;
    public string Music { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>
    /// A with-expression copies the reference to this list, so the copy and its source share
    /// Choices, and likewise Except.
    /// </summary>
    public List<SceneChoice> Choices { get; init; } = new List<SceneChoice>();
    public int Rounds { get; init; } = 0;
    public int Difficulty { get; init; } = 0;
    public string Icon { get; init; } = "";
    public string At { get; init; } = "";
    public bool RespectLock { get; init; } = false;
    public bool Missable { get; init; } = false;
    public string Gather { get; init; } = "";
    public List<string> Except { get; init; } = new List<string>();
    public string Settle { get; init; } = "";
    public bool Unseen { get; init; } = false;
}
