using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>
/// The night's scenes: staging today's plans, asking the model for the night's events, writing
/// each scene, gathering what everyone in it does and playing it out round by round.
/// </summary>
public partial class GameService
{
    /// <summary>
    /// A package's characters that are still playing (players who haven't left, and main
    /// characters who haven't left), whether all of them are free tonight and unclaimed by
    /// another scene, and whether none of them are.
    /// </summary>
    internal static ScriptedCast CastScripted(
        GameState g, IEnumerable<string> peopleIds, ISet<string> sittingOut, DayEvent? except = null)
    {
        // Duplicate ids are removed first, so the count comparison on the next lines is between
        // sets of distinct people.
        var people = peopleIds.Distinct()
            .Where(id => g.PlayerById(id) is { Left: false } || g.Users.GetValueOrDefault(id) is { IsMain: true, Left: false })
            .ToList();
        var free = people.Where(id => InTonight(g, id, sittingOut)).ToList();
        // Empty people gives true for both flags: zero free out of zero counts as all free, and
        // also as none free.
        return new ScriptedCast(
            people, free.Count == people.Count && !free.Any(id => ClaimedTonight(g, id, except)),
            free.Count == 0);
    }

    /// <summary>
    /// Stages today's plans: every player's prepared plan first (each one is spent whether or
    /// not it could be staged), then the characters' own plans for today.
    /// </summary>
    private void BuildPlanScenes(GameState g, ISet<string> sittingOut)
    {
        var busy = new HashSet<string>();
        foreach (var p in g.Players.Values.ToList())
        {
            // The plan is staged only if it is for today. It is cleared either way, so a stale
            // plan is also discarded.
            var plan = p.Plan;
            if (plan != null && plan.Day == g.Day)
                Stage(plan, p.Id);
            // Each prepared plan is read once.
            p.Plan = null;
        }
        foreach (var plan in g.CharacterPlans.Where(p => p.Day == g.Day).ToList())
            Stage(plan, plan.OrganizerId);

        void Stage(DayEvent plan, string organizerId) =>
            TryStagePlan(g, plan, organizerId, sittingOut, busy);
    }

    /// <summary>
    /// Stages one plan as tonight's scene: its organizer and whoever accepted, if they are in
    /// tonight and not at another plan already. Accepted guests who aren't main characters are
    /// there too, as bystanders. False when the organizer can't be there.
    /// </summary>
    private static bool TryStagePlan(GameState g, DayEvent plan, string organizerId, ISet<string> sittingOut, HashSet<string> busy)
    {
        if (busy.Contains(organizerId) || !InTonight(g, organizerId, sittingOut)) return false;
        var going = plan.Invites.Where(i => i.Accepted == true).Select(i => i.UserId).Prepend(organizerId).Distinct().ToList();
        var people = going.Where(id => !busy.Contains(id) && InTonight(g, id, sittingOut)).ToList();
        busy.UnionWith(people);
        g.Scenes.Add(new DayEvent
        {
            Planned = true, Shared = true, Day = g.Day, OrganizerId = organizerId,
            Topic = plan.Topic, Title = plan.Title, PlaceId = plan.PlaceId, Rounds = plan.Rounds,
            Invites = plan.Invites.ToList(), ParticipantIds = people,
            InvolvedUserIds = going.Where(id => g.Users.GetValueOrDefault(id) is { IsMain: false, Left: false }).ToList(),
        });
        return true;
    }

    /// <summary>The people a scene's topic or text names by @handle who aren't in it.</summary>
    private static List<string> ExternalHandlesIn(GameState g, DayEvent s) =>
        Regex.Matches($"{s.Topic} {s.Description}", @"@(\w+)").Select(m => m.Groups[1].Value)
            .Where(h => IdForHandle(g, h) is { } id && !s.ParticipantIds.Contains(id) && !s.InvolvedUserIds.Contains(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Queues the generation of the night's events (one model call covers all of them); if it
    /// fails, everyone still waiting gets a solo event of their own.
    /// </summary>
    private void QueueNightEvents(GameState g)
    {
        // Add returns false while an attempt is already in flight, so at most one night-events job
        // is queued at a time.
        if (!_sceneJobs.Add("night-events")) return;
        var day = g.Day;
        Enqueue($"Night falls on {g.World.Name}…", () => NightEventsAsync(g, day), ex =>
        {
            _log.LogWarning(ex, "Couldn't hand out tonight's events; everyone gets their own");
            lock (Sync)
            {
                _sceneJobs.Remove("night-events");
                SoloEventsForTheRest(g);
                g.NightEventsReady = true;
                AdvanceNight(g);
            }
        });
    }

    private async Task NightEventsAsync(GameState g, int day)
    {
        try
        {
            List<string> people;
            string narrator, user;
            lock (Sync)
            {
                // People already placed in a custom or scheme scene are not handed out again.
                var staged = g.Scenes.Where(s => s.Custom || s.SchemeId.Length > 0)
                                     .SelectMany(s => s.ParticipantIds).ToHashSet();
                people = g.Players.Values.Where(p => p.EventPending).Select(p => p.Id)
                    .Concat(g.MainCharacters.Where(u => g.InRace(u)).Select(u => u.Id))
                    .Where(id => !staged.Contains(id)).ToList();
                // With nobody to hand out, the model is not called. Everyone still waiting gets a
                // solo event, and the night moves on. The day check keeps a late attempt from
                // acting on a newer day.
                if (people.Count == 0 && !g.NightEventsReady && g.Day == day)
                {
                    SoloEventsForTheRest(g);
                    g.NightEventsReady = true;
                    AnnounceNewScenes(g);
                    AdvanceNight(g);
                    return;
                }
                narrator = Prompts.SystemNarrator(g.World);
                user = Prompts.NightEvents(g, people, g.Scenes.Where(s => s.Planned).ToList(), day);
            }
            // The model call runs outside the lock. If the whole game state was replaced
            // meanwhile, the answer belongs to a game that no longer exists, so it is dropped
            // without touching anything.
            var result = await _llm.ChatJsonAsync<NightEventsResult>(narrator, user);
            if (!ReferenceEquals(State, g))
                return;
            lock (Sync)
            {
                // A superseded attempt may still land its answer; tonight is not dealt twice.
                if (g.NightEventsReady || g.Day != day)
                    return;
                StoryCalendarDate(g, result.CalendarDates.FirstOrDefault());
                var assigned = new HashSet<string>();
                foreach (var ev in result.Events)
                {
                    // The checks run in order, so assigned.Add runs only for a valid, waiting id.
                    // It records that person and makes sure nobody lands in two events even if the
                    // model names them twice. For example, if A appears in events 1 and 2, A stays
                    // only in event 1.
                    var who = ev.Participants.Select(h => IdForHandle(g, h))
                                  .Where(id => id != null && people.Contains(id) && assigned.Add(id))
                                  .Select(id => id!)
                                  .ToList();
                    // An event whose named participants were all unknown, not waiting or already
                    // placed is skipped. Those people are picked up by SoloEventsForTheRest below.
                    if (who.Count == 0)
                        continue;
                    // Bystanders must still be playing and must not already be participants. They
                    // are deduplicated and capped at four per event.
                    var extras = ev.Extras.Select(h => FindUser(g, h))
                        .Where(u => u is { Left: false } && !who.Contains(u.Id))
                        .Select(u => u!.Id).Distinct().Take(4).ToList();
                    g.Scenes.Add(new DayEvent
                    {
                        Shared = true,
                        Day = day,
                        ParticipantIds = who,
                        InvolvedUserIds = extras,
                        Title = Fallback(Prompts.CleanGenerated(ev.Title), "An unexpected encounter"),
                        Description = Fallback(Prompts.CleanGenerated(ev.Description), "Something odd happens as the night begins. What do you do?"),
                        Opposition = Prompts.CleanGenerated(ev.Opposition),
                        Difficulty = ev.Difficulty,
                        PlaceId = ScenePlace(g, ev.Place, who)
                    });
                }
                SoloEventsForTheRest(g);
                g.NightEventsReady = true;
                AnnounceNewScenes(g);
                AdvanceNight(g);
            }
        }
        finally
        {
            // The key is released whether the attempt succeeds, returns early or throws, so a
            // later QueueNightEvents can queue a new attempt.
            lock (Sync) _sceneJobs.Remove("night-events");
        }
    }

    /// <summary>
    /// Anyone still waiting with nothing of their own tonight gets a solo event of their own.
    /// </summary>
    private static void SoloEventsForTheRest(GameState g)
    {
        // A player who is already in an unplanned scene gets no solo event. Being in a planned
        // scene alone does not count.
        foreach (var p in g.Players.Values.Where(p => p.EventPending && !p.NightDone))
            if (!g.Scenes.Any(s => !s.Planned && s.ParticipantIds.Contains(p.Id)))
                g.Scenes.Add(new DayEvent { Shared = true, Day = g.Day, ParticipantIds = [p.Id] });
    }

    /// <summary>The id of the player or active main character a handle names, or null.</summary>
    private static string? IdForHandle(GameState g, string handle) =>
        g.Players.Values.FirstOrDefault(p => !p.Left && SameHandle(handle ?? "", p.Handle))?.Id
        ?? (FindUser(g, handle ?? "") is { IsMain: true, Left: false } main ? main.Id : null);

    /// <summary>Tonight's scenes show up on each player's page straight away.</summary>
    private void AnnounceNewScenes(GameState g)
    {
        foreach (var s in g.Scenes.Where(s => s.HasScene))
        foreach (var p in s.ParticipantIds.Select(g.PlayerById).OfType<Player>())
        {
            var text = s.Planned ? $"📅 Tonight's plan: {s.Title}" : $"End of day {g.Day}: {s.Title}";
            // The same notice text is not added twice on the same day. This keeps the repeated
            // calls from AdvanceNight and WriteSceneAsync from posting duplicates.
            if (p.Notices.Any(n => n.Day == g.Day && n.Text == text))
                continue;
            p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, Text = text });
        }
    }

    /// <summary>
    /// Drives tonight's scenes: unwritten scenes are written, absent players and non-main
    /// characters pass, main characters are asked what they do, and once every intent is in the
    /// scene either plays another round or is resolved. Idempotent.
    /// </summary>
    private void AdvanceNight(GameState g)
    {
        if (!AnyEventPending(g) && g.Scenes.Count == 0)
            return;
        // Planned scenes involving external handles are visited first. OrderBy is stable, so the
        // other scenes keep their order.
        foreach (var s in g.Scenes.OrderBy(s => s.Planned && ExternalHandlesIn(g, s).Count > 0 ? 0 : 1).ToList())
        {
            if (s.Resolved)
                continue;
            if (!s.HasScene)
            {
                QueueSceneJob(g, s, "write", () => WriteSceneAsync(g, s));
                continue;
            }
            if (s.Resolving)
                continue;
            foreach (var uid in s.ParticipantIds.Where(uid => !s.Intents.ContainsKey(uid)).ToList())
            {
                var solo = g.PlayerById(uid);
                if (solo != null)
                {
                    // A player who has finished the night, has no pending event, or is away in
                    // multiplayer is counted as passing, so the scene does not wait on them.
                    if (solo.NightDone || !solo.EventPending || (g.Multiplayer && IsAway(g, solo)))
                        s.Intents[uid] = LetPass;
                    continue;
                }
                // Only main characters still playing are asked. Every other character passes at
                // once.
                if (g.Users.TryGetValue(uid, out var npc) && npc.IsMain && !npc.Left)
                    QueueSceneJob(g, s, "intent:" + uid, () => SceneIntentAsync(g, s, uid));
                else
                    s.Intents[uid] = LetPass;
            }
            // A scene waits here until every participant has an intent, whether given, chosen or a
            // pass.
            if (!s.AllIntentsIn)
                continue;
            if (s.Scripted)
            {
                ResolveScripted(g, s);
                continue;
            }
            // Resolving is set before the job is queued. Repeated AdvanceNight calls then skip
            // this scene (see the Resolving check above) until the job clears it.
            s.Resolving = true;
            // Another round is played only while rounds remain and at least one intent is more
            // than a pass. A scene where everyone passed goes straight to resolution.
            if (s.Extended && s.Round < s.Rounds && s.Intents.Values.Any(i => i != LetPass))
                QueueSceneJob(g, s, "round" + s.Round, () => NextRoundAsync(g, s));
            else
                QueueSceneJob(g, s, "resolve", () => ResolveSceneAsync(g, s));
        }
        // Players with no scene left to play tonight are done.
        if (g.NightEventsReady)
            foreach (var p in g.Players.Values.Where(p => !p.Left))
                if (ActiveSceneFor(g, p.Id) == null)
                    p.NightDone = true;
        // The night ends only once events are ready, every scene is resolved or no longer wants
        // attention, and every player is done.
        if (g.NightEventsReady && g.Scenes.All(s => s.Resolved || !s.WantsAttention) &&
            g.Players.Values.All(p => p.NightDone))
            FinishNight(g);
    }

    /// <summary>
    /// Runs a write/intent/round/resolve job on the queue, de-duplicated against jobs already
    /// in flight; a failure falls back to a stock description, a pass-through intent, ending the
    /// rounds or a quiet outcome, and the loop then carries on with whatever is ready.
    /// </summary>
    private void QueueSceneJob(GameState g, DayEvent s, string what, Func<Task> run)
    {
        // Jobs are keyed by scene and step. For example, "s1:intent:u5" can be in flight only
        // once, though it can run again after it finishes or fails.
        var key = s.Id + ":" + what;
        if (!_sceneJobs.Add(key))
            return;
        var label = what == "write" && s.Planned ? "Plans are under way: " + Prompts.Clip(s.Topic ?? "", 40) :
            what == "write" ? "Something is about to happen…" :
            what == "resolve" ? "Fate is deciding…" :
            what.StartsWith("round") ? "What happens next…" : $"@{Prompts.HandleOf(g, what[7..])} decides what to do…";
        Enqueue(label, async () =>
        {
            try { await run(); }
            finally { lock (Sync) _sceneJobs.Remove(key); }
        }, ex =>
        {
            _sceneJobs.Remove(key);
            _log.LogWarning(ex, "Night scene step {What} failed; carrying on", what);
            if (what == "write")
                s.Description = Fallback(s.Description, s.Planned
                    ? $"The plan - {s.Topic} - is under way, and everyone there has to decide what to do next."
                    : "The evening takes an odd turn, and you have to decide what to do.");
            else if (what.StartsWith("intent:") && s.Scripted)
                PickFirst(g, s, what[7..]);
            else if (what.StartsWith("intent:"))
                s.Intents[what[7..]] = "goes along with whatever happens";
            else if (what.StartsWith("round"))
            {
                // With Rounds equal to Round, the round check in AdvanceNight fails, so the next
                // pass resolves the scene instead of retrying the round.
                s.Rounds = s.Round; // play on without the next round rather than stall
                s.Resolving = false;
            }
            else if (what == "resolve")
            {
                // ??= keeps any outcome already written. Setting Resolved stops AdvanceNight from
                // ever queueing this scene again.
                s.Outcome ??= "The night passes without much happening.";
                s.Resolving = false;
                s.Resolved = true;
            }
            AdvanceNight(g);
        });
    }

    private async Task WriteSceneAsync(GameState g, DayEvent s)
    {
        string narrator, user;
        lock (Sync)
        {
            narrator = Prompts.SystemNarrator(g.World);
            // A scheme scene whose scheme can no longer be found is written as a plan or solo
            // scene instead.
            user = s.SchemeId.Length > 0 && SchemeById(g, s.SchemeId) is { } strand
                ? Prompts.SchemeScene(g, s, strand)
                : s.Planned ? Prompts.PlanScene(g, s)
                : Prompts.EventGen(g, g.PlayerById(s.ParticipantIds[0]) ?? throw new InvalidOperationException("A solo event is always a player's"));
        }
        var result = await _llm.ChatJsonAsync<EventGenResult>(narrator, user);
        if (!ReferenceEquals(State, g))
            return;
        lock (Sync)
        {
            s.Title = Fallback(Prompts.CleanGenerated(result.Title), s.Planned ? Prompts.Clip(s.Topic ?? "Tonight's plans", 60) : "An unexpected encounter");
            s.Description = Fallback(Prompts.CleanGenerated(result.Description), "Something unexpected happens. What do you do?");
            s.Opposition = Prompts.CleanGenerated(result.Opposition);
            // Scheme scenes keep the difficulty they already have. Other scenes take the
            // difficulty the model chose.
            if (s.SchemeId.Length == 0)
                s.Difficulty = result.Difficulty;
            // Planned scenes, and scenes that already have a place, keep that place.
            if (!s.Planned && s.PlaceId.Length == 0)
                s.PlaceId = ScenePlace(g, result.Place, s.ParticipantIds);
            // A scheme's target is not added as a bystander.
            var tgt = s.SchemeId.Length > 0 ? SchemeById(g, s.SchemeId)?.TargetId : null;
            foreach (var h in result.InvolvedHandles)
            {
                var u = FindUser(g, h);
                if (u != null && !u.Left && u.Id != tgt && !s.ParticipantIds.Contains(u.Id) &&
                    !s.InvolvedUserIds.Contains(u.Id))
                    s.InvolvedUserIds.Add(u.Id);
            }
            AnnounceNewScenes(g);
            AdvanceNight(g);
        }
    }

    private async Task SceneIntentAsync(GameState g, DayEvent s, string userId)
    {
        // Scripted scenes take their option from the numbered list in the event.
        if (s.Scripted)
        {
            await SceneChoicesAsync(g, s, userId);
            return;
        }
        string narrator, user;
        int round;
        lock (Sync)
        {
            if (!g.Users.TryGetValue(userId, out var npc) || s.Intents.ContainsKey(userId))
                return;
            narrator = Prompts.SystemNarrator(g.World);
            user = Prompts.SceneIntent(g, npc, s);
            round = s.Round;
        }
        var result = await _llm.ChatJsonAsync<SceneIntentResult>(narrator, user);
        if (!ReferenceEquals(State, g))
            return;
        lock (Sync)
        {
            // The round number was captured before the await. An answer for an earlier round, a
            // resolved scene, or a character who already has an intent is discarded.
            if (s.Round != round || s.Resolved || s.Intents.ContainsKey(userId))
                return; // the scene moved on while they were deciding (or was rolled elsewhere)
            s.Intents[userId] = Fallback(Prompts.Clip(Prompts.CleanGenerated(result.Intent), 400), "goes along with whatever happens");
            // The choice goes into the character's journal.
            var npc = g.Users[userId];
            WriteJournal(npc, s.Day,
                $"{(s.Planned ? $"At @{Prompts.HandleOf(g, s.OrganizerId ?? "")}'s plan" : "Tonight")}, \"{Prompts.Clip(s.Title, 60)}\": {s.Intents[userId]}");
            AdvanceNight(g);
        }
    }

    /// <summary>
    /// The two-step version of SceneIntentAsync: show the fixed list of options and take the
    /// character's pick by number (the option becomes the intent). A pick that leaves no intent
    /// is asked again, up to three times in all, and then the first option is taken, so one
    /// character's failed step cannot hold tonight hostage.
    /// </summary>
    private async Task SceneChoicesAsync(GameState g, DayEvent s, string userId)
    {
        // At most three model asks. After that the first option is forced below.
        for (var step = 0; step < 3; step++)
        {
            string narrator, user;
            List<SceneChoice> options;
            lock (Sync)
            {
                if (!g.Users.TryGetValue(userId, out var npc) || s.Intents.ContainsKey(userId) || s.Resolved)
                    return;
                options = ChoicesFor(g, s, userId);
                if (options.Count == 0) // nothing this character can be: count them out, don't hang
                {
                    s.Intents.TryAdd(userId, LetPass);
                    AdvanceNight(g);
                    return;
                }
                narrator = Prompts.SystemNarrator(g.World);
                user = Prompts.SceneChoice(g, npc, s, options);
            }
            var result = await _llm.ChatJsonAsync<SceneChoiceResult>(narrator, user);
            if (!ReferenceEquals(State, g))
                return;
            lock (Sync)
            {
                // The pick is a 1-based index into the options as shown. If the options changed
                // during the await, the index could point at a different option, so the answer is
                // dropped.
                if (s.Intents.ContainsKey(userId) || s.Resolved ||
                    !ChoicesFor(g, s, userId).SequenceEqual(options))
                    return; // the options moved while they were deciding
                // Out-of-range picks are clamped. For example, with three options, 0 picks option
                // 1 and 7 picks option 3.
                var pick = options[Math.Clamp(result.Choice, 1, options.Count) - 1];
                Pick(g, s, userId, pick);
                // Pick can leave no intent. In that case the loop asks again rather than recording
                // anything.
                if (s.Intents.TryGetValue(userId, out var picked))
                {
                    WriteJournal(g.Users[userId], s.Day,
                        $"Tonight, \"{Prompts.Clip(s.Title, 60)}\": {picked}");
                    AdvanceNight(g);
                    return;
                }
            }
            // No intent came of the pick: ask again with the same options standing.
        }
        lock (Sync)
        {
            PickFirst(g, s, userId);
            AdvanceNight(g);
        }
    }

    /// <summary>
    /// Rolls the round once every intent is in, then asks the model what happened and either
    /// ends the rounds or opens the next one.
    /// </summary>
    private async Task NextRoundAsync(GameState g, DayEvent s)
    {
        int round;
        lock (Sync)
        {
            // The roll happens under the lock before any await. Its round number is captured so
            // later steps can tell whether they were superseded.
            RollScene(g, s);
            round = s.Round;
        }
        if (!await NameRollStatsAsync(g, s, () => !s.Resolved && s.Round == round))
            return; // superseded, or rolled elsewhere while the model was asked (multiplayer)
        string narrator, user;
        lock (Sync)
        {
            narrator = Prompts.SystemNarrator(g.World);
            user = Prompts.SceneRound(g, s);
        }
        var result = await _llm.ChatJsonAsync<SceneRoundResult>(narrator, user);
        if (!ReferenceEquals(State, g))
            return;
        lock (Sync)
        {
            if (s.Resolved || s.Round != round)
                return;
            NoteRollStats(g, s, result.Stats.Select(x => (x.Handle, x.Stat)));
            var happened = Prompts.CleanGenerated(result.Happened);
            if (result.Over || happened.Length == 0)
            {
                // Setting Rounds to Round ends the rounds, so the next AdvanceNight resolves the
                // scene. An empty "happened" is treated like the model saying it is over.
                s.Rounds = s.Round;
            }
            else
            {
                // Those who passed or only saw it keep passing; everyone else is asked again.
                var passing = s.ParticipantIds
                    .Where(id => s.Intents.GetValueOrDefault(id) == LetPass || s.SeenBy.Contains(id))
                    .ToHashSet();
                // Intents and rolls are copied into the history, because both are replaced on the
                // lines below.
                s.Past.Add(new SceneRound { Prompt = s.Description, Intents = new(s.Intents), Happened = Prompts.Clip(happened, 1500), Rolls = new(s.Rolls) });
                s.Rolls = [];
                s.Difficulty = result.Difficulty;
                // The text is clipped to 1500 characters here and in the stored history. It
                // becomes the next round's prompt.
                s.Description = Prompts.Clip(happened, 1500);
                s.Round++;
                // Only passers and onlookers carry a LetPass into the new round. Everyone else has
                // no intent, so AdvanceNight asks them again.
                s.Intents = passing.ToDictionary(id => id, _ => LetPass);
                AnnounceRound(g, s);
            }
            s.Resolving = false;
            AdvanceNight(g);
        }
    }

    /// <summary>Tells the players still taking part that the scene goes on to another round.</summary>
    private static void AnnounceRound(GameState g, DayEvent s)
    {
        foreach (var p in s.ParticipantIds.Select(g.PlayerById).OfType<Player>()
                     .Where(p => s.Intents.GetValueOrDefault(p.Id) != LetPass))
            p.Notices.Add(new () { Day = g.Day, Kind = NoticeKind.Event, Text = $"{s.Title}: it isn't over (round {s.Round} of {s.Rounds})" });
    }
}
