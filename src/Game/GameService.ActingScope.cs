using System.Security.Cryptography;
using Brinobex.Game.Compute;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>A question gets answered: who answered, did they take it, what did they reply, and what it gained.</summary>
    public partial record HelpAnswer(string Name, bool Accepted, string Reply, int Gain);

    private readonly record struct Asker(string Id, long Followers, int Reputation, double Charisma, bool Met, int Cooldown);

    /// <summary>The slots on a player’s hand: how many in use, how many unlocked, and what unlockable.</summary>
    public record SlotInfo(
        int Used, int Total, int ChapterUnlocked, int Story, int? NextSlotLevel, bool AtLevelCap)
    {
        /// <summary>
        /// False once every unlocked slot is in use, including when Used exceeds Total.
        /// </summary>
        public bool CanAdd => Used < Total;
        /// <summary>
        /// Unlocks still available from chapters, capped at three; with two unlocked this gives 1,
        /// and with five it gives 0, never negative.
        /// </summary>
        public int ChapterLeft => Math.Max(0, 3 - ChapterUnlocked);
    }

    /// <summary>
    /// Who is acting on the game thread right now, and whether that is the host.
    /// </summary>
    private sealed record Acting(string Id, bool Host);

    /// <summary>
    /// Puts the previous actor back when disposed.
    /// </summary>
    public readonly struct ActingScope : IDisposable
    {
        /// <summary>
        /// Held as object rather than Acting so the scope can be public while Acting stays private.
        /// </summary>
        private readonly object? _previous;

        internal ActingScope(object? previous) => _previous = previous;

        /// <summary>
        /// Restores whatever actor was current when the scope was created, so nested scopes unwind
        /// in order; a null previous value clears the actor. Disposing the same scope twice writes
        /// the same value again.
        /// </summary>
        public void Dispose() => _acting.Value = (Acting?)_previous;
    }

    /// <summary>
    /// A piece of work queued for a game, with what to do when it fails.
    /// </summary>
    private record Job(string Label, string GameId, Func<Task> Run, Action<Exception> OnFail, string Key, string PlayerId)
    {
        /// <summary>Work a player asked for, and is waiting on; the world's own work is background.</summary>
        public bool Foreground => PlayerId != null;
    }

    /// <summary>
    /// Work run when the game thread is idle.
    /// <para /><paramref name="Label"/> says what is running; <paramref name="Weight"/> says how much of it there is;
    /// <paramref name="Load"/> is how hard the task uses the host (<see cref="WorkLoad"/>).
    /// </summary>
    private record IdleTask(
        string Key, string Label, int Weight, Func<CancellationToken, Task> Run,
        bool Promised = false, WorkLoad Load = WorkLoad.Normal);

    /// <summary>
    /// What a search found: people, tags, posts, and the matching players.
    /// </summary>
    public record SearchResults(
        List<NpcUser> People, List<string> Tags, List<Post> Posts, bool PlayerMatches, List<Player> Players);
}
