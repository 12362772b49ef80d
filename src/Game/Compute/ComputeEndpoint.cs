/*
 * Tracks one group computer's load and health so that work can be placed on it, and ties
 * background work to it through a Lease. RunChatAsync counts foreground calls while they run.
 * RecordSuccess and RecordFailure update smoothed timings and a rest backoff under one lock, and
 * Wait, Estimate, HasRoom and Fits turn those figures into scheduling values. A Lease cancels its
 * work on Preempt or when its timeout expires.
 */
using System.Threading;

namespace Brinobex.Game.Compute;

/// <summary>A group member's computer, reached across the group's network.</summary>
public abstract class ComputeEndpoint
{
    /// <summary>
    /// Once this many failures come in a row, each further failure starts a timed rest.
    /// </summary>
    public const int FailuresBeforeRest = 3;

    private int _foreground;
    private int _rests;
    private readonly object _statsLock = new();

    public abstract string Name { get; }
    public abstract Task<string> ChatAsync(ChatRequest request, CancellationToken ct);

    public string Id { get; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string PlayerId { get; set; }
    public bool IsHost { get; init; }
    public int TierRank { get; set; } = 3;
    public string TierName { get; set; } = "";
    public int Parallel { get; set; } = 1;
    public int Context { get; set; }
    public bool LendsAi { get; set; } = true;
    public bool LendsPictures { get; set; }
    public virtual bool Connected => true;

    public int ForegroundInFlight => Volatile.Read(ref _foreground);
    public Lease Background { get; internal set; }

    public double SecondsPerCall { get; internal set; } = 8;
    public double TokensPerSecond { get; internal set; }
    public int Done { get; private set; }
    public int Failed { get; private set; }
    public int ConsecutiveFailures { get; private set; }
    public string LastError { get; private set; }
    public DateTime LastUsed { get; private set; }
    public DateTime? RestingUntil { get; private set; }

    internal static double RestScale { get; set; } = 1;

    /// <summary>
    /// The rest starts at 30 seconds and doubles with each rest, capped at 300, then is multiplied
    /// by RestScale: rests 1, 2, 3 and 4 give 30, 60, 120 and 240 seconds, and 5 gives 300. A count
    /// of 0 is treated as 1.
    /// </summary>
    internal static TimeSpan RestFor(int rests) =>
        TimeSpan.FromSeconds(Math.Min(300, 30 * Math.Pow(2, Math.Max(0, rests - 1))) * RestScale);

    /// <summary>
    /// A rest needs both the failure streak and an unexpired RestingUntil. After the time passes
    /// the computer counts as healthy again, but its streak stays at three or more.
    /// </summary>
    public bool Resting => ConsecutiveFailures >= FailuresBeforeRest
        && RestingUntil is { } until && DateTime.UtcNow < until;

    public bool Healthy => Connected && !Resting;

    public virtual Task<byte[]> PaintAsync(string prompt, string negative, long seed, CancellationToken ct) =>
        throw new EndpointUnavailableException(Name + " doesn't paint pictures.");

    internal async Task<string> RunChatAsync(ChatRequest request, bool foreground, CancellationToken ct)
    {
        // Only foreground calls are counted. The decrement is in finally, so a call that throws or
        // is cancelled still leaves the count.
        if (foreground) Interlocked.Increment(ref _foreground);
        try
        {
            return await ChatAsync(request, ct);
        }
        finally
        {
            if (foreground) Interlocked.Decrement(ref _foreground);
        }
    }

    internal void RecordSuccess(double seconds, int chars)
    {
        lock (_statsLock)
        {
            // On the first success the average is replaced by that call's time. After that each
            // call weighs 0.3, so an 8s average and an 18s call give 11s.
            SecondsPerCall = Done == 0 ? seconds : SecondsPerCall * 0.7 + seconds * 0.3;
            if (chars > 0)
            {
                // Tokens are taken as characters divided by four, so 400 chars in 5s gives 20
                // tokens per second.
                double rate = chars / 4.0 / Math.Max(seconds, 0.001);
                TokensPerSecond = Done == 0 ? rate : TokensPerSecond * 0.7 + rate * 0.3;
            }
            Done++;
            ConsecutiveFailures = 0;
            _rests = 0;
            RestingUntil = null;
            LastError = null;
            LastUsed = DateTime.UtcNow;
        }
    }

    internal void RecordFailure(string error)
    {
        lock (_statsLock)
        {
            Failed++;
            ConsecutiveFailures++;
            LastError = error;
            LastUsed = DateTime.UtcNow;
            if (ConsecutiveFailures >= FailuresBeforeRest)
            {
                // The ++ makes each rest longer than the last. Every failure at or past the
                // threshold sets a new rest end.
                RestingUntil = LastUsed + RestFor(++_rests);
            }
        }
    }

    /// <summary>
    /// With a Wait of 10, bestRank 3, TierRank 2 and the default perRank, the estimate is 10 × 1.25
    /// = 12.5.
    /// </summary>
    internal double Estimate(int bestRank, double perRank = 0.25) =>
        Wait * (1 + perRank * Math.Max(0, bestRank - TierRank));

    /// <summary>
    /// With 8s per call, 2 calls in flight and Parallel 4, the wait is 8 × 1.5 = 12.
    /// </summary>
    internal double Wait => SecondsPerCall * (1 + (double)ForegroundInFlight / Math.Max(1, Parallel));

    internal bool HasRoom => ForegroundInFlight < Parallel;

    /// <summary>
    /// A Context of zero or less counts as fitting anything. Otherwise 1536 tokens are kept back,
    /// so with a Context of 4096, 8960 chars (2560 tokens) just fits.
    /// </summary>
    public bool Fits(int promptChars) => Context <= 0 || promptChars / 3.5 + 1536 <= Context;
}

/// <summary>Background work holding a computer, cancelled when it's preempted
/// or its time runs out.</summary>
public sealed class Lease : IDisposable, IAsyncDisposable
{
    public Lease(string key, string label,
        ComputeEndpoint endpoint, TimeSpan timeout)
    {
        Key = key; Label = label; Endpoint = endpoint; StartedUtc = DateTime.UtcNow;
        // The source cancels itself once the timeout has passed.
        Cts = new CancellationTokenSource(timeout);
    }

    public string Key { get; }
    public string Label { get; }
    public ComputeEndpoint Endpoint { get; }
    public DateTime StartedUtc { get; }
    public CancellationTokenSource Cts { get; }
    /// <summary>The token the work runs under: cancelled on a preempt or when the time is up.</summary>
    public CancellationToken Cancellation => Cts.Token;
    /// <summary>Whether the computer was taken back before the work was done.</summary>
    public bool Recalled { get; private set; }

    public void Preempt()
    {
        Recalled = true;
        // Recalled is set even when the source was already disposed, and the exception is not
        // passed on.
        try { Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() => Cts.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
