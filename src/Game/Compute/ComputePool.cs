namespace Brinobex.Game.Compute;

/// <summary>The computers lending AI to the group. Each call names a
/// WorkLoad — Light for work nobody is waiting on, Normal for a pass at
/// a time, Hard for work that wants the strongest model. The pool reads the
/// load and the machines and puts the work somewhere sensible; callers that
/// pass nothing get Normal.</summary>
public class ComputePool
{
    /// <summary>Raised when membership or idleness changes, so the host can
    /// answer member presence right away.</summary>
    public event Action Changed;

    public ComputeEndpoint Host { get; private set; }
    public IReadOnlyList<ComputeEndpoint> Endpoints { get { lock (_endpoints) return _endpoints.ToList(); } }
    public IReadOnlyList<ComputeEndpoint> Workers { get { lock (_endpoints) return _endpoints.Where(e => !e.IsHost).ToList(); } }

    /// <summary>How many jobs the pool can hold at once: the computers that
    /// take inference, one each (never fewer than one).</summary>
    public int JobCapacity
    {
        // Only healthy computers that lend AI count, but the result is never below one, so callers
        // can divide by it.
        get { lock (_endpoints) return Math.Max(1, _endpoints.Count(e => e.LendsAi && e.Healthy)); }
    }

    /// <summary>Install the host's computer at the front of the list.</summary>
    public void SetHost(ComputeEndpoint host)
    {
        lock (_endpoints)
        {
            // The old host is taken out first so a new host never leaves two host entries in the
            // list.
            if (Host is not null) _endpoints.Remove(Host);
            Host = host;
            _endpoints.Insert(0, host);
        }
        RaiseChanged();
    }

    public void Add(ComputeEndpoint e) { lock (_endpoints) _endpoints.Add(e); RaiseChanged(); }

    public void Remove(ComputeEndpoint e)
    {
        lock (_endpoints) _endpoints.Remove(e);
        // Preempting outside the lock keeps cancellation callbacks from running while the list is
        // held.
        e.Background?.Preempt();
        RaiseChanged();
    }

    /// <summary>
    /// A failing Changed handler is swallowed so that adding or removing a computer still
    /// completes.
    /// </summary>
    public void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

    private readonly List<ComputeEndpoint> _endpoints = new();


    /// <summary>Pick the computer for a foreground request. PlayerId biases the
    /// pick toward the requesting group member's own computer, slightly. Only
    /// computers whose model can hold promptChars are in the running — one
    /// whose context window can't is skipped, not shortcut-truncated. Retries
    /// pass their own failures in exclude so the cascade tries a different
    /// computer.</summary>
    public ComputeEndpoint ChooseForeground(string playerId,
        IReadOnlySet<ComputeEndpoint> exclude,
        WorkLoad load = WorkLoad.Normal,
        int promptChars = 0)
    {
        // The host is exempt from the context check, so it stays a candidate for prompts too long
        // for any other computer.
        var live = Endpoints.Where(e => e.LendsAi && e.Healthy
            && !exclude.Contains(e) && (e.IsHost || e.Fits(promptChars))).ToList();
        if (live.Count == 0)
        {
            // With no candidate the host is a last resort even when resting or disconnected, as
            // long as it lends AI and isn't excluded.
            return Host is { LendsAi: true } && !exclude.Contains(Host) ? Host : null;
        }

        int bestRank = live.Max(e => e.TierRank);

        if (load == WorkLoad.Hard)
        {
            // Only computers within one step of the best are considered, and a
            // step down weighs heavily against the wait. The requester's own
            // computer at the best level takes it when it has room and isn't
            // much slower.
            live.RemoveAll(e => e.TierRank < bestRank - 1);
            // Weighting is 1.5 per step down, so a computer one rank below must be more than 2.5
            // times faster to win.
            var chosen = live.MinBy(e => e.Estimate(bestRank, perRank: 1.5))!;
            var mine = live.FirstOrDefault(e => playerId is not null
                && e.PlayerId == playerId && e.TierRank == bestRank);
            // The requester's own computer wins only with a free slot and an estimate at most 1.5
            // times the chosen one's.
            if (mine is not null && mine != chosen && mine.HasRoom
                && mine.Estimate(bestRank, perRank: 1.5) <= chosen.Estimate(bestRank, perRank: 1.5) * 1.5)
            {
                return mine;
            }

            return chosen;
        }


        // For Normal and Light loads, a step down costs only 0.25 of the wait, so speed mostly
        // decides.
        var best = live.MinBy(e => e.Estimate(bestRank))!;

        if (load == WorkLoad.Light)
        {
            // Light work goes to a lower-ranked computer with
            // room whose wait is at most three times the best one's, the
            // lowest rank first and then the shortest wait; otherwise to the
            // best.
            return live.Where(e => e.TierRank < best.TierRank && e.HasRoom
            && e.Wait <= best.Wait * 3)
                .OrderBy(e => e.TierRank).ThenBy(e => e.Wait).FirstOrDefault() ?? best;
        }

        // Unlike the Hard case, the requester's computer may be of any rank here; the estimate
        // already charges for lower ranks.
        var mine2 = live.FirstOrDefault(e => playerId is not null && e.PlayerId == playerId);
        if (mine2 != null && mine2 != best && mine2.HasRoom
            && mine2.Estimate(bestRank) <= best.Estimate(bestRank) * 1.5)
        {
            return mine2;
        }

        return best;
    }

    /// <summary>Where a computer stands among the live ones: whether it's at
    /// the top rank, whether it's within one step of the top, and whether it's
    /// at the top with weaker computers below it. With no live computers at
    /// all the first two are true and the last false.</summary>
    public (bool OneDown, bool TwoDown, bool BenchLeft) BackgroundFit(ComputeEndpoint e)
    {
        var live = Endpoints.Where(x => x.LendsAi && x.Healthy).ToList();
        // With nothing live, any computer counts as top rank, and no weaker computers are below
        // it.
        if (live.Count == 0)
        {
            return (true, true, false);
        }

        // Off is how many ranks the computer sits below the best live one; a computer that is
        // itself not live can exceed the best, giving a negative off.
        int off = live.Max(x => x.TierRank) - e.TierRank;
        bool weakerExists = live.Any(x => x.TierRank < e.TierRank);
        return (off <= 0, off <= 1, off <= 0 && weakerExists);
    }

    /// <summary>The size of the context a hard job's model can hold: the
    /// smallest context among the computers whose model leads the field.
    /// Zero when nothing's working; a model whose window is unknown counts as
    /// 16K, the default.</summary>
    public int HardWorkContext()
    {
        var live = Endpoints.Where(x => x.LendsAi && x.Healthy).ToList();
        if (live.Count == 0)
        {
            return 0;
        }

        int best = live.Max(x => x.TierRank);
        // Unknown windows count as 16384 so that one unknown doesn't make the minimum zero.
        return live.Where(x => x.TierRank == best)
            .Min(x => x.Context > 0 ? x.Context : 16384);
    }

    /// <summary>Cancels whatever background work is running on a computer.</summary>
    public static void Preempt(ComputeEndpoint e) => e.Background?.Preempt();

    /// <summary>Frees a computer of the background work it was lent for, so it can take more.</summary>
    public void StopLending(ComputeEndpoint e) => e.Background = null;

    /// <summary>Minutes of background work the computers finished, and minutes spent on work that
    /// was taken back or failed.</summary>
    public double MinutesContributed { get; private set; }
    public double MinutesRecalled { get; private set; }

    /// <summary>Adds one piece of background work's time to the totals.</summary>
    public void AccountTime(bool recognised, double minutes)
    {
        lock (_endpoints)
        {
            if (recognised) MinutesContributed += minutes;
            else MinutesRecalled += minutes;
        }
    }
}
