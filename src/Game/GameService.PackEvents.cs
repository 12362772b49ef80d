namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Picks the cast for pack event <paramref name="ev"/> tonight. Returns <c>null</c> when the party can't come together.
    /// </summary>
    /// <remarks>
    /// The event's people are matched by position. Each is a handle, <c>player</c> or <c>anyone</c>.
    /// A handle fills its own slot. <c>player</c> and <c>anyone</c> are filled from the players still
    /// around at nightfall, with those at the event's place coming first. When no player is left,
    /// <c>anyone</c> falls back to a free main character. <paramref name="broughtIn"/> is set when a
    /// held-back character is brought in, for the scene opener to resync the scenario people.
    /// </remarks>
    private List<string>? PackEventCast(GameState g, Brinobex.Game.Packs.PackEvent ev,
        List<string> playersAtNightfall, ISet<string> sittingOut, ref bool broughtIn)
    {
        // Free: still in tonight, and not yet claimed by another scene.
        bool Free(string id) => InTonight(g, id, sittingOut) && !ClaimedTonight(g, id, null);
        // Candidates are only free players from nightfall who are not excluded; both the
        // player/anyone slots and the lone-lead fallback draw from this list.
        List<string> candidates = [.. playersAtNightfall.Where(Free).Where(id => !Excluded(g, id, ev.Except))];
        List<string> who = [];
        List<string> inIt = [];
        Place? place = ev.At.Length > 0 ? NamedPlace(g, ev.At) : null;
        List<string>? there = place is not null ? PeopleAt(g, place.Id).Where(Free).Where(id => !Excluded(g, id, ev.Except)).ToList() : null;
        string?[] slots = new string?[ev.People.Count];
        // Named handles are placed first so the player and anyone slots below cannot take someone
        // a handle needs.
        for (int i = 0; i < ev.People.Count; i++)
        {
            string h = ev.People[i];
            if (h == "player" || h == "anyone") continue;
            // Held back: a plain NPC waits until the story lets him back, and is brought in by name below.
            if (PlayedBy(g, h) is null && PackUser(g, h) is null && IsHeldBack(g, h)) inIt.Add(h);
            else
            {
                // A handle played by a player counts only if that player was around at nightfall;
                // a handle for a pack NPC needs that NPC free. Either way one person never fills
                // two slots.
                string? id = PlayedBy(g, h) is Player pp ? (playersAtNightfall.Contains(pp.Id) && Free(pp.Id) && !slots.Contains(pp.Id) ? pp.Id : null)
                                                         : PackUser(g, h) is NpcUser n && Free(n.Id) && !slots.Contains(n.Id) ? n.Id : null;
                // A named person who can't come makes the whole party fail rather than run short.
                if (id is null) return null;
                slots[i] = id;
            }
        }
        for (int i = 0; i < ev.People.Count; i++)
        {
            string h = ev.People[i];
            if (h != "player" && h != "anyone") continue;
            List<string> open = [.. candidates.Where(pid => !slots.Contains(pid))];
            // Players at the event's place come first; the Concat repeats the whole open list so
            // anyone free elsewhere still qualifies when nobody is there.
            string? id = open.Where(pid => there is null || there.Contains(pid)).Concat(open).FirstOrDefault();
            if (id is null && h == "anyone") // no player left for this slot, so a main character covers it.
            {
                // If a player still in tonight and not excluded is only busy elsewhere, the slot
                // waits for players rather than handing it to a main character, so the whole event
                // is skipped.
                if (g.Players.Values.Any(pl => InTonight(g, pl.Id, sittingOut) && !Excluded(g, pl.Id, ev.Except) && !slots.Contains(pl.Id) && !Free(pl.Id))) return null;
                // The random order means repeated nights don't always pick the same main
                // character; those at the place are still tried first.
                List<string> cands = [.. g.MainCharacters.Select(c => c.Id).Where(c => Free(c) && !Excluded(g, c, ev.Except) && !slots.Contains(c)).OrderBy(_ => _rng.Next())];
                id = cands.FirstOrDefault(c => there is null || there.Contains(c)) ?? cands.FirstOrDefault();
            }
            if (id is null) return null;
            slots[i] = id;
        }
        who.AddRange(slots.OfType<string>());
        // Held-back NPCs join after all slots are filled, so they never take a slot position;
        // broughtIn tells the scene opener to resync scenario people.
        foreach (string h in inIt)
        {
            if (Named(g, h, "meet") is not NpcUser u) return null;
            who.Add(u.Id);
            broughtIn = true;
        }
        int most = 0;
        if (ev.Gather.Length > 0)
        {
            List<string> here = who.Where(g.IsPlayer).ToList();
            // With no player in the cast, the first free candidate stands in as the gathering
            // point for the team.
            if (here.Count == 0 && candidates.FirstOrDefault() is string p) here.Add(p);
            List<string> free = GatherFree(g, GatherTeam(g, ev.Gather, who, here, ev.Except), Free, place?.Id).Where(id => !who.Contains(id)).ToList();
            // This only cancels when nobody at all is in the cast; a cast with people keeps going
            // with no gathered extras.
            if (free.Count == 0 && who.Count == 0) return null; // named people, none free: the step cancels.
            who.AddRange(free);
            most = free.Count;
            there = there?.Where(id => !who.Contains(id)).ToList(); // whoever the gather brought in is one of its people, not also watching.
        }
        // An unseen event at a place has no onlookers, so the place's people are neither added nor
        // counted.
        if (ev.Unseen && ev.At.Length > 0) there = null;
        if (there is not null)
        {
            if (!ev.Watch) who.AddRange(there.Where(id => !who.Contains(id)));
            else if (who.Count == 0 && there.Count > 0) who.Add(there.FirstOrDefault(g.IsPlayer) ?? there[0]);
            // A cast made only of the place's watchers is rejected when the event has no people,
            // nobody watched and nothing was gathered.
            return who.Count > 0 && (there.Count > 0 || ev.People.Count > 0 || most > 0) ? who : null;
        }
        if (who.Count == 0)
        {
            // Players remain in tonight but all are busy, so the event waits instead of handing
            // the lead to a main character.
            if (candidates.Count == 0 && g.Players.Values.Any(pl => InTonight(g, pl.Id, sittingOut) && !Excluded(g, pl.Id, ev.Except))) return null;
            string? lead = candidates.FirstOrDefault(Free)
                        ?? g.MainCharacters.Select(c => c.Id).Where(c => Free(c) && !Excluded(g, c, ev.Except)).OrderBy(_ => _rng.Next()).FirstOrDefault(); // nobody else is free to be the lead: a main character steps in.
            if (lead is null) return null;
            who.Add(lead);
        }
        return who;
    }

    /// <summary>
    /// Opens the scene for pack event <paramref name="ev"/> with its cast <paramref name="who"/> and applies the event's effects.
    /// Scenario people are resynced first when someone was brought in, which clears <paramref name="broughtIn"/>.
    /// </summary>
    private void MonthlyPackEvent(GameState g, Brinobex.Game.Packs.PackEvent ev, List<string> who, ref bool broughtIn)
    {
        List<string> involved = [.. ev.Also.Select(h => Named(g, h, "meet")).OfType<NpcUser>().Where(u => !u.Left && !who.Contains(u.Id)).Select(u => u.Id).Distinct()];
        string FocusName(string id) => g.PlayerById(id)?.Name ?? g.Users.GetValueOrDefault(id)?.Name ?? "someone";
        string? focusId = ev.Focus.Length > 0 ? PlayedBy(g, ev.Focus)?.Id ?? PackUser(g, ev.Focus)?.Id ?? FindUser(g, ev.Focus)?.Id : null;
        // A focus who is neither in the cast nor involved is dropped so the text never names
        // someone absent.
        if (focusId is not null && !who.Contains(focusId) && !involved.Contains(focusId)) focusId = null;
        List<string> rest = [.. who.Where(id => id != focusId)];
        // With a focus, the name lists the others; if the focus is alone, it is just the focus.
        string name = string.Join(" and ", (focusId is not null && rest.Count > 0 ? rest : who).Select(FocusName)); // "Asha and Maya": a group, so "and" between them.
        string desc = ev.Description.Replace("{focus}", focusId is not null ? FocusName(focusId) : name).Replace("{name}", name).TrimEnd();
        foreach (string h in ev.People.Where(h => h != "player" && h != "anyone")) desc = desc.Replace("@" + h, "@" + PackHandle(g, h)); // a role/key name in "@Mark" reads as its handle.
        ScenarioRun? run = ev.Goal.Length > 0 && PackRun(g, ev.Scenario) is { Started: true, Over: false } active ? active : null; // the goal runs the scenario, and it ends when met.
        List<SceneChoice> ch = SceneChoice.Tidy(ev.Choices, Prompts.Clip, "", 1, LevelRules.Of(g).KeyOf);
        ScenarioRun? step = run ?? (ch.Count > 0 && PackRun(g, ev.Scenario) is { Started: true, Over: false } named ? named : null);

        if (involved.Count > 0 || broughtIn) { SyncScenarioPeople(g); broughtIn = false; }
        // A scene with choices gets one round; otherwise rounds are held between 1 and 3, e.g. 5
        // becomes 3.
        g.Scenes.Add(new() { Shared = true, Custom = true, Day = g.Day, Title = Prompts.Clip(ev.Title.Length > 0 ? ev.Title : desc, 80), Description = desc.EndsWith('?') || ch.Count > 0 ? desc : desc + " What do you do?", Goal = run is not null ? Prompts.Clip(ev.Goal, 300) : "", ScenarioId = step?.Spec.Id ?? "", EventName = run is not null && ev.Id.Length > 0 ? ev.Id : run is not null ? ev.Title : "", Music = ev.Music, Notes = ev.Notes, ParticipantIds = who, InvolvedUserIds = involved, Choices = ch, Rounds = ch.Count > 0 ? 1 : Math.Clamp(ev.Rounds, 1, DayEvent.MaxRounds), Difficulty = ev.Difficulty, PlaceId = ev.At.Length > 0 ? NamedPlace(g, ev.At)?.Id ?? "" : "", Settle = run is not null ? ev.Settle : "", Unseen = ev.Unseen && ev.At.Length > 0 });
        if (ev.Gather.Length > 0) GatherTo(g, g.Scenes[^1]);
        if (ev.Effects.Count > 0 && PackRun(g, ev.Scenario) is { Started: true, Over: false } live) // a step inside a running scenario conducts it, its effects against its cast.
        {
            // who[0] and who[1] are the event's first two cast members; the second is null for a
            // cast of one.
            DeliverScenario(g, live, ScenarioEngine.Happen(live, ev.Effects, who[0], who.Count > 1 ? who[1] : null, g.Day, _rng, World(g, live)));
            return;
        }
        if (ev.Effects.Count > 0 && PackRun(g, ev.Scenario) is null) // a step without a running scenario applies its own effects.
        {
            PackAccessEffects(g, ev.Effects, who[0], who.Count > 1 ? who[1] : null);
            return;
        }
        if (ev.Effects.Count > 0 && PackRun(g, ev.Scenario) is { Over: true }) StoryDatesAfterTheStory(g, ev.Effects);
    }
}
