using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>Whether this host is watching the world rather than playing a
    /// character in it: a watched game they have no character in, or their own
    /// character has left the story.</summary>
    public bool Spectating => ByHost && State is { } g &&
        ((g.Spectated && CurrentPlayer is null) || (CurrentPlayer is { Left: true } me && me.Id == g.HostId));

    /// <summary>Whether a watching host has stopped the world. Turns already
    /// asked for finish; nothing new begins until they resume.</summary>
    public bool Paused { get; private set; }

    /// <summary>Why the world is paused when the host did not do it themselves —
    /// the AI failing over and over, or a win nobody is watching.</summary>
    public string? AutopilotNote { get; private set; }

    /// <summary>
    /// Only a watching host may pause; resuming also clears the autopilot note and resets the
    /// failure count so the AI gets a fresh run.
    /// </summary>
    public void SetPaused(bool paused)
    {
        lock (Sync)
        {
            if (State == null || !Spectating) return;
            Paused = paused;
            if (!paused) { AutopilotNote = null; _autopilotFailures = 0; }
        }
        Notify();
    }

    /// <summary>Open a prepared world that the host watches: the picked candidates
    /// join as main characters the world runs on its own, and circles, scenarios
    /// and places are set up.</summary>
    public void StartSpectatedGame(GameState draft, IReadOnlyCollection<string> candidateIds)
    {
        if (!ByHost) return;
        lock (Sync)
        {
            // When the world cannot be entered, nothing below runs and the draft is left as it
            // came.
            if (!EnterWorld(draft)) return;
            Paused = false;
            AutopilotNote = null;
            _autopilotFailures = 0;
            foreach (var id in WorldsOwnPicks(draft, candidateIds, ""))
                if (draft.Candidates.FirstOrDefault(c => c.Id == id) is { } c)
                    AddFreeMainCharacter(draft, c);

            // The list is copied first, since setting up starting circles may add players while
            // the loop runs.
            foreach (var p in draft.Players.Values.ToList())
                PackStartingCircle(draft, p);
            PackGroupLeaders(draft);
            StartScenarios(draft);
            PackRelationships(draft);
            EnsureScenarioPlaces(draft);
            // Placing people comes last, once circles, scenarios and scenario places all exist.
            PlaceEveryone(draft); // so everyone who counts starts on the map
            SnapshotFollowers(draft);
        }
        // Milestone, save and notify run after the lock is released.
        EnsureMilestone();
        SaveQuietly();
        Notify();
    }

    private NpcUser AddFreeMainCharacter(GameState g, CharacterCandidate c)
    {
        // Removing the candidate first means the same candidate can never be added twice.
        g.Candidates.Remove(c);
        var u = NewMainCharacter(g, c);
        u.Free = true; // the world keeps them moving on its own, like a side character
        ProgressOf(u);
        Chronicle(g, $"@{u.Handle} ({u.Name}) is one of the people this story is about.");
        return u;
    }

    /// <summary>Turn a candidate into a main character the world runs on its own.
    /// Not while recruiting or in the lobby.</summary>
    public bool MakeWorldsOwn(string candidateId)
    {
        if (!ByHost) return false;
        GameState world;
        string forId;
        lock (Sync)
        {
            if (State is not { } g || g.Recruiting || g.Lobby ||
                g.Candidates.FirstOrDefault(c => c.Id == candidateId) is not { } c)
                return false;
            world = g;
            forId = AddFreeMainCharacter(g, c).Id;
            // Running scenarios learn about the new character before the lock is released.
            SyncScenarioPeople(g);
        }
        EnsureMilestone(world, forId);
        SaveQuietly();
        Notify();
        return true;
    }

    /// <summary>End the day now: if events are still pending, the night runs out;
    /// otherwise night falls.</summary>
    public void EndDayNow()
    {
        lock (Sync)
        {
            if (State is not { } g || !Spectating) return;
            // With no events pending, night falls for players not yet ready; otherwise every
            // unfinished player's night is passed before the night moves on.
            if (!AnyEventPending(g))
            {
                StartNight(true, sittingOut: g.Players.Values.Where(p => !p.ReadyForNight).Select(p => p.Id).ToHashSet());
            }
            else
            {
                foreach (var p in g.Players.Values.Where(p => !p.NightDone)) LetNightPass(g, p, null);
                AdvanceNight(g);
            }
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>Stage an event for tonight with main characters still in the story.
    /// Each character may be in only one staged event.</summary>
    public string? StageNightEvent(IReadOnlyCollection<string> peopleIds, string text,
        string title, string? goal = null, string? placeId = null)
    {
        lock (Sync)
        {
            if (State is not { } g || !Spectating)
                return "Only a host who is watching the world can stage night events.";
            text = (text ?? "").Trim();
            if (text.Length == 0) return "Write what happens.";
            // Duplicate ids are merged so that one character is checked and stored only once.
            var chosen = peopleIds.Distinct().ToList();
            if (chosen.Count == 0) return "Pick at least one character.";
            foreach (var id in chosen)
            {
                if (!g.Users.TryGetValue(id, out var u) || !u.IsMain || u.Left)
                    return "Only main characters still in the story can be in a night event.";
                // This enforces one staged event per character; StagedNightfall depends on it but
                // still filters again.
                if (g.SpectatorEvents.Any(e => e.PeopleIds.Contains(id)))
                    return "@" + u.Handle + " is already in another staged event.";
            }
            g.SpectatorEvents.Add(new SpectatorEvent
            {
                Day = g.Day, PeopleIds = chosen, Title = Prompts.Clip((title ?? "").Trim(), 80),
                Text = Prompts.Clip(text, 1200), Goal = Prompts.Clip((goal ?? "").Trim(), 300),
                PlaceId = g.Map?.Place(placeId)?.Id ?? "",
            });
        }
        SaveQuietly();
        Notify();
        return null;
    }

    /// <summary>Cross out a night event that has not happened yet.</summary>
    public void RemoveNightEvent(string id)
    {
        lock (Sync)
        {
            if (State is not { } g || !Spectating ||
                g.SpectatorEvents.RemoveAll(e => e.Id == id) == 0) return;
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>The events the host wrote for tonight, each turned into a scene of
    /// its own, in the order they were written, with only the people still in
    /// tonight and not already in another custom scene. Called under the one
    /// lock, at nightfall.</summary>
    internal static void StagedNightfall(GameState g, ISet<string> sittingOut)
    {
        // Iterates over a copy because each event is removed from the list inside the loop.
        foreach (var e in g.SpectatorEvents.ToList())
        {
            g.SpectatorEvents.Remove(e); // staged once, whatever survives below
            var cast = e.PeopleIds.Distinct()
                .Where(id => InTonight(g, id, sittingOut)
                    && !g.Scenes.Any(s => s.Custom && s.ParticipantIds.Contains(id)))
                .ToList();
            if (cast.Count == 0) continue;
            var text = e.Text.TrimEnd();
            var title = Prompts.Clip(e.Title.Length > 0 ? e.Title : text, 80);
            // With a goal, the event belongs to a running scenario: the one with a
            // success or failure trigger for this title, else the first running one.
            var running = g.Scenarios.Where(r => r.Started && !r.Over);
            var step = e.Goal.Length > 0
                ? running.FirstOrDefault(r => r.Spec.Triggers.Any(t =>
                      t.When is "success" or "failure" &&
                      string.Equals(t.Event, title, StringComparison.OrdinalIgnoreCase)))
                  ?? running.FirstOrDefault()
                : null;
            g.Scenes.Add(new DayEvent
            {
                Shared = true, Custom = true, Day = g.Day, ParticipantIds = cast,
                Title = title,
                Description = text.EndsWith('?') ? text : text + " What do you do?",
                Goal = e.Goal, ScenarioId = step?.Spec.Id ?? "",
                // Reported to the arc's "success"/"failure" watchers under this title.
                EventName = e.Goal.Length > 0 ? title : "",
                PlaceId = g.Map?.Place(e.PlaceId)?.Id ?? "",
            });
        }
    }

    // ---- Autopilot: the host is away ---------------------------------------------------

    /// <summary>Whether the world runs itself: it is watched or everyone has left,
    /// and every player is away.</summary>
    private bool Autopilot(GameState g) =>
        (g.Spectated || EveryoneLeft(g)) && g.Players.Values.All(p => IsAway(g, p));

    /// <summary>One autopilot step: if everyone has been quiet for a moment, let one
    /// character act, or call the day. It never piles up work it can't finish: the
    /// world waits while a turn is still being decided.</summary>
    internal void AutopilotTick()
    {
        bool changed = false;
        lock (Sync)
        {
            if (State is not { } g || g.Lobby || Paused || !Autopilot(g))
            {
                // Any blocked or ineligible tick restarts the quiet clock, so the autopilot acts
                // only after an unbroken quiet stretch.
                _autopilotQuietSince = DateTime.UtcNow;
                return;
            }
            bool busy, leased;
            lock (_pending) busy = _pending.Count > 0;
            lock (_leases) leased = _leases.Count > 0;
            // Waits while work is queued, the service is busy, the AI is being asked, or no
            // healthy endpoint lends AI.
            if (busy || Busy || _askingAi || !_pool.Endpoints.Any(e => e.LendsAi && e.Healthy))
            {
                _autopilotQuietSince = DateTime.UtcNow;
                return;
            }
            // Work lent out elsewhere makes the world wait longer, but not forever.
            var quiet = DateTime.UtcNow - _autopilotQuietSince;
            // Leases hold the world back for up to AutopilotMaxWait, never beyond it.
            if (quiet < AutopilotQuiet || (leased && quiet < AutopilotMaxWait)) return;
            _autopilotQuietSince = DateTime.UtcNow;
            if (!g.MainCharacters.Any()) return;

            // A win nobody is watching is the one thing worth stopping the world
            // for: it answers whether the spectated game is winnable at all.
            if (g.Spectated && g.Victory.Decided && _pausedForWin != g.Id && !Dedicated)
            {
                _pausedForWin = g.Id;
                Paused = true;
                AutopilotNote = g.Victory.WinnerName + " won. Resume to let the world carry on.";
                changed = true;
            }
            else
            {
                changed = true;
                if (AnyEventPending(g))
                {
                    foreach (var p in g.Players.Values.Where(p => !p.NightDone))
                        LetNightPass(g, p, "You were away, so the night went on without you.");
                    // Night events are queued only if they are not ready yet, so they are never
                    // queued twice.
                    if (!g.NightEventsReady) QueueNightEvents(g);
                    AdvanceNight(g);
                }
                else
                {
                    var now = DateTime.UtcNow;
                    // Characters still resting are skipped, and one eligible character is picked
                    // at random per tick.
                    var left = g.MainCharacters
                        .Where(m => TurnsLeft(g, m) > 0
                                    && !(_restingUntil.TryGetValue(m.Id, out var tiredUntil) && tiredUntil > now))
                        .ToList();
                    if (left.Count > 0) QueueAutopilotTurn(g, left[_rng.Next(left.Count)]);
                    else if (!WaitingOnSomeone(g))
                    {
                        _log.LogInformation("Autopilot: everyone has had their day {Day}; night falls", g.Day);
                        StartNight(true, sittingOut: g.Players.Values.Where(p => !p.ReadyForNight).Select(p => p.Id).ToHashSet());
                    }
                }
            }
        }
        if (changed) { SaveQuietly(); Notify(); }
    }

    private void QueueAutopilotTurn(GameState g, NpcUser u)
    {
        // The per-day turn count resets the first time a character acts on a new day.
        if (u.TurnsDay != g.Day) { u.TurnsDay = g.Day; u.TurnsUsed = 0; }
        u.TurnsUsed++;
        var id = u.Id;
        Enqueue($"{u.Name} is up to something…",
            run: async () => { await CharacterTurnAsync(id); _autopilotFailures = 0; },
            onFail: ex =>
            {
                // Three failures in a row pause the world; any success resets the count to zero.
                if (++_autopilotFailures >= AutopilotMaxFailures)
                {
                    Paused = true;
                    AutopilotNote = "Paused: the AI failed several times in a row (" + Prompts.Clip(ex.Message, MaxJournal) + "). Resume when it's working again.";
                }
            });
    }

    private static void WriteJournal(NpcUser u, int day, string text, string? thought = null)
    {
        // A journal entry is somebody's words: clean the generated thought before
        // it is kept.
        u.Journal.Add(new JournalEntry { Day = day, Text = Prompts.Clip(text, 300),
            Thought = Prompts.Clip(Prompts.CleanGenerated(thought ?? ""), 300) });
        // Oldest entries are dropped first, so at most MaxJournal are kept.
        if (u.Journal.Count > MaxJournal) u.Journal.RemoveRange(0, u.Journal.Count - MaxJournal);
    }
}
