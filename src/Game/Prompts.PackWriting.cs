/*
 * Builds the plain-text prompts sent to the language model, each one a context block followed by
 * instructions that end in "Return JSON with:" and the field names expected back. Scenes are
 * covered twice: SceneRound writes a middle round that must stay open, and SceneOutcome settles
 * the scene and asks for lasting changes. The pack-writing prompts all begin with PackContext, so
 * every request sees the same summary of the world. Night events and story beats share their
 * optional scene fields through PackSceneFields. Whereabouts feeds WhereLine, which adds
 * HereWithLine, to tell someone where they are and who is with them.
 */
using System.Text;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

/// <summary>The prompt texts all in one place, away from the provider plumbing.</summary>
public static partial class Prompts
{
    /// <summary>
    /// Prompt for one middle round of a multi-round scene: the model must answer what just happened
    /// and whether the scene is already over, without settling it; the final round goes through
    /// SceneOutcome instead.
    /// </summary>
    public static string SceneRound(GameState g, DayEvent scene)
    {
        var b = new StringBuilder(WorldStateBlock(g));
        b.Append(SceneWhere(g, scene));
        b.AppendLine("PEOPLE IN THIS SCENE:");
        foreach (var id in scene.ParticipantIds) b.Append(SceneMember(g, id));
        // Involved users who are not participants are listed after the participants so each person
        // appears once; they are described but get no intent line below, since that loop only
        // walks ParticipantIds.
        foreach (var id in scene.InvolvedUserIds.Where(id => !scene.ParticipantIds.Contains(id)))
            b.Append(SceneMember(g, id));
        b.AppendLine();
        // A planned scene is framed as someone's plan, naming the organizer, or the host when
        // OrganizerId is null; an unplanned one is just tonight's event.
        b.AppendLine(scene.Planned
            ? $"@{HandleOf(g, scene.OrganizerId ?? g.HostId)}'S PLAN FOR TONIGHT: \"{scene.Topic}\". {scene.Title}: {scene.Opening}"
            : "TONIGHT'S EVENT: " + scene.Title + ". " + scene.Opening);
        b.Append(EarlierRounds(g, scene));
        // Opposition, notes and goal are each left out entirely when their text is empty, and are
        // clipped (300, 800 and 300 characters) so one long field cannot swell the prompt.
        if (scene.Opposition.Length > 0)
            b.AppendLine($"WHAT STANDS IN THE WAY (decided before anyone acted; they don't know it): {Clip(scene.Opposition, 300)}");
        if (scene.Notes.Length > 0)
            b.AppendLine($"NOTES ON THIS SCENE (for you only: never quote them; they say how to read what happens): {Clip(scene.Notes, 800)}");
        if (scene.Goal.Length > 0)
            b.AppendLine($"WHAT THIS SCENE WILL DECIDE, at its end (not yet): {Clip(scene.Goal, 300)}");
        // Round and Rounds are shown together so the model knows how close the scene is to its
        // cap.
        b.AppendLine($"WHAT EACH OF THEM DOES NOW (round {scene.Round} of at most {scene.Rounds}):");
        foreach (var id in scene.ParticipantIds)
            b.AppendLine($"- @{HandleOf(g, id)}: \"{Clip(scene.Intents.GetValueOrDefault(id) ?? "lets the moment pass", 400)}\"");
        b.Append(RollsBlock(g, scene));
        b.AppendLine();
        // The attempts rule is only included when the game has NightPushback turned on.
        if (g.NightPushback) b.AppendLine(AttemptsRule);
        b.Append(DifficultyScale(g));
        b.AppendLine("This scene goes back and forth: write what comes of what they each just did - their moves collide, combine or fall short"
            + (scene.Opposition.Length > 0 ? ", and what stands in the way answers" : "")
            + " - and carry it to the NEXT moment, where each of them must decide again (the enemy strikes back, the bluff is called, a door gives way...). Don't end it: say what happens, not how it all turns out, and don't decide what anyone does next. Side characters act in character.");
        // The stats field is requested only when AsksStats says some roll still needs its stat
        // chosen, and the difficulty field is asked for the next moment, not the one just
        // resolved.
        b.AppendLine("Return JSON with: happened (3-5 sentences, naming people by @handle, ending on the new moment that needs a response), over (true only if the scene has clearly already reached its end - the fight is won or lost, everyone has left - so no one has anything left to respond to; usually false)"
            + (AsksStats(scene) ? ", stats (one per person in THE DICE marked \"whichever stat it is\": handle, stat - the one stat you read their attempt as)" : "")
            + DifficultyField(g, "the NEXT moment") + ".");
        return b.ToString();
    }

    /// <summary>One moment, acted out, with the outcome.</summary>
    public static string SceneOutcome(GameState g, DayEvent scene)
    {
        // Same context as SceneRound, but the model must end the scene and return per-person
        // outcomes, relationship and fact edits, and public fallout.
        var b = new StringBuilder(WorldStateBlock(g));
        b.Append(SceneWhere(g, scene));
        b.AppendLine("PEOPLE IN THIS SCENE:");
        foreach (var id in scene.ParticipantIds) b.Append(SceneMember(g, id));
        foreach (var id in scene.InvolvedUserIds.Where(id => !scene.ParticipantIds.Contains(id)))
            b.Append(SceneMember(g, id));
        b.AppendLine();
        b.AppendLine(scene.Planned
            ? $"@{HandleOf(g, scene.OrganizerId ?? g.HostId)}'S PLAN FOR TONIGHT: \"{scene.Topic}\". THE MOMENT: {scene.Title}. {scene.Opening}"
            : "TONIGHT'S EVENT: " + scene.Title + ". " + scene.Opening);
        b.Append(EarlierRounds(g, scene));
        if (scene.Opposition.Length > 0)
            b.AppendLine($"WHAT STANDS IN THE WAY (decided before anyone acted; they don't know it): {Clip(scene.Opposition, 300)}");
        if (scene.Notes.Length > 0)
            b.AppendLine($"NOTES ON THIS SCENE (for you only: never quote them; they say how to read what happens): {Clip(scene.Notes, 800)}");
        if (scene.Goal.Length > 0)
            b.AppendLine($"WHAT THIS SCENE DECIDES, for each of them separately (judge it honestly from what happens; the story's rules act on it): {Clip(scene.Goal, 300)}");
        // Past holds earlier rounds; when there are any, the intents are the last move of a longer
        // scene, and the extra line below makes the model weigh every round.
        b.AppendLine(scene.Past.Count > 0 ? "WHAT EACH OF THEM DOES NOW, at the end:" : "WHAT EACH OF THEM DOES:");
        foreach (var id in scene.ParticipantIds)
            b.AppendLine($"- @{HandleOf(g, id)}: \"{Clip(scene.Intents.GetValueOrDefault(id) ?? "lets the moment pass", 400)}\"");
        if (scene.Past.Count > 0)
            b.AppendLine("Settle the WHOLE scene, every round of it: the outcome and each person's outcome tell how it all ended, and appeal, achievement and feelings follow from everything they did, not just their last move.");
        b.Append(RollsBlock(g, scene));
        b.AppendLine();
        if (g.NightPushback) b.AppendLine(AttemptsRule);
        // With TrackProperties on, the consistency rule goes in here and the propertyChanges field
        // is requested further down; with it off, neither appears.
        if (g.TrackProperties) b.AppendLine(PropertyConsistency);
        b.AppendLine("Decide how it plays out for everyone, fairly and consistently: their choices collide, combine or cancel out"
            + (scene.Opposition.Length > 0 ? ", and meet what stands in the way, which acts as it was going to" : "")
            + ". Clever, kind or brave choices tend to go well; cruel, cowardly or absurd ones may backfire (or go hilariously viral). "
            + (scene.Rolls.Count > 0
                ? "How well each attempt comes off is the dice's to say, above; how it LOOKS (appeal) and whether they achieved what the scene decides are yours, in keeping with them. "
                : "Higher player stats tilt luck slightly in a player's favour. ")
            + "Side characters react in character. Return JSON with:");
        b.AppendLine("- outcome: 3-5 sentences, third person, naming people by @handle: what happened");
        // Appeal is bounded to -5..5, "achieved" is asked only when the scene has a goal, and
        // "stat" only for people whose roll left the stat open.
        b.AppendLine("- participants: one per person in WHAT EACH OF THEM DOES (handle, outcome: 2-3 sentences addressed to them as \"you\" - how it went for them, appeal: integer -5..5, how this affects their public image"
            + (scene.Goal.Length > 0 ? ", achieved: true or false, whether THEY achieved what this scene decides" : "")
            + (AsksStats(scene) ? ", stat: only for someone marked \"whichever stat it is\" in THE DICE, the one stat you read their attempt as (charisma, wit, empathy, influence or resilience)" : "")
            + ")");
        b.AppendLine("- relationshipChanges: main characters whose feelings toward someone else here changed, a player or another character (handle: the character, toward: the other's handle, delta -15..15, reason); may be empty");
        // Facts are edited by op and by the fact's shown number, so update and remove need the
        // index as the character's facts were listed in the prompt.
        b.AppendLine("- factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. Don't duplicate an existing fact. Usually this list is empty. (For main characters involved; big moments often create a lasting fact.)");
        if (g.TrackProperties)
            b.AppendLine($"- propertyChanges: what is now lastingly true about someone that will matter later - something they have or lost, owe, suffer from, or are known or wanted for (\"has the Neuro-Chip\", \"scorched, shaking hands\", \"owes the Syndicate a favour\", \"wanted by the Peacekeepers\"). Each: handle, op (\"add\"; or \"update\"/\"remove\" with index, the number shown for that person: remove it once it's no longer true - healed, lost, given away, paid off), index, text (a few words), icon (one emoji that fits it, e.g. 🔑 🩹 🚨 💸), fades (true for something that wears off by itself within a few days). Only what will matter later, usually none or one; may be empty. (Anyone in this scene.)");
        b.Append(NewPeopleRule(g));
        // An unseen scene has no witnesses, so posts, situation update and trending are requested
        // empty rather than left out, which keeps the JSON shape the same.
        if (scene.Unseen)
            b.AppendLine("- posts, situationUpdate, trending: leave empty. Nobody else saw this or knows it happened.");
        else
        {
            b.AppendLine("- posts: 1-3 posts from people (witnesses, gossips, or those involved) talking about it (handle, name, bio, text" + PostPlaceField(g) + "). Never a player.");
            b.AppendLine("- situationUpdate: 2-3 sentences on what's happening in the world now, if this changes it; otherwise empty");
            b.Append(SituationDatesRule(g));
            b.AppendLine("- trending: hashtags without # if the conversation shifts; otherwise empty");
        }
        // Follow-up scenes are offered only when StoryMayAddDate allows it, and are capped at one,
        // 1 to 14 days ahead.
        if (StoryMayAddDate(g))
            b.AppendLine("- followUps: USUALLY EMPTY. At most one, only when the people in this scene clearly agreed to meet again or something is plainly set for a later night (\"same place, Friday\", \"the rematch in three days\"): inDays (1-14), title (short), description (3-4 sentences setting that later scene, naming people by @handle, ending on a moment that needs a response), onCalendar (true if they'd note it down)");
        return b.ToString();
    }

    internal static string PackWriterHandle(string handle, string name) =>
        GameService.CleanHandle(handle.Length > 0 ? handle : name);

    /// <summary>Everything the pack says about the world, shared by all the writing prompts.</summary>
    public static string PackContext(SettingPack p)
    {
        // Each world field is written only if non-empty; the long ones (details, setting,
        // situation, lore) are clipped, and the short labels are written as they are.
        var sb = new System.Text.StringBuilder();
        var w = p.World;
        if (w.Theme.Length > 0) sb.Append($"THEME: {w.Theme}\n");
        if (w.Details.Length > 0) sb.Append($"AUTHOR'S NOTES: {Clip(w.Details, 600)}\n");
        if (w.Name.Length > 0) sb.Append($"WORLD: {w.Name}\n");
        if (w.Setting.Length > 0) sb.Append($"SETTING: {Clip(w.Setting, WorldTextLength)}\n");
        if (w.Tone.Length > 0) sb.Append($"TONE: {w.Tone}\n");
        if (w.Situation.Length > 0) sb.Append($"WHAT'S HAPPENING AT THE START: {Clip(w.Situation, 500)}\n");
        if (w.Lore.Length > 0) sb.Append($"LORE: {Clip(w.Lore, WorldTextLength)}\n");
        // All scenarios go on one line, separated by "; ", each summary clipped to 160 characters.
        if (p.Scenarios.Count > 0)
            sb.Append("SPECIAL RULES: " + string.Join("; ",
                p.Scenarios.Select(s => s.Name + ": " + Clip(s.Summary, 160))) + "\n");
        // Local helper that appends to the shared builder; it lists at most 30 characters, so with
        // 42 it writes 30 lines and then "(and 12 more)".
        void People(string label, List<PackCharacter> list)
        {
            if (list.Count == 0) return;
            sb.Append(label + ":\n");
            foreach (var c in list.Take(30))
                sb.Append($"- @{PackWriterHandle(c.Handle, c.Name)} ({c.Name}): {Clip(c.Bio, 140)}"
                    + (c.Storyline.Length > 0 ? " | Story: " + Clip(c.Storyline, 160) : "") + "\n");
            if (list.Count > 30) sb.Append($"(and {list.Count - 30} more)\n");
        }
        People("MAIN CHARACTERS", p.MainCharacters);
        People("SIDE CHARACTERS", p.SideCharacters);
        // If no field and no character produced any text, the prompt still gets a line telling the
        // model to invent freely.
        return sb.Length > 0 ? sb.ToString() : "The pack is empty so far: invent freely.\n";
    }

    /// <summary>
    /// Builds a WorldSetup from the pack, using the pack's name as the theme when the world has
    /// none, with Spectate always set.
    /// </summary>
    public static WorldSetup PackWorldSetup(SettingPack p) => new()
    {
        Theme = p.World.Theme.Length > 0 ? p.World.Theme : p.Name,
        Details = p.World.Details,
        Scenarios = p.Scenarios,
        Spectate = true
    };

    /// <summary>
    /// The raw string starts with a blank line, so the instructions sit apart from the context,
    /// which already ends in a newline.
    /// </summary>
    public static string PackLore(SettingPack p) =>
        PackContext(p) + """

            Write the world's LORE: what everyone who lives here knows. Named places (5-7), groups or factions (3-4), a little history, local customs and slang. About 150-250 words, as compact notes ("The Drowned Anchor: the tavern where deals are made."). Build on what's above; don't contradict it.
            Return JSON with: lore
            """;

    /// <summary>
    /// The main flag switches between goal-driven main characters and flavour side characters;
    /// asking for differences from "everyone above" relies on PackContext having listed them.
    /// </summary>
    public static string PackCharacters(SettingPack p, int count, bool main) =>
        PackContext(p) + $"""

            Invent {count} new {(main ? "MAIN characters: people with their own goals and secrets, who could befriend, help or clash with the player" : "SIDE characters: ordinary people of the timeline (shopkeepers, gossips, officials, rivals, fans...), each with a clear voice")}. Make them different from everyone above (no repeated names or roles) and tie them into the world and its people.
            Return JSON with: characters (each: handle, name, bio (under 140 chars), personality (2 sentences), storyline (2 sentences: their arc, secret or goal), appearance (1 sentence, for their picture), firstPost (what they post when they arrive))
            """;

    /// <summary>
    /// With a character given, the prompt carries their details and their existing milestone titles
    /// chained with " -&gt; " so the model continues that storyline; without one, it asks for
    /// standalone goals and lists the pack's existing titles to avoid repeats.
    /// </summary>
    public static string PackMilestones(SettingPack p, PackCharacter? who, int count) =>
        PackContext(p) + "\nMILESTONES " + (who != null
            ? $"for @{PackWriterHandle(who.Handle, who.Name)} ({who.Name}): {who.Bio} Personality: {who.Personality} Story: {who.Storyline}\n"
              + (who.Milestones.Count > 0 ? "Their storyline so far: " + string.Join(" -> ", who.Milestones.Select(m => m.Title)) + ". Continue it.\n" : "")
            : "that ANYONE could pursue (a player or a character): standalone goals that fit the world.\n"
              + (p.Milestones.Count > 0 ? "Already written (don't repeat): " + string.Join("; ", p.Milestones.Select(m => m.Title)) + "\n" : ""))
        + (who != null
            ? $"Write a storyline of {count} milestones, in order: each follows from the one before and the last is a satisfying payoff."
            : $"Write {count} milestones.")
        + " Each is something achievable through posting, messaging, making plans and choices at night, over a few in-game days.\nReturn JSON with: milestones (each: title (short), description (1-2 sentences), objectives (2-4 short, concrete steps))";

    /// <summary>
    /// Earlier night event titles are listed so the model doesn't repeat them, and the scene-field
    /// descriptions are added unprefixed.
    /// </summary>
    public static string PackNightEvents(SettingPack p, int count) =>
        PackContext(p) + (p.NightEvents.Count > 0
            ? "\nNIGHT EVENTS ALREADY WRITTEN (don't repeat): " + string.Join("; ", p.NightEvents.Select(e => e.Title)) + "\n"
            : "\n")
        + $"Write {count} NIGHT EVENTS: things that happen to someone in the evening, each ending in a situation where they must choose what to do. "
        + "Use {name} for the person it happens to. Some can involve particular characters above (list their handles in people; \"player\" for the player); most should be for anyone (people empty). Mix mysteries, social drama, opportunities and danger.\n"
        + PackSceneFields(p, "")
        + "Return JSON with: events (each: title (short), description (2-3 sentences), people (handles, or empty), at, gather"
        + (PackWriter.ScenePlaces(p).Count > 0 ? ", unseen)" : ")");

    /// <summary>
    /// Beats continue after the last planned day: with beats on days 3 and 5, new ones start at day
    /// 6; with none, they start at day 2.
    /// </summary>
    public static string PackBeats(SettingPack p, int count) =>
        PackContext(p)
        + (p.Beats.Count > 0
            ? "\nSTORY BEATS ALREADY PLANNED: " + string.Join("; ", p.Beats.Select(b => $"day {b.Day}: {Clip(b.Situation, 80)}")) + "\n"
            : "\n")
        + $"Plan {count} STORY BEATS from day {(p.Beats.Count > 0 ? p.Beats.Max(b => b.Day) + 1 : 2)} on: the world's own plot moving forward whatever the player does (spaced a day or more apart). "
        + "Each beat: day, situation (the new 'what's happening', 1-2 sentences), optionally a post that morning (postBy: a handle above, postText), and optionally an event that night for anyone (eventTitle, eventDescription ending in a choice; use {name} for the person).\n"
        + PackSceneFields(p, "event")
        + (PackWriter.ScenePlaces(p).Count > 0 ? "- eventMissable: true = with eventAt, it happens on its day or not at all; false (usual) = if nobody is free that night, it waits for a later one.\n" : "")
        + "Return JSON with: beats (each: day, situation, postBy, postText, eventTitle, eventDescription, eventAt, eventGather, eventMissable"
        + (PackWriter.ScenePlaces(p).Count > 0 ? ", eventUnseen)" : ")");

    /// <summary>
    /// Describes the optional scene fields, with names that can take a prefix: F("at") gives
    /// "eventAt" for prefix "event" and plain "at" for an empty prefix. The name must not be empty,
    /// because its first character is capitalised.
    /// </summary>
    public static string PackSceneFields(SettingPack p, string prefix)
    {
        string F(string name) => prefix.Length > 0 ? prefix + char.ToUpperInvariant(name[0]) + name[1..] : name;
        var places = PackWriter.ScenePlaces(p);
        var groups = PackWriter.Groups(p);
        // At most 24 places and PlacesListed groups are offered, so a large map or many groups
        // don't flood the prompt.
        return (places.Count > 0
                ? $"- {F("at")} (optional): where it happens, one of: {string.Join(", ", places.Take(24))}. Everyone there that night is in it. Empty = wherever its people are.\n"
                  + $"- {F("unseen")} (usually false): true = with {F("at")}, a secret scene: only its own people are in it, and nobody else there sees it.\n"
                : "")
            + $"- {F("gather")} (optional, usually empty): whose circle comes too - \"player\" (the player's friends), \"people\" (the circles of those in people)"
              + (groups.Count > 0 ? ", a group (" + string.Join(", ", groups.Take(PlacesListed)) + ")" : "") + " or a handle above.\n";
    }

    /// <summary>
    /// Posts must use handles PackContext already listed, so the opening timeline only names known
    /// people.
    /// </summary>
    public static string PackPosts(SettingPack p, int count) =>
        PackContext(p) + $"""

            Write the timeline's {count} OPENING POSTS: what the people above are posting as the game begins, reacting to what's happening and to each other. Only use the handles above. Short, in each person's own voice, some with #hashtags.
            Return JSON with: posts (each: handle, text)
            """;

    /// <summary>
    /// Existing relationships are listed as from-&gt;to pairs so the model suggests new pairs;
    /// values run from -100 to 100.
    /// </summary>
    public static string PackRelationships(SettingPack p, int count) =>
        PackContext(p) + (p.Relationships.Count > 0
            ? "\nALREADY SET: " + string.Join("; ", p.Relationships.Select(r => "@" + r.From + "->@" + r.To)) + "\n"
            : "\n")
        + $"""
            Suggest {count} RELATIONSHIPS between the people above that make for drama: rivalries, debts, old flames, loyalties, grudges. from and to are handles above (to may be "player" for how someone feels about the player). value is -100 (hatred) to 100 (devotion). note says why, in a few words.
            Return JSON with: relationships (each: from, to, value, note)
            """;

    /// <summary>
    /// The light flag flips both the palette and whether panels are darker or lighter than the
    /// page.
    /// </summary>
    public static string PackPalette(SettingPack p, bool light) =>
        PackContext(p) + $"""

            Choose a {(light ? "LIGHT" : "DARK")} colour palette for this world's app, as #rrggbb hex colours. background is the page, panel and panelRaised are cards (a little {(light ? "darker" : "lighter")} than the page), lines are borders, text must be easy to read on the background, mutedText is for secondary text (still readable), accent is for buttons and highlights (white text must be readable on it), accentLight is a lighter accent for links.
            Return JSON with: background, panel, panelRaised, lines, text, mutedText, accent, accentLight
            """;

    /// <summary>
    /// Lore gets its line only when present, and its newline is inside the condition so no blank
    /// line is left without it; each scenario summary goes on its own line, clipped to 300
    /// characters.
    /// </summary>
    public static string MapGen(GameState g, IEnumerable<string> scenarioSummaries) =>
        $"""
        WORLD: {g.World.Name}
        SETTING: {g.World.Setting}
        {(g.World.Lore.Length > 0 ? "WHAT EVERYONE KNOWS: " + Clip(g.World.Lore, WorldTextLength) + "\n" : "")}WHAT'S HAPPENING: {g.World.Situation}
        {string.Concat(scenarioSummaries.Select(s => "SPECIAL RULES THE WORLD IS PLAYED BY: " + Clip(s, 300) + "\n"))}
        Draw this world's MAPS for a game where people move around it. A map is one area (a district, a building, a ship deck, a forest); each map has PLACES people can be at (a café, the library, the bridge). Moving between places on the same map is free; going to another map takes time, so group places that belong together on one map.
        Return JSON with maps: 3 to 6 maps. The FIRST map is where most people live and spend their days. Each map has:
        - name, description (one sentence)
        - nobodyLivesHere: true for a map nobody could live on (a dungeon, a wilderness, a battlefield), otherwise false
        - places: 4 to 8 places, each with name (a proper name that fits the world, e.g. "The Gilded Kettle" not "tavern"), kind (one or two words: café, dorm, market...), description (one sentence), home (true for places people live in: houses, apartments, dorms, crew quarters; at least two homes in all, most of them on the first map)
        - linkedTo: names of the other maps you can go straight to from this one (every map must be reachable from the first).
        """;

    /// <summary>
    /// Returns an empty string when there is no map, the person has no position, or the place can't
    /// be found. The map name is added only when there is more than one map, e.g. "The Gilded
    /// Kettle (Harbour)".
    /// </summary>
    public static string Whereabouts(GameState g, string id)
    {
        var m = g.Map;
        if (m == null || !m.People.TryGetValue(id, out var w)) return "";
        var place = m.Place(w.PlaceId);
        if (place == null) return "";
        var area = m.MapOf(place.Id);
        return place.Name + (area != null && m.Maps.Count > 1 ? " (" + area.Name + ")" : "");
    }

    /// <summary>
    /// Empty whereabouts give an empty line, so callers can append the result without checking it
    /// first.
    /// </summary>
    public static string WhereLine(GameState g, string id)
    {
        var where = Whereabouts(g, id);
        return where.Length > 0 ? $"WHERE YOU ARE RIGHT NOW: {where}. Don't say you're anywhere else. {HereWithLine(g, id)}\n" : "";
    }

    public static string HereWithLine(GameState g, string id)
    {
        // GameService.HereWith picks who is here; the ids are turned into @handles, and an empty
        // list gives the "nobody you know" sentence.
        var around = GameService.HereWith(g, id).Select(x => "@" + HandleOf(g, x)).ToList();
        return around.Count > 0 ? $"Here with you: {string.Join(", ", around)}." : "Nobody you know is here right now.";
    }
}
