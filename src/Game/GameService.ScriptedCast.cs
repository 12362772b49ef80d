/*
 * Declares small record types used by GameService, plus ScriptedCast, whose Free method filters
 * its People ids through two per-id tonight checks.
 */
namespace Brinobex.Game;

public partial class GameService
{
    public record GoalChatReply(string Reply, string Verdict, List<string> Changes, MilestoneStatus Status);

    public record RankEntry(string Id, string Handle, string Name, string AvatarSeed, long Followers, long Change, bool IsPlayer, bool IsMain);

    internal readonly record struct PostNumbers(long Likes, long Reposts, long Followers);

    /// <summary>
    /// With defaults to null, so a move built without it carries null rather than an empty list.
    /// </summary>
    public record ElsewhereMove(ScenarioRun Run, ScenarioAction Action, Place Place, MapArea Map, string Where, int Cost, IReadOnlyList<string>? With = null);

    /// <summary>
    /// Free returns a fresh list from ToList on each call, so changing the result leaves People
    /// untouched.
    /// </summary>
    internal readonly record struct ScriptedCast(List<string> People, bool Ready, bool NobodyHere)
    {
        /// <summary>The cast members still in for tonight and not already claimed by someone else.</summary>
        public List<string> Free(GameState g, ISet<string> sittingOut) =>
            People.Where(id => InTonight(g, id, sittingOut) && !ClaimedTonight(g, id, null)).ToList();
    }
}
