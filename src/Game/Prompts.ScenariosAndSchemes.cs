/*
 * Builds the text prompts the game sends to its AI for scenarios and schemes, reading from
 * GameState without changing it in the shown code. Scenario prompts cover what a person did or
 * knows that day, their threats, and writing in their voice. The design, review and repair prompts
 * share ScenarioFormat and ScenarioJson, so a designed scenario, its check and its correction all
 * use the same JSON shape. Scheme prompts frame a night's scene, the notes it is told with, an
 * untraceable rumour post, and NPC choices to start or drop a scheme. Many helpers return an empty
 * string when there is nothing to say, so callers can concatenate them without checks.
 */
using System.Text;
using System.Text.Json;

namespace Brinobex.Game;

/// <summary>
/// Prompt assembly. This is where the personalization logic lives: as the world grows,
/// the same FACTS (who follows whom, who's in whose circle, who's hostile) get packed
/// into prompts in different shapes depending on who is writing which message.
/// </summary>
public static partial class Prompts
{
    // ---------------------------------------------------------------------------
    // Scenario personalization: what the AI sees when a person acts
    // ---------------------------------------------------------------------------

    /// <summary>What the person was up to in the scenarios (still running or finished the previous day), with
    /// what they learned of - a clue, witnessing it, a report from a friend; their own acts count as theirs.</summary>
    public static string ScenarioDayBlock(GameState g, string personId, int day, EvidenceSheet ev = null)
    {
        // Keeps only scenarios the person is in, then only log entries from the given day that
        // they know of. Each entry is prefixed with the scenario's name and its text passed to
        // Clip with 180. TakeLast works on the flattened sequence across all scenarios, so with
        // two scenarios and a limit of 3, entries from the later scenario in g.Scenarios push out
        // earlier ones.
        var recent = g.Scenarios.Where(r => r.People.ContainsKey(personId))
            .SelectMany(r => r.Log.Where(l => l.Day == day && l.KnownTo(personId)).Select(l => $"[{r.Spec.Name}] {Clip(l.Text, 180)}"))
            .TakeLast(PlacesListed).ToList();
        // An empty string, not a header with no lines, tells the caller there was nothing that
        // day. When ev is null, ev?.Tag yields null and "- " + null + l is just "- " + l, so the
        // evidence tag is simply left out.
        return recent.Count == 0 ? "" : $"IN THE SCENARIO THAT DAY (what @{HandleOf(g, personId)} did or knows of, secret moves included - scenario moves count as real actions for their objectives):\n" +
               string.Join("\n", recent.Select(l => "- " + ev?.Tag("scenario", l) + l)) + "\n";
    }

    /// <summary>One threat as the rules give its whereabouts to its person (wildlife around you, a light-out
    /// curse: what's coming for them, where from, when, and how long they've got).</summary>
    private static string ThreatLine(ScenarioEngine.ScenarioThreat t)
    {
        // Only the exact outcome "leave" reads as leaving the world; every other outcome value
        // reads as being out of the scenario.
        var what = t.Outcome == "leave" ? "you leave Brinobex for good" : "you're out of the scenario";
        // Unknown operators fall to the default arm, so "<" and anything unexpected both read as
        // "falls below".
        var crosses = t.Op switch
        {
            ">=" => $"reaches {t.Limit}",
            ">" => $"goes over {t.Limit}",
            "<=" => $"falls to {t.Limit}",
            _ => $"falls below {t.Limit}"
        };
        // The ⚠ prefix appears only when Danger is set. Ways is joined with commas, so an empty
        // Ways leaves "(checked )" in the text.
        var state = $"{(t.Danger ? "⚠ " : "")}If your {t.Stat.Name} {crosses} " +
                    $"(checked {string.Join(", ", t.Ways)}), {what}. You're at {t.Now}";
        // Drift is given as a size and a direction, so PerDay -2 reads "goes down by 2". Zero
        // drift adds nothing.
        if (t.PerDay != 0) state += $", and it {(t.PerDay > 0 ? "goes up" : "goes down")} by {Math.Abs(t.PerDay)} every day by itself";
        // A missing or non-positive DaysLeft skips the countdown. The advice runs against the
        // operator: for ">=" or ">" the person must bring the stat down, for "<=" and "<" up.
        // Example: Op "<=", Limit 0, Now 3, PerDay -1, DaysLeft 3 gives "You're at 3, and it goes
        // down by 1 every day by itself: about 3 days left unless you bring it up."
        if (t.DaysLeft is { } left && left > 0)
            state += $": about {left} day{(left == 1 ? "" : "s")} left unless you bring it " + (t.Op is ">=" or ">" ? "down" : "up");
        return state + ".";
    }

    /// <summary>An NPC writing as themselves (or, with a player given, a post for one of the player's handles).</summary>
    public static string ScenarioWrite(GameState g, string fromId, string? toId, string instruction)
    {
        // The world state goes first, then who is writing, then scenario context, then the
        // request. The JSON instruction stays last.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        // An NPC gets a first-person identity with personality and memories. If the id is not an
        // NPC, it is tried as a player, and the model writes on the player's behalf. If it is
        // neither, no identity line is written at all.
        if (g.Users.TryGetValue(fromId, out var me))
        {
            b.AppendLine($"You are @{me.Handle} ({me.Name}). Bio: {me.Bio}\nPersonality: {me.Personality}");
            // Only the most recent memories are kept, up to More(5) of them, and the line is
            // omitted when there are none.
            if (me.Memories.Count > 0) b.AppendLine("Things you remember: " + string.Join("; ", me.Memories.TakeLast(More(5))));
        }
        else if (g.PlayerById(fromId) is { } pl)
            b.AppendLine($"You write for @{pl.Handle} ({pl.Name}). Bio: {pl.Bio}. Write it the way they would, briefly.");
        // Adds what the writer can see of the scenario for fromId, so the message can refer to
        // scenario events.
        b.Append(ScenarioBlock(g, fromId));
        // A null toId means a public post with a 280-character cap. Otherwise it is a short
        // private message to that handle. In both cases the instruction is passed to Clip with
        // 400.
        b.AppendLine(toId == null
            ? "Write a public post (under 280 characters): " + Clip(instruction, 400)
            : $"Write a private message to @{HandleOf(g, toId)} (1-3 sentences): " + Clip(instruction, 400));
        // The caller expects a JSON object with a single text field.
        b.AppendLine("Return JSON with: text.");
        return b.ToString();
    }

    // ---------------------------------------------------------------------------
    // Scenario designer: turning a player's description into a script it can run
    // ---------------------------------------------------------------------------

    /// <summary>The full format a designed scenario must follow. Kept in one place so the designer and the checker read the same.</summary>
    public static string ScenarioFormat => $$"""
        THE FORMAT:
        - id (short, lowercase), name, summary (1-2 sentences), rules (the rules in plain words: everyone, players and characters, reads only this), notes (optional: background for the storyteller AI alone, how things work in this world, never shown to players), menuLabel + menuIcon (its menu entry, e.g. "Case file" 🔍; empty = its name), cast (how many people should take part from the start; 0 = whoever is there; 4-6 for games of hidden roles), availability (optional: when people can be acted on - [{handle, weekdays: [1-7, Monday = 1], from, to (dates like 2009-07-20), note}]; a side character on Sundays only, a shop in the summer).
        panels (optional: extra menu pages, e.g. a Shop or a Battle - [{id, label, icon, description, requires (conditions on the person: the page and its actions are only there for them while these hold, e.g. only while they have the in_battle status)}]; an action or stat with panel = its id is shown there instead of on the main page; the rules see everything wherever it's shown).
        sideCharacters (optional: handles of side characters who take part as people to act on - a friend to spend time with, a shopkeeper: they can be targets, have the stats, pair stats and statuses, but never act, get no role and don't count as still in).
        lateRole (optional: the role id anyone who joins after it has started gets, e.g. a bystander, so latecomers don't swell a side; empty = the same count-0 role as everyone else).
        fullCircles (optional, true/false: while it runs, people in a player's circle play as full main characters, with as many turns as anyone, night events and milestones of their own; use it when allies must be suspects or full players, e.g. hidden roles; default false: circle members are lighter allies).
        - roles (optional): {id, name, description (told to the holder), team (roles on a team win together), teamName (what the team is called when it wins, e.g. "The Town Watch"; optional), count (how many get it; 0 = everyone else - the first role with count 0 and who "anyone" is everyone else's - there must be one; other count-0 roles are only ever given by set_role), secret (true = only the holder knows), knowsTeam (holders know their teammates), who (anyone|players|characters), refill (count > 0 only; default true; false = once someone has had it, nobody joining later gets it, e.g. a successor promoted away isn't replaced), unaware (true = the holder isn't told it either, e.g. a sleeper agent, until a reveal_role to self), unlisted (true = nobody knows its holders take part until their role is found out), cover (optional: another role's id shown instead to whoever doesn't know it, e.g. civilian), home (optional: one of the scenario's places, where people with it live)}.
        - stats: the scenario's own numbers for everyone: {id, name, panel (optional: which panel shows it), initial, min, max, visibility (public: everyone sees all | private: only your own | hidden: only the rules), pair (true = one number for each pair of people instead of one each: what each has toward each other person, e.g. owes, trusts, allied; only in actions with a target: on the actor it's theirs toward the target, on the target theirs toward the actor; private = seen by the two of them), shared (optional: team = one number each team holds together, e.g. a guild's gold - a change to one is a change to all of them and a latecomer has the team's; everyone = one number for all, e.g. the town's alarm; not for pair stats)}.
          The game's own numbers can be used anywhere a stat is: game.followers, game.reputation (players), game.relationship (how one person feels about the other: a character toward a player, or toward another character), game.actions_left (actions left today), game.xp, game.stat_points, and the stats game.charisma, game.wit, game.empathy, game.influence, game.resilience (1-40) - these can be changed; game.level, game.day, game.weekday (1 = Monday .. 7 = Sunday), game.monthday (1-31), game.month (1-12), game.year, game.date (e.g. 20090407; 0 in a world without dates), game.milestones (goals completed), game.goal_progress (0-100) - read only.
        - places (optional): places the rules name, in a world with maps of places people move between: {id (how rules name it, e.g. vault), name (e.g. "The Old Vault"), map (optional: the map it's on), description, home (true = people can live there), private (true = a secret place: posts there don't say where and only people there see what happens; usually false), locked (true = nobody can go in until an unlock effect opens it to them; usually false), openTo (with locked: who may go in from the start - handles, "players", or "role:" + a role id, e.g. "role:guard")}. - spots (optional, usually empty): places that move with the story, e.g. the current palace: {id (how rules name it, e.g. palace; not a place's id), name, place (the place id it starts at; empty = nowhere yet), perPerson (true = everyone has their own, e.g. each captive's cell: a rule naming it means the target's, else the actor's, else the person it's about; cell.actor / cell.target / cell.self says whose; set_spot moves the spot of who it's on)}. A rule names a spot wherever it names a place and it means wherever the spot is now; set_spot moves it. Use them with a condition's at, the move effect, an event's at and a role's home (where people with it live). A menu panel whose requires has an at only shows while someone is there. People elsewhere are told where such moves are, so a move may well need a place.
        - statuses (optional): things that can be true about someone, which rules give, take away and check: {id, text (how it reads, e.g. "has the vault key"), icon (one emoji, e.g. 🔑), visibility (private: default, only they know | public: everyone knows | hidden: nobody, not even they - only the rules check it, e.g. which way a story branched), locked (true = only the rules give or take it away; the story never can), only (handles: only these people can ever have it, e.g. a curse only @frank can carry; empty = anyone), fades (true = wears off by itself after a few days)}. Statuses also show in the story: scenes, posts and messages are written with them in mind.
        - actions: {id, label (button text), icon (one emoji), description, panel (optional: which panel shows it), roles (role ids allowed; empty = everyone), target (none|other|anyone), place (where players also get its button: "profile" and/or "post" = under the target's posts; empty = profile), secret (true = nobody learns who did it), announce (said when done, to everyone - or only to the actor if secret; may be empty), perDay, perTargetPerDay, total (limits; 0 = none), every / perTargetEvery (cooldowns in days: once every N days, or on the same person; 0 = none), usesAction (costs a player one of their daily actions), critical (true = a move that must not be neglected, e.g. a daily vote or the killer's kill: characters make it first, ahead of anything else, whenever it's available), timing (now|dawn: dawn = happens at the start of the next day), priority (dawn actions only, optional: their order at dawn, lowest first; e.g. votes 0 before a kill 2), requires (conditions), effects}.
        - condition: {who (actor|target|self, or about everyone still in: anyone = someone passes the rest of the check, nobody = no one does, e.g. who nobody + role detective = no detective left; these work in once rules too), handle (optional: the person must be this one, e.g. "frank"; several separated by commas = one of them), notHandle (optional: the person must not be this one; several = none of them), side (optional: true = one of the scenario's side characters, false = not one - e.g. {who: target, side: false} keeps them off an accusation), stat + op (>= <= > < == != | top = has the most of everyone still in, no tie, and at least value) + value (previous: true = compare the value the stat had as the day began, e.g. {stat: rank, op: "<", value: 3, previous: true} with {stat: rank, op: ">=", value: 3} = it reached 3 today), and/or role (must have it), notRole (must not have it), status (must have it: a status id, or words any status of theirs contains), notStatus (must not have it), at (they must be at one of the scenario's places, by its id, or on the map it's on, or home = their own home, or target / actor = where that person is; several separated by commas = any of them, e.g. "school, home"; always holds in a world without places; empty = no check), notAt (must not be at any of them; empty = no check), canEnter / cannotEnter (they may / may not go into this place, a scenario place's id; see locked), everyDays (optional: the day itself, every so many days: holds on fromDay - default day 1 - or fromDate, e.g. 2009-05-06, and every everyDays days after; everyWeeks = the same in weeks; needs nobody, so it works in once rules), text (post triggers: the post contains these words)}.
        - effect: {kind, who (actor|target|both = the actor and the target|everyone|others = everyone still in but the actor), stat, value, scaleStat + scaleWho + scalePercent (adds scalePercent% of someone's stat to value, e.g. followers + 10x popularity), role, title, text, goal, status, handle, circle, mode, locked, write, to, chance (percent; 0 = always), oneRoll (true = with a chance on several people, one roll for all of them: all or none), icon (optional: one emoji shown where it lands - on a status it gives, in front of what it says, on a win or news, on an event's calendar entry), requires}. Kinds:
          add / set (a stat; negative add lowers it), eliminate (who is out of the scenario but stays in the world), reveal_role (to learns who's role), set_role, tell (just say text), win (the scenario is won now: by role's team if role is given, else by who; text = the announcement, {winner}; effects after it in the same rule don't happen);
          post (who posts text publicly; write=true: text is an instruction and the AI writes the post in their voice), dm (the actor privately messages who; write works too), event (tonight, everyone it's on lives through a scene: title, text = what happens to them; they each decide what to do; goal (optional) = what the scene decides for each of them, e.g. "they lift the key off the guard": it's judged for each person, then the success/failure triggers naming the event's title run; handle (optional) = people also there, e.g. "jory" - anyone not in the world yet arrives as it happens: that's how you meet someone; notes (optional) = hidden notes for the AI running the scene, what things are and how to read what happens (players never see them); rounds (0 unless needed; 2 or 3) = an extended scene, a back-and-forth (a fight, a chase): everyone responds that many times, seeing what came of each move; difficulty (0 unless you mean it; 1-20) = how hard the scene is to come through, hidden from the people in it: what they attempt is rolled against it ({{DifficultyBandsLine()}}); music (optional) = what plays while the scene is on screen: a built-in set's key (realworld, fantasy, cyberpunk, space, apocalypse, victorian, highschool, superheroes) or a setting pack's music file; in (optional) = days from now it happens instead of tonight, or on = a date like 2009-08-05 - put events with different in/on in success and failure rules to branch the story; calendar (optional) = also put it on the calendar under this title, calendarFor = them (default: only the people it's for see it) or everyone; at (optional) = the place it happens, one of the scenario's places: anyone else there sees it; unseen (true = with at, a secret scene: nobody else there or nearby sees it, and nobody hears of it); gather (optional) = whose circle comes too: actor, target, them (everyone it's on), players or a handle - all of it who are free are in the scene, and with at they all go there; or role:<id> / team:<id> = everyone holding that role, or on that team (only them, not their circles: a secret team stays secret); except (optional, a list) = who is never in the scene: handles, players, status:<id or words>, role:<id>, team:<id> (e.g. ["status:wounded"]); settle (with a goal; optional) = each (default: the success/failure rules run for each person), any (once for the scene, achieved if anyone achieved it) or all (once, only if everyone did); missable (true = on its night or not at all; default false: if nobody it's for is free that night, it waits for a later night)), move (who goes to at = one of the scenario's places, or home; free, whatever map it's on; nothing happens in a world without places; respectLock true = not into a locked place they can't enter), set_home (who - or handle, someone named, side characters too - lives at at from now on, waking there each morning: one of the scenario's places, a spot, or here = where they are now; nobody is moved now), unlock / lock (at = one of the scenario's places, needed: who may now go in / may no longer; circle = also everyone in that circle, handle = also that person; who everyone = the place itself, for all), set_spot (spot = one of the spots, at = the place it is at from now on, or several separated by commas to go round them in turn; about nobody, so who doesn't matter), story_dates (value 1 or 0: whether the story may add dates of its own to the calendar - 0 while a fixed story runs, 1 once it's over), give_status / remove_status (status = a status id, or text = a status in words; icon = an emoji to show with it), set_bio (text = their new profile bio, {bio} = the one they had, e.g. "{bio} Night Watch member."), lock_bio (they can't change their bio themselves until unlock_bio), unlock_bio, join_circle / leave_circle / release_circle (who - or handle, someone named, who may not be in the world yet - joins, leaves, or is released in circle = actor|target|players|a handle; join: locked = true keeps them there, undismissable and using no slot, until a release or leave; release: they stay as an ordinary member; mode = full|ally (release also default) = how they play from then on), make_full / make_ally (who or handle plays as a full main character / a helper from now on), arrive (handle = someone held back - or several, "mara, jory" - who arrive: a main character as one of the world's own, a side character on the timeline). handle may name several people in any of these, leave (who leaves Brinobex for good: characters stop acting; text = why), goal_objective (adds text as a step to who's current goal), goal_progress (value: progress on who's goal), complete_goal (who's goal is achieved now; it scores), new_goal (who's goal is replaced: title, text), trend (text = a hashtag that starts trending), story (text = news that changes what's going on in the world).
          to: who hears the text: everyone|actor|target|self|none (defaults: eliminate and leave everyone, reveal_role and tell actor, others none). In texts {actor} {target} {who} {other} (the other of the actor and the target, from who's side) {role} {stat} {value} {text} (the post, in post triggers) are filled in.
        - triggers: rules that run by themselves: {when (dawn: each new day | night: as night falls | post: whenever someone posts - they are the actor | circle: whenever someone brings someone into their circle - they are the actor, the one brought in is the target | success / failure: after a scene from an event with a goal, for each person in it who did / didn't achieve it - they are the actor, and whoever else was there (e.g. a side character named with handle) is the target; event = that event's title; reached: the moment someone's stat rises to value or past it, once each time - they are the actor, and for a pair stat whom it's toward is the target; stat, value: e.g. a friendship reaching rank 5 | level: whenever someone reaches a new level - they are the actor, game.level is the level reached), for (each: once per person still in, who is the "actor" | once: once in all), total (optional: how many times it may run in the whole game, for each person - or in all for a once rule; 1 = a one-time notice or a turn the story takes only once; 0 = no limit), priority (optional: order among the rules of that moment, lowest first; at dawn the dawn actions are ordered with them, e.g. count the votes at 1, between votes at 0 and a kill at 2), requires, effects}.
        - victory: {kind, stat, value, day, parityTeam, text ({winner}), storyDates (optional, true: once it's won, the story may add dates of its own to the calendar again; for a story that turned them off with story_dates 0)}. Kinds: none (never won, unless a win effect says so), highest (highest stat when day ends; ties play on), reaches (first to reach value in stat), last_team (the only team left; parityTeam also wins once it's at least as many as everyone else), last_person.
        - progression (optional; leave it all empty, false and 0 unless asked to change how levelling works): {stats (the game's stats under other names: list of {stat: charisma|wit|empathy|influence|resilience, name, description}), rulesXp (true = XP comes only from the rules: add game.xp), rulesStats (true = nobody spends stat points; the stats grow only by the rules, e.g. a level trigger adding game.wit), pointsPerLevel (0 = the usual 2, -1 = none, 1-5)}.
        - recruiting (optional; leave empty unless asked who may join circles): [{handles (who it's about; empty = anyone), never (true = they can't be asked into anyone's circle while it runs), requires (otherwise: they may be asked only while these hold - the one asking is the actor, the one asked is the target, e.g. actor status knighted, or anyone with stat gate_opened >= 1), text (why not, in their own terms, e.g. "Mara answers only to the Order.")}]. Only asking and recruiting are held to it; join_circle and the story are not.
        Everything a person may do must be an action. Secret roles stay secret unless an effect reveals them.
        """;

    /// <summary>
    /// With indented set, a fresh options object uses the System.Text.Json Web defaults (camelCase
    /// names, case-insensitive reading) plus indentation. Otherwise the shared ExampleOpts is used,
    /// as in DesignScenario and RepairScenario.
    /// </summary>
    public static string ScenarioJson(ScenarioSpec s, bool indented = false) => JsonSerializer.Serialize(s,
        indented ? new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true } : ExampleOpts);

    /// <summary>
    /// The prompt puts the format first, then a full worked example built from the built-in
    /// reputation scenario, then the theme (clipped at 300) and the player's request (clipped at
    /// 1500). The model's reply is expected as a scenario JSON object in that format.
    /// </summary>
    public static string DesignScenario(string description, string theme) => $"""
        {ScenarioFormat}

        AN EXAMPLE (a reputation game):
        {ScenarioJson(BuiltInScenarios.Reputation())}

        THE WORLD'S THEME: {Clip(theme, 300)}
        WHAT THE PLAYER WANTS: {Clip(description, 1500)}

        Design this scenario. Fit its names and texts to the world's theme. Return the scenario as JSON in the format above.
        """;

    /// <summary>
    /// Unlike design and repair, this prompt omits the format. It gives the model the game's own
    /// plain-language reading of the rules from ScenarioExplainer.Explain, one bullet per line, and
    /// asks only for the gaps between that reading and the request. The reply is a mismatches list
    /// that may be empty.
    /// </summary>
    public static string ReviewScenario(ScenarioSpec s, string description) => $"""
        WHAT THE PLAYER WANTS: {Clip(description, 1500)}

        WHAT THE RULES WRITTEN FOR IT ACTUALLY DO (worked out by the game from the rules, so this is exactly how they play):
        {string.Join("\n", ScenarioExplainer.Explain(s).Select(l => "- " + l))}

        Compare the two. List only real differences between what the player asked for and what the rules do: something they asked for that's missing or works differently (who can do it, to whom, when - at once or at night - what it costs, what happens to people, how it's won), or a rule that can never do its job (e.g. one meant to catch someone that excludes them). Things the player didn't mention are fine either way. Never suggest a change that goes against the player's words. If unsure, leave it out.
        Return JSON with: mismatches (each one short sentence: what differs from what the player asked, and the fix; empty if the rules do what they asked).
        """;

    /// <summary>
    /// The current scenario goes in compact JSON beside the format so the model can edit it and
    /// return it whole. Take keeps the first PlacesListed problems, so later ones wait for another
    /// pass.
    /// </summary>
    public static string RepairScenario(ScenarioSpec s, string description, IEnumerable<string> problems) => $"""
        {ScenarioFormat}

        WHAT THE PLAYER WANTS: {Clip(description, 1500)}

        YOUR SCENARIO:
        {ScenarioJson(s)}

        WHEN IT WAS CHECKED, TEST-PLAYED AND READ AGAINST WHAT THE PLAYER WANTS, THESE PROBLEMS CAME UP:
        {string.Join("\n", problems.Take(PlacesListed).Select(p => "- " + p))}

        Fix every problem, keeping what the player wants: if a note would go against the player's own words, the player's words win. Return the whole corrected scenario as JSON in the format above.
        """;

    /// <summary>What a scheme's person is out to accomplish, as it reads to them.</summary>
    private static string SchemeAim(GameState g, Scheme s)
    {
        // The kind is resolved first. An unknown kind returns the raw kind string, even for a
        // custom scheme.
        var kind = SchemeKinds.Of(s.Kind);
        if (kind == null) return s.Kind;
        // A custom scheme is always phrased as winning over someone not yet on the site, whatever
        // its kind. Their bio is clipped at 100.
        if (s.Custom != null)
            return $"find and win over {s.Custom.Name}, someone not yet on Brinobex ({Clip(s.Custom.Bio, 100)})";
        // Untargeted kinds name the leader rather than a target, for example "<kind name> @leader:
        // <blurb>".
        if (!kind.Targeted) return $"{kind.Name.ToLowerInvariant()} @{HandleOf(g, s.LeaderId)}: {kind.Blurb}";
        // Targeted kinds name the target by handle and display name, followed by the kind's blurb.
        return $"{kind.Name.ToLowerInvariant()} @{HandleOf(g, s.TargetId)} ({NameOf(g, s.TargetId)}): {kind.Blurb}";
    }

    /// <summary>The night a person lives through a scheme of theirs (or, with someone helping, one the two are carrying out together).</summary>
    public static string SchemeScene(GameState g, DayEvent scene, Scheme s)
    {
        // The prompt opens with the world state so the scene fits what is going on. Then comes the
        // secret framing of who is behind the scheme and who carries it out.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        // Solo schemes say the leader acts alone. Otherwise the agent's handle is named as the one
        // doing it.
        b.AppendLine($"A SCHEME, IN SECRET: @{HandleOf(g, s.LeaderId)} is out to {SchemeAim(g, s)}.{(s.Solo ? " They're doing it themself." : " @" + HandleOf(g, s.AgentId) + " is carrying it out for them.")}");
        // Progress is given as a word from SchemeKinds.ProgressWord rather than a number.
        b.AppendLine($"How far along it is: {SchemeKinds.ProgressWord(s.Progress)}.");
        // History appears only once there are at least two steps, and then at most the last three,
        // each clipped at 100. A scheme with one step gets no SO FAR line.
        if (s.Steps.Count > 1) b.AppendLine("SO FAR: " + string.Join(" ", s.Steps.TakeLast(3).Select(x => $"Day {x.Day}: {Clip(x.Text, 100)}")));
        b.AppendLine("THERE (they each decide what they do):");
        // Each participant of the scene gets a description block from SceneMember, in the scene's
        // own order.
        foreach (var id in scene.ParticipantIds) b.Append(SceneMember(g, id));
        // This is a three-way choice on the target. A known non-winover target is stated as absent
        // and unaware. The else branch repeats the custom and empty-target checks, so it only
        // matches "winover" with a target, who is named as the one being won over. Custom schemes
        // or an empty TargetId get no target line.
        if (s.Custom == null && s.Kind != "winover" && s.TargetId.Length > 0)
            b.AppendLine($"THE TARGET (not there, and must not learn of this tonight): @{HandleOf(g, s.TargetId)} ({NameOf(g, s.TargetId)}).");
        else if (s.Custom == null && s.TargetId.Length > 0)
            b.AppendLine($"WHO THEY'RE WINNING OVER (not there tonight): @{HandleOf(g, s.TargetId)} ({NameOf(g, s.TargetId)}).");
        b.AppendLine();
        b.AppendLine("Write ONE specific moment tonight that puts the scheme to the test: a chance to push it on, a witness who might talk, someone asking awkward questions, a lead that could go either way, a risk that could blow it open. Name people by @handle, set it vividly, and end where each of them must decide what to do. Don't decide what they do or how it ends.");
        // The opposition field is requested only when g.NightPushback is on. The JSON list
        // therefore changes shape with that setting, and the parser must accept both.
        b.AppendLine("Return JSON with: title (short), description (3-5 sentences), involvedHandles (anyone else there who's part of the moment; never the target)" + (g.NightPushback ? ", opposition (hidden from everyone in it: 1-2 sentences on what or who stands in the way tonight and what they will do or want, whatever the people in it try (a rival's agenda, a guard who won't be moved, a crowd that turns, bad timing, a lie that's waiting to be found out). It's decided now, before anyone acts, and it should make the night winnable but not free)" : "") + ".");
        return b.ToString();
    }

    /// <summary>The hidden notes a scheme scene is told with (and, with someone helping, the third-person framing).</summary>
    public static string SchemeNotes(GameState g, Scheme s) =>
        $"A SECRET SCHEME: @{HandleOf(g, s.LeaderId)}{(s.Solo ? "" : " and @" + HandleOf(g, s.AgentId))} {(s.Solo ? "is" : "are")} working to {SchemeAim(g, s)}. " +
        (s.Custom == null && s.Kind != "winover" && s.TargetId.Length > 0 ? $"@{HandleOf(g, s.TargetId)} is not there and does not learn of it tonight; nobody there tells them. " : "") +
        "Judge whether they move the scheme forward without giving it away; the game decides what that does to the scheme.";

    /// <summary>The word that went round, with nobody traced to it.</summary>
    public static string SchemeTrace(GameState g, Scheme s)
    {
        // The same world-state opening as the other scene prompts, followed only by the target.
        // The leader and agent are never named here, so the prompt itself holds nothing that could
        // trace the rumour back.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        b.AppendLine($"Damaging talk about @{HandleOf(g, s.TargetId)} ({NameOf(g, s.TargetId)}) has been going round, and it has stuck.");
        // The poster is meant to be a brand-new ordinary user, which is why the reply must carry a
        // handle, name and bio alongside the text.
        b.AppendLine("Write ONE post by an ordinary user of the site (not a main character, not anyone named above) passing the rumour on, in their own voice: gossip, a sneer, a worried aside. It must not say or hint who started it. Under 240 characters.");
        b.AppendLine("Return JSON with: handle (a new, ordinary-looking handle), name, bio (short), text.");
        return b.ToString();
    }

    /// <summary>The option of setting (or dropping) a scheme in tonight's schedule - NPCs only, and only when the
    /// setting is on and they're a known character they could actually recruit.</summary>
    public static string SchemeOption(GameState g, NpcUser u)
    {
        // Nothing is offered unless schemes are switched on and GameService.CanLeadSchemes allows
        // this NPC.
        if (!g.SchemesNow || !GameService.CanLeadSchemes(g, u.Id)) return "";
        // A leader may have only one running scheme, so an NPC already leading one is offered
        // nothing. DropSchemeOption covers that case instead.
        if (g.SchemeList.Any(s => s.Running && s.LeaderId == u.Id)) return "";
        // The whole circle is needed below for the agent wording, while agents is only the members
        // not already on a scheme.
        var circle = g.CircleOf(u.Id).ToList();
        var agents = circle.Where(m => !GameService.OnAScheme(g, m.Id)).ToList();
        // An NPC already on a scheme, by OnAScheme, can't do another itself. With no free circle
        // member either, there is no one to carry one out, so the option is withheld.
        if (GameService.OnAScheme(g, u.Id) && agents.Count == 0) return "";
        var b = new StringBuilder();
        // The agent wording depends on the whole circle, not on the free agents. An NPC whose
        // circle members are all busy is still told it may name an agent, and the list on the next
        // line is then missing.
        b.Append("- \"scheme\": set a secret scheme going, one at a time (schemeKind, target = who it's against or after: for winover, someone on the site who isn't in anyone's circle; " +
                 (circle.Count > 0 ? "agent = the handle of someone on your side to carry it out, or empty to do it yourself, which is harder and riskier" : "agent = empty: you do it yourself") +
                 "). Kinds: " + string.Join("; ", SchemeKinds.All.Select(k => $"\"{k.Key}\" ({k.Blurb})")) +
                 ". It runs over several days and nights: the game decides how it goes. It's harder against people who are well liked, better known than you, tough, or watched over; a loyal agent helps. A scheme that goes badly wrong can be traced back to you. Only when it truly serves your goal or your feelings about someone.");
        // Free agents are listed by handle. Where the member holds a position toward this leader,
        // its name is added in lower case, for example "@jory (<position>)".
        if (agents.Count > 0) b.Append(" Who could carry one out: " + string.Join(", ", agents.Select(m => "@" + m.Handle + (m.Positions.TryGetValue(u.Id, out var p) ? " (" + SchemeKinds.PositionName(p).ToLowerInvariant() + ")" : ""))) + ".");
        // Bars are kept only while still in force: UntilDay must be after today, so a bar ending
        // today no longer shows. Bars of unknown kinds are dropped, duplicate kind-and-target
        // pairs collapse, and at most six are listed.
        var sours = g.SchemeBars.Where(b => b.LeaderId == u.Id && b.UntilDay > g.Day && SchemeKinds.Of(b.Kind) != null).Select(b => $"{b.Kind} on @{HandleOf(g, b.TargetId)}").Distinct().Take(6).ToList();
        // Barred pairs are listed as closed to the NPC, with the reason given as a scheme that
        // went wrong before.
        if (sours.Count > 0) b.Append(" Not open to you now (it went wrong before): " + string.Join(", ", sours) + ".");
        return b.AppendLine().ToString();
    }

    /// <summary>The option of ending a scheme one of theirs is in the middle of - a free choice each night, with its
    /// own setback if it's called off early. Empty when there's nothing to call off.</summary>
    public static string DropSchemeOption(GameState g, NpcUser u)
    {
        // Only the first running scheme this NPC leads is considered. SchemeOption allows just
        // one, so there is normally at most one.
        var r = g.SchemeList.FirstOrDefault(s => s.Running && s.LeaderId == u.Id);
        if (r == null) return "";
        // The setback text comes from GameService.CallOffCost. An empty string means no setback,
        // and the "if you do" clause is left out.
        var cost = GameService.CallOffCost(g, r);
        // The option is phrased as free alongside the night's other choices and defaults to false
        // in the model's reply. The trailing newline matches the line SchemeOption ends with, so
        // the two can be appended one after the other.
        return $"Also free: call off your scheme to {SchemeAim(g, r)} (dropScheme: true){(cost.Length > 0 ? "; if you do, " + cost : "")}. " +
               "Only when it no longer serves you or has become too risky; usually false.\n";
    }
}
