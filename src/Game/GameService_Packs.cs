using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    /// Applies the pack's written stats and role to a person in a scenario and frees any place held for them.
    private static void PackScenarioPart(GameState g, ScenarioRun run, ScenarioPerson person)
    {
        // Only characters with a written preset are touched; a pack without presets changes
        // nothing.
        if (g.Pack is not { ScenarioPresets.Count: > 0 } pack) return;
        var key = person.IsPlayer ? PlayerKey(g, person.Id) : person.Handle;
        if (key == null || !pack.ScenarioPresets.TryGetValue(key, out var preset)) return;

        // Written stats apply only to stats the scenario defines and that are not pairs, and each
        // is clamped into the stat's range.
        if (preset.Stats.TryGetValue(run.Spec.Id, out var writtenStats))
            foreach (var (statId, value) in writtenStats)
                if (run.Spec.Stats.FirstOrDefault(s => s.Id == statId && !s.Pair) is { } stat)
                    person.Stats[stat.Id] = Math.Clamp(value, stat.Min, stat.Max);

        // The list is copied with ToList because the loop removes entries from Holding.
        foreach (var held in pack.Holding.Where(h => h.Scenario == run.Spec.Id
                                                     && PackHandle(g, h.Handle) == key).ToList())
        {
            // Each held place took one reservation in HoldArrivalPlaces, so releasing it gives one
            // back: a count of 2 drops to 1, a count of 1 removes the key so the role reads as
            // unreserved again.
            pack.Holding.Remove(held);
            var left = run.Reserved.GetValueOrDefault(held.Role);
            if (left > 1)
                run.Reserved[held.Role] = left - 1;
            else if (left == 1)
                run.Reserved.Remove(held.Role);
        }

        if (preset.Roles.TryGetValue(run.Spec.Id, out var roleId)
            && run.Spec.Roles.FirstOrDefault(r => r.Id == roleId) is { } wrote
            && (wrote.Count == 0 || run.People.Values.Count(x => x.Id != person.Id && !x.Out && x.Role == wrote.Id) < wrote.Count))
        {
            var had = person.Role;
            person.Role = wrote.Id;
            // The old role's held entry is dropped only when the role actually changes and there
            // was one, so a person keeping the same role keeps what they hold.
            if (had.Length > 0 && had != wrote.Id) person.Held.Remove(had);
        }
        // In a running scenario the new role's shared holdings are taken at once, after the role
        // has been set.
        if (run.Started) ScenarioEngine.TakeShared(run, person);
    }

    /// Reserves the written roles of characters still to arrive in scenarios that haven't started.
    private static void HoldArrivalPlaces(GameState g)
    {
        if (g.Pack is not { } pack) return;
        foreach (var character in pack.Arrivals)
            foreach (var run in g.Scenarios.Where(r => !r.Started))
                if (character.Scenario.Roles.TryGetValue(run.Spec.Id, out var roleId)
                    && run.Spec.Roles.FirstOrDefault(r => r.Id == roleId) is { } role
                    && role.Count > 0
                    && run.Reserved.GetValueOrDefault(role.Id) < role.Count)
                {
                    // One place is reserved per arriving character per scenario, and only while
                    // the role's count is not yet filled, so reservations never exceed Count.
                    run.Reserved[role.Id] = run.Reserved.GetValueOrDefault(role.Id) + 1;
                    pack.Holding.Add(new PackHeldPlace { Scenario = run.Spec.Id, Handle = character.Handle, Role = role.Id });
                }
    }

    /// 0 (no written role), 1 (only roles without a limit), 2 (at least one role with a limited count).
    private static int PackRoleRank(GameState g, string handle)
    {
        if (g.Pack is not { ScenarioPresets.Count: > 0 } pack
            || !pack.ScenarioPresets.TryGetValue(handle, out var preset)) return 0;
        var roles = g.Scenarios
            .Select(r => preset.Roles.TryGetValue(r.Spec.Id, out var id)
                ? r.Spec.Roles.FirstOrDefault(x => x.Id == id) : null)
            .OfType<ScenarioRole>().ToList();
        // Rank 2 wins over rank 1, so a single limited role anywhere makes the character required
        // at start.
        return roles.Any(r => r.Count > 0) ? 2 : roles.Count > 0 ? 1 : 0;
    }

    /// Candidates that hold a limited written role.
    public static HashSet<string> RequiredAtStart(GameState draft) =>
        draft.Candidates.Where(c => PackRoleRank(draft, c.Handle) == 2).Select(c => c.Id).ToHashSet();

    /// At least ten, more if more are required at start.
    public static int WorldsOwnLimit(GameState draft) => Math.Max(MaxWorldsOwnAtStart, RequiredAtStart(draft).Count);

    private static List<string> WorldsOwnPicks(GameState draft, IEnumerable<string> picks, string exceptId)
    {
        var required = RequiredAtStart(draft);
        // Required candidates sort first, so they survive the Take cut. With 12 picks, 3 required
        // and a limit of 10, all 3 required stay and only 7 of the others do.
        return picks.Where(id => id != exceptId).Distinct().OrderByDescending(required.Contains)
            .Take(WorldsOwnLimit(draft)).ToList();
    }

    public static int ScenarioCast(GameState draft) =>
        draft.Scenarios.Count == 0 ? 0 : draft.Scenarios.Max(r => r.Spec.Cast);

    private static string PackHandle(GameState g, string handle) =>
        g.Pack?.Handles.GetValueOrDefault(handle) ?? handle;

    private static NpcUser? PackUser(GameState g, string handle) =>
        FindUser(g, PackHandle(g, handle));

    /// Takes up to count characters off the main queue as candidates and posts their first post.
    private List<string> PackNewcomers(GameState g, int count)
    {
        var made = new List<string>();
        if (g.Pack is not { MainQueue.Count: > 0 } pack) return made;
        // The queue is snapshotted so removing characters inside the loop is allowed; fewer than
        // count are taken when the queue runs short.
        foreach (var character in pack.MainQueue.ToList().Take(count))
        {
            // The character is removed before becoming a candidate, so it is never handed out
            // twice.
            pack.MainQueue.Remove(character);
            var candidate = PackCandidate(g, character);
            made.Add(candidate.Name);
            if (character.FirstPost.Length > 0)
                AddNpcPost(g, new GenPost { Handle = candidate.Handle, Name = candidate.Name,
                    Bio = candidate.Bio, Text = character.FirstPost });
        }
        return made;
    }

    /// The story hands someone their next goal, otherwise the general queue of goals.
    private Milestone? NextPackMilestone(GameState g, string ownerId)
    {
        if (g.Pack is not { } pack) return null;
        PackMilestone? story = null;

        var player = g.PlayerById(ownerId);
        var line = player != null
            ? PlayerKey(g, ownerId) is { } key ? pack.Storylines.GetValueOrDefault(key) : null
            : g.Users.TryGetValue(ownerId, out var npc)
                ? pack.Storylines.GetValueOrDefault(npc.Handle) : null;
        // The storyline is consumed from the front, one goal per call.
        if (line is { Count: > 0 })
        {
            story = line[0];
            line.RemoveAt(0);
        }
        else
        {
            var who = player != null ? "player" : "character";
            // General goals are taken in order, the first one meant for anyone or for this kind of
            // owner, and each is used once.
            story = pack.Milestones.FirstOrDefault(m => m.For == "anyone" || m.For == who);
            if (story != null) pack.Milestones.Remove(story);
        }
        if (story == null) return null;

        var m = new Milestone
        {
            OwnerId = ownerId, Title = story.Title, Description = story.Description,
            CreatedDay = g.Day,
            Objectives = story.Objectives.Select(o => new MilestoneObjective { Text = o }).ToList()
        };
        // A goal never ends up without an objective; the description, or the title when that is
        // empty, becomes the single objective.
        if (m.Objectives.Count == 0)
            m.Objectives.Add(new MilestoneObjective { Text = m.Description.Length > 0 ? m.Description : m.Title });
        return m;
    }

    private static bool IsHeldBack(GameState g, string handle) =>
        g.Pack is { } pack
        && pack.Reserved.Concat(pack.ReservedSide).Any(c => SameHandle(c.Handle, handle));

    /// <summary>At nightfall the fired pack events, the due beat events and the queued pack events play out for whoever isn't sitting out.</summary>
    internal void PackNightfall(GameState g, ISet<string> sittingOut)
    {
        if (g.Pack is not { } pack) return;

        var playersAtNightfall = g.Players.Values.Where(pl => !sittingOut.Contains(pl.Id) && !ClaimedTonight(g, pl.Id))
            .Select(pl => pl.Id).ToList();
        var broughtIn = false;
        List<string>? Cast(PackEvent e) => PackEventCast(g, e, playersAtNightfall, sittingOut, ref broughtIn);
        void Happen(PackEvent e, List<string> who) => MonthlyPackEvent(g, e, who, ref broughtIn);

        // Fired events first, once their day has come.
        foreach (var queued in pack.Fired.Where(f => f.Day <= g.Day).ToList())
        {
            List<string>? cast;
            if (queued.Event.People.Count > 0) cast = Cast(queued.Event);
            else
            {
                var plan = CastScripted(g, queued.PeopleIds, sittingOut);
                var picked = plan.People;
                // Scripted people were named but none can be cast, so the event is dropped instead
                // of kept for later.
                if (picked.Count == 0 && queued.PeopleIds.Count > 0) { pack.Fired.Remove(queued); continue; }

                cast = picked.Count == 0 ? Cast(queued.Event)
                    : plan.Ready ? picked.ToList() : null;
                if (cast != null && picked.Count > 0 && queued.Event.Gather.Length > 0)
                {
                    var at = queued.Event.At.Length > 0 ? NamedPlace(g, queued.Event.At) : null;
                    var gathered = GatherFree(g, GatherTeam(g, queued.Event.Gather, picked,
                        picked.Where(g.IsPlayer).ToList(), queued.Event.Except), id => !sittingOut.Contains(id), at?.Id);
                    // Gathered people are added to the cast without duplicates.
                    cast = cast.Union(gathered).ToList();
                }
            }
            if (cast == null) continue;

            Happen(queued.Event, cast);
            pack.Fired.Remove(queued);
        }

        // Due beat events; a missable one nobody can take part in passes by at its place.
        foreach (var beat in pack.Beats.Where(b => b.Event != null && b.Day <= g.Day && b.Requires.Count == 0)
                                       .OrderBy(b => b.Event.Missable ? 0 : 1).ToList())
        {
            var cast = Cast(beat.Event);
            if (cast != null) { Happen(beat.Event, cast); beat.Event = null; continue; }
            // Only missable beats with a place are narrated as having passed; the others wait for
            // a cast.
            if (!beat.Event.Missable || beat.Event.At.Length == 0) continue;

            if (NamedPlace(g, beat.Event.At) is { } place)
            {
                if (!beat.Event.Unseen)
                    Chronicle(g, $"{Prompts.Clip(beat.Event.Title.Length > 0 ? beat.Event.Title : "Something", 80)} "
                        + $"happened {(Secret(g, place) ? "somewhere" : $"at {place.Name}")}, with none of the main characters there.");
                beat.Event = null;
            }
        }
        // Beats whose parts have all been used are removed; this runs again in the morning steps.
        pack.Beats.RemoveAll(BeatDone);

        // Queued pack events, at most one per player at nightfall (at least one).
        var during = Math.Max(1, playersAtNightfall.Count);
        foreach (var line in pack.Events.ToList())
        {
            if (during == 0) break;

            var cast = Cast(line);
            if (cast == null) continue;

            Happen(line, cast);
            pack.Events.Remove(line);
            during--;
        }
    }

    /// <summary>Moves a reserved pack event into the fired list for the given day, or adds the people to one already fired that day.</summary>
    private static PackFiredEvent? FirePackEvent(GameState g, string id, List<string> peopleIds, int? day = null)
    {
        if (g.Pack is not { } pack) return null;
        var drawnUp = pack.ReservedEvents.FirstOrDefault(e => e.Id == id);
        if (drawnUp == null) return null;
        // A repeating event stays reserved so it can be fired again.
        if (!drawnUp.Repeat) pack.ReservedEvents.Remove(drawnUp);

        var on = day ?? g.Day;
        // Firing the same event twice on one day merges the people into one entry instead of
        // making a second.
        if (pack.Fired.FirstOrDefault(f => f.Id == id && f.Day == on) is { } already)
        {
            already.PeopleIds = already.PeopleIds.Union(peopleIds).ToList();
            return already;
        }
        var fired = new PackFiredEvent { Id = id, PeopleIds = peopleIds.ToList(), Day = on, Event = drawnUp };
        pack.Fired.Add(fired);
        return fired;
    }

    /// <summary>The user behind a pack handle, created from the matching candidate if there is none yet.</summary>
    private NpcUser? PackAuthor(GameState g, string handle) =>
        PackUser(g, handle)
        ?? (g.Candidates.FirstOrDefault(c => c.Handle == PackHandle(g, handle)) is { } candidate
            ? GetOrCreateUser(g, candidate.Handle, candidate.Name, candidate.Bio) : null);

    private static bool BeatDone(PackBeat b) =>
        b.Event == null && b.Post == null && b.Situation.Length == 0 && b.Trending.Count == 0 && b.Effects.Count == 0;

    private void PackMorning(GameState g)
    {
        if (g.Pack == null) return;
        // Arrivals are skipped in the lobby, while beat effects and words still run.
        if (!g.Lobby) PackArrivals(g);

        // Effects run before words, and requirements are checked inside the effects step, so beats
        // that clear their requirements this morning also publish their words.
        PackBeatEffects(g);
        PackBeatWords(g);
    }

    /// Due beats set the world's situation and trending tags and publish their posts.
    private void PackBeatWords(GameState g)
    {
        if (g.Pack is not { } pack) return;
        foreach (var beat in pack.Beats.Where(b => b.Day <= g.Day && b.Requires.Count == 0).ToList())
        {
            if (beat.Situation.Length > 0) g.World.Situation = beat.Situation;
            if (beat.Trending.Count > 0)
                g.World.Trending = CleanTags(beat.Trending.Concat(g.World.Trending)).Take(8).ToList();
            beat.Situation = "";
            beat.Trending = new List<string>();
            // A post whose handle is played by someone is dropped rather than posted for them.
            if (beat.Post is { } word && PlayedBy(g, word.Handle) != null) beat.Post = null;
            // Without an author the post stays on the beat for a later morning.
            if (beat.Post is { } wrote && PackAuthor(g, wrote.Handle) is { } author)
            {
                AddNpcPost(g, new GenPost { Handle = author.Handle, Name = author.Name,
                    Bio = author.Bio, Text = wrote.Text });
                beat.Post = null;
            }
        }
        pack.Beats.RemoveAll(BeatDone);
    }

    /// Due beat effects go to their running scenario, or to the pack's own effects when there is no such scenario.
    private void PackBeatEffects(GameState g)
    {
        if (g.Pack is not { } pack) return;
        PackBeatRequirements(g);

        foreach (var beat in pack.Beats.Where(b => b.Day <= g.Day && b.Effects.Count > 0 && b.Requires.Count == 0)
                                       .ToList())
        {
            var run = PackRun(g, beat.Scenario);
            if (run == null || !run.Started)
            {
                // No such scenario outside the lobby and the first day: the effects apply without one.
                if (PackRun(g, beat.Scenario) == null && !g.Lobby && (g.Day > 1 || g.Scenarios.Count == 0))
                {
                    PackAccessEffects(g, beat.Effects, null, null);
                    beat.Effects = new List<ScenarioEffect>();
                }
                continue;
            }
            if (!run.Over)
            {
                DeliverScenario(g, run, ScenarioEngine.Happen(run, beat.Effects, null, null, g.Day, _rng, World(g, run)));
            }
            else
            {
                // Once the scenario is over, every effect except story_dates is dropped.
                StoryDatesAfterTheStory(g, beat.Effects);
            }
            beat.Effects = new List<ScenarioEffect>();
        }
        pack.Beats.RemoveAll(BeatDone);
    }

    /// Due beats with requirements wait until their scenario meets them; a missable one that fails is dropped.
    private void PackBeatRequirements(GameState g)
    {
        if (g.Pack is not { } pack) return;
        foreach (var beat in pack.Beats.Where(b => b.Day <= g.Day && b.Requires.Count > 0).ToList())
        {
            var run = PackRun(g, beat.Scenario);
            if (run == null)
            {
                // No such scenario outside the lobby and the first day: the beat is dropped.
                if (!g.Lobby && (g.Day > 1 || g.Scenarios.Count == 0)) pack.Beats.Remove(beat);
                continue;
            }
            if (!run.Started) continue;
            if (ScenarioEngine.Holds(run, beat.Requires, null, null, g.Day, World(g, run)))
            {
                // Requirements are cleared once they hold, so the beat counts as ready from then
                // on.
                beat.Requires = new List<ScenarioCondition>();
            }
            else if (beat.Missable)
            {
                // A non-missable beat whose requirements fail waits and is checked again the next
                // morning.
                pack.Beats.Remove(beat);
            }
        }
    }

    /// <summary>The stats that the pack's choice conditions look back on, or null if there are none.</summary>
    private static List<string>? PackLookBack(GameState g) =>
        g.Pack is { } pack
        && pack.Events.Concat(pack.ReservedEvents).Concat(pack.Fired.Select(f => f.Event))
            .Concat(pack.Beats.Where(b => b.Event != null).Select(b => b.Event!))
            .SelectMany(e => SceneChoice.All(e.Choices)).SelectMany(c => c.Requires)
            .Where(c => c.Previous && c.Stat.Length > 0).Select(c => c.Stat).Distinct().ToList() is { Count: > 0 } stats
        ? stats : null;

    /// <summary>Of the effects landing after their scenario is over, only the story_dates ones still apply.</summary>
    private void StoryDatesAfterTheStory(GameState g, List<ScenarioEffect> effects) =>
        PackAccessEffects(g, effects.Where(e => e.Kind == "story_dates").ToList(), null, null);
}
