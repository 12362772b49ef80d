/*
 * Builds the plain-text prompts that ask a language model to invent or answer on behalf of the
 * world's characters: what a milestone changes, new candidate characters, trending posts, replies
 * to invitations and join or help requests, promotions to main character, and a first DM after a
 * follow. Each method fills a StringBuilder from the GameState, usually opening with
 * WorldStateBlock, then the relevant people and history, then an instruction naming the JSON
 * fields to return. The methods read the state and change none of it; they share helpers of the
 * partial class such as Clip, HandleOf, InviteeBlock and NewPeopleRule. InviteeBlock is reused by
 * InviteResponses and PlanBlock, so its layout appears in both prompts.
 */
using System.Text;

namespace Brinobex.Game;

/// <summary>User prompts, pure functions of the game state.</summary>
public static partial class Prompts
{
    /// <summary>
    /// Builds the prompt for the aftermath of a milestone that ownerId reached on the given day.
    /// The wording changes depending on whether the owner is a player or an NPC.
    /// </summary>
    public static string MilestoneConsequences(GameState g, string ownerId, Milestone m, int day)
    {
        var b = new StringBuilder();
        var ownerIsPlayer = g.IsPlayer(ownerId);
        var who = OwnerWho(g, ownerId);
        // A player owner is written as "this player's". An NPC owner is written by handle, for
        // example "@kai's". The result fills the joiningCircle line.
        var genitive = ownerIsPlayer ? "this player's" : $"@{HandleOf(g, ownerId)}'s";
        // Stays null for player owners, and also when the id is missing from g.Users. All the
        // NPC-only parts below (main-character feelings, the "one may be their own" post,
        // ownerStoryline) depend on it being non-null.
        var character = ownerIsPlayer ? null : g.Users.GetValueOrDefault(ownerId);
        b.AppendLine($"WORLD: {g.World.Name}\nSETTING: {g.World.Setting}");
        b.Append(WorldStateBlock(g)); // named places + who's where right now - where the aftermath lands
        b.Append(MilestoneOwnerBlock(g, ownerId));
        if (character is not null)
        {
            // Lists every other main character with their feelings toward the NPC owner. The owner
            // is excluded so the list never describes how they feel about themselves.
            b.AppendLine($"MAIN CHARACTERS: the others in the story, and how each feels about @{character.Handle}:")
                .Append(string.Concat(g.MainCharacters
                    .Where(x => x.Id != ownerId)
                    .Select(x => MainCharacterLine(g, x, ownerId, character.Handle, "@" + character.Handle))));
        }
        b.Append(KnownUsers(g, 6)); // ordinary accounts
        b.AppendLine();
        // The false flag is passed through to MilestoneBlock, which decides how the milestone is
        // rendered.
        b.Append(MilestoneBlock(m, false));
        b.AppendLine($"{OwnerCaps(g, ownerId)} HAS ACHIEVED THIS MILESTONE: {m.Reason}");
        b.AppendLine($"DAY {day} (how it came about):");
        // Appends the owner's digest for the milestone day so the model can see how the win came
        // about. The last argument is null here.
        b.Append(DayDigest(g, ownerId, day, null));
        b.AppendLine();
        b.AppendLine($"This is a turning point: decide how the world changes as a result. Make it meaningful and consistent with what happened - it's {who}'s win, and it can shift power, open new conflicts and change what everyone is talking about. Return JSON with:");
        b.AppendLine("- summary: 2-3 sentences describing the aftermath");
        b.AppendLine("- worldName: the world's new name if it changes (e.g. a kingdom becomes a republic), otherwise empty");
        b.AppendLine("- setting: the UPDATED setting description (2 short paragraphs) if the setting itself changed (new rulers, places destroyed, new order...), otherwise empty");
        b.AppendLine("- situation: 2-3 sentences: what's happening now");
        // Reuses the shared dates rule but rewrites its "your situation update" wording to fit
        // this field. If that phrase is absent, the rule is appended unchanged.
        b.Append(SituationDatesRule(g).Replace("your situation update", "the new situation"));
        b.AppendLine("- trending: 5 hashtags without #");
        b.AppendLine($"- departures: main characters who LEAVE Brinobex because of this (died, exiled, quit in disgust, went into hiding...) - handle, reason, farewellPost (their last post, or empty if they can't post). Often empty; only when it follows from events. Never {who}.");
        b.Append(NewPeopleRule(g));
        b.AppendLine($"- newcomers: 0-2 new potential main characters who emerge because of this, for the players to meet later (handle, name, bio, personality, storyline, appearance, firstPost)");
        // The result decides which of the three joiningCircle instructions below is used. It only
        // matters when g.Recruiting is true.
        var circleOpen = GameService.MilestoneCircleOpen(g, ownerId);
        if (!g.Recruiting)
        {
            b.AppendLine("- joiningCircle: always empty"); // recruitment is turned off in this world
        }
        else if (circleOpen)
        {
            b.AppendLine($"- joiningCircle: 0-1 SPECIFIC characters who join {genitive} inner circle right away as a direct result - someone they hired, recruited, rescued, allied with, or who takes the place of someone who left (same fields as newcomers). Only when the milestone's outcome implies it.");
        }
        else
        {
            b.AppendLine($"- joiningCircle: always empty ({who} has no circle of their own)");
        }
        b.AppendLine($"- relationshipChanges: main characters (not {who}) whose feelings about {who} change because of this (handle, delta -20..20, reason)");
        // The optional clause lets the NPC owner react to their own win. A player owner gets no
        // such clause, and the trailing "Never a player" keeps players from being voiced.
        b.AppendLine($"- posts: 2-4 posts from people reacting to the news (handle, name, bio, text{PostPlaceField(g)})" + (character is not null ? $"; one may be @{character.Handle}'s own" : "") + ". Never a player.");
        // A player owner has no storyline to update, so the field is fixed as empty.
        b.AppendLine(character is not null ? $"- ownerStoryline: @{character.Handle}'s updated storyline (1-2 sentences) now that this happened, or empty if it hasn't changed" : "- ownerStoryline: empty");
        b.AppendLine("- factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. Don't duplicate an existing fact. Usually this list is empty. (Canon that now holds for the people involved; often empty.)");
        // The property pattern matches only a non-null, non-empty value. An unset variable and an
        // empty string both leave the prompt unchanged.
        if (Environment.GetEnvironmentVariable("CHIRP_FORCE_DRAMA") is { Length: > 0 })
        {
            // Asks for a forced departure, a new name and a new setting. The joiningCircle demand
            // is included only when circleOpen is true.
            b.AppendLine($"(For this turning point: include exactly one departure of a main character, {(circleOpen ? "exactly one joiningCircle character, " : "")}a new worldName and an updated setting.)");
        }
        return b.ToString();
    }

    /// <summary>
    /// Asks for count new candidate main characters. With a player, it shows their own view of the
    /// world; without one (me null), it falls back to a one-line summary of each main character.
    /// </summary>
    public static string Newcomers(GameState g, Player? me, int count)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        if (me is not null)
        {
            b.Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me)).Append(MainCharactersBlock(g, me));
        }
        else
        {
            // Storylines are clipped to 100 characters so a long cast stays compact.
            b.AppendLine($"MAIN CHARACTERS: " + string.Join("; ", g.MainCharacters.Select(m => $"@{m.Handle} ({m.Name}): {Clip(m.Storyline, 100)}")));
        }
        // Collects names from existing users and pending candidates and drops repeats. Only the
        // first 60 in that order are listed, so a larger world leaves some names out.
        var taken = g.Users.Values.Select(u => u.Name).Concat(g.Candidates.Select(c => c.Name)).Distinct().Take(60).ToList();
        b.AppendLine("NAMES ALREADY IN THE WORLD (create different people): " + string.Join(", ", taken));
        // When me is null, the null-conditional gives a null int?, the comparison is false, and
        // the block is skipped.
        if (me?.DismissedCandidates.Count > 0)
        {
            // Only the 12 most recently added dismissed candidates are shown, so older ones can
            // come back.
            b.AppendLine("THE PLAYER WASN'T INTERESTED IN THESE (don't bring them back; try different kinds of people): " + string.Join(" | ", me.DismissedCandidates.TakeLast(12)));
        }
        b.AppendLine();
        // count appears twice, in the request and in the required array size, so the model is held
        // to the same number.
        b.AppendLine(
            $"The player has met everyone notable so far. Create {count} NEW potential main characters who are just entering the player's orbit - " +
            "newcomers, people the current events have stirred up, or figures connected to the existing characters' storylines. " +
            $"The characters array must contain {count} items. Make them varied: at least one warm, one prickly or rival, one mysterious.");
        b.Append(NewPeopleRule(g));
        b.AppendLine("Each has: handle, name, bio (under 140 chars), personality (2 sentences), storyline (2 sentences: their arc/secret/goal, ideally tied to what's happening now), appearance (1 sentence, for their profile picture), firstPost (their first public post as they arrive, in character).");
        return b.ToString();
    }

    /// <summary>Fresh posts on a trend: a spread of ordinary users (plus a main character or two when the topic matches them).</summary>
    public static string TagPosts(GameState g, Player? me, string tag, int count, IEnumerable<Post> existing)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        // The list is materialised once so the count check and the join below read the same
        // snapshot.
        var main = g.MainCharacters.ToList();
        if (main.Count > 0)
        {
            b.AppendLine("MAIN CHARACTERS (one may post, in character, if the topic touches them): " + string.Join("; ", main.Select(m => $"@{m.Handle} ({m.Name}): {Clip(m.Personality, 90)}")));
        }
        // Shows eight known users and, for a player, their three recent posts, so the model can
        // reuse ordinary accounts and mention the player.
        b.Append(KnownUsers(g, 8)).Append(me is null ? "" : PlayerRecentPosts(g, me, 3));
        // existing is enumerated only here, so a lazy sequence is evaluated once.
        var have = existing.ToList();
        if (have.Count > 0)
        {
            b.AppendLine($"POSTS ALREADY USING #{tag} (don't repeat them; move the conversation on):");
            // Each earlier post is clipped to 160 characters and attributed by handle.
            foreach (var p in have) b.AppendLine($"@{HandleOf(g, p.AuthorId)}: {Clip(p.Said, 160)}");
        }
        b.AppendLine();
        // Without a player, the mention hint falls back to main characters, so the sentence never
        // names an absent player.
        b.AppendLine(
            $"#{tag} is trending. Write {count} NEW posts by DIFFERENT users talking about it right now - the posts array must contain {count} items. " +
            $"Every post must include #{tag}. Give a real spread: news, hot takes, jokes, rumours, eyewitness accounts, complaints, fans, skeptics; " +
            $"mostly ordinary users (reuse some existing ones), occasionally a main character. Tie them to what's happening in the world; " +
            (me is not null ? $"if the player (@{me.Handle}) has been involved in this topic, some may mention them." : "if a main character has been involved in this topic, some may mention them."));
        b.Append(NewPeopleRule(g));
        b.AppendLine($"Return JSON with: posts (each: handle, name, bio, text{PostPlaceField(g)}).");
        return b.ToString();
    }

    /// <summary>Everything an NPC knows about a private plan and the player that's inviting them - for their answer.</summary>
    public static string InviteeBlock(GameState g, Player me, NpcUser u)
    {
        var b = new StringBuilder();
        // Main characters are tagged inline, and they alone get the personality and storyline line
        // below.
        b.AppendLine($"- @{u.Handle} ({u.Name}){(u.IsMain ? " [main character]" : "")}. Bio: {Clip(u.Bio, 120)}");
        if (u.IsMain)
        {
            b.AppendLine($"  Personality: {u.Personality} Storyline: {Clip(u.Storyline, 160)}");
        }
        // Prints the raw relationship value next to its word form, for example a number followed
        // by its RelationshipWord, plus whether they follow the player.
        b.AppendLine($"  Feelings toward the player: {u.RelationshipWith(me.Id)} ({RelationshipWord(u.RelationshipWith(me.Id))}){(u.Follows(me.Id) ? ", follows them" : ", doesn't follow them")}.");
        // RecallFor may return null, so both null and empty skip the "Remembers" line.
        var recalls = u.RecallFor(me.Handle, 4);
        if (recalls is not null && recalls.Count > 0)
        {
            b.AppendLine("  Remembers: " + string.Join("; ", recalls));
        }
        if (u.Facts.Count > 0)
        {
            b.AppendLine("  Facts they hold: " + string.Join(" | ", u.Facts));
        }
        if (u.ExchangesWith(me.Handle).Count > 0)
        {
            b.AppendLine("  Public exchanges: " + string.Join(" / ", u.ExchangesWith(me.Handle).TakeLast(2).Select(x => Clip(x, 160))));
        }
        // dm keeps its value for the stranger check below. It is null when no conversation exists.
        if (me.Dms.TryGetValue(u.Id, out var dm) && dm.Messages.Count > 0)
        {
            b.AppendLine("  Recent DMs: " + string.Join(" / ", dm.Messages.TakeLast(3).Select(m => (m.FromPlayer ? "player: " : "them: ") + Clip(m.Said, 100))));
        }
        // The stranger line needs all three to be empty: memories about the player (MemoriesAbout,
        // not the four RecallFor lines), public exchanges, and DMs. The pattern dm?.Messages is
        // not { Count: > 0 } is true both when dm is null and when it has no messages.
        if (u.MemoriesAbout(me.Handle).Count == 0 && u.ExchangesWith(me.Handle).Count == 0 && dm?.Messages is not { Count: > 0 })
        {
            b.AppendLine("  They barely know the player (a stranger, unless the player's reputation precedes them).");
        }
        // The main character's own goal: does this plan help or hurt it?
        if (u.IsMain)
        {
            // Only main characters have a milestone goal to weigh the plan against.
            b.Append(GoalBlock(g, u, "  Their own milestone (does this plan help or hurt it?)"));
        }
        return b.ToString();
    }

    /// <summary>
    /// Who answers a private plan and why, one DM reply each, kept in character. The plan
    /// may be tonight or later, at a named place.
    /// </summary>
    public static string InviteResponses(GameState g, Player me, DayEvent plan, List<NpcUser> invitees)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g)).Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me));
        b.AppendLine();
        // Any plan day at or before today is treated as tonight. For a later day, the gap is
        // spelled out, for example g.Day 5 and plan.Day 7 give "2 days", and plan.Day 6 gives "1
        // day".
        b.AppendLine(plan.Day <= g.Day
            ? $"The player is planning this for TONIGHT and has invited people by DM: \"{plan.Topic}\""
            : $"The player is planning this for {g.DayLong(plan.Day).ToUpperInvariant()}, {plan.Day - g.Day} day{(plan.Day - g.Day == 1 ? "" : "s")} from now (not tonight), and has invited people by DM: \"{plan.Topic}\"");
        // The returned text is appended straight after "It happens" with no separator, so an empty
        // result leaves the place line out completely.
        var place = GameService.AtPlace(g, plan);
        if (!string.IsNullOrEmpty(place))
        {
            b.AppendLine($"It happens{place}. Whoever comes goes there for the evening.");
        }
        b.AppendLine("INVITEES:");
        // Each invitee block is added in list order, and responses are asked for one per invitee.
        foreach (var u in invitees) b.Append(InviteeBlock(g, me, u));
        b.AppendLine();
        b.AppendLine(
            "Decide, for EACH invitee, honestly and in character, whether they accept. Consider what the plan is (is it appealing, risky, weird, romantic, boring, aligned with their goals or storyline?), how they feel about the player, and everything they know about them. Strangers and people who dislike the player usually decline unless the plan really tempts them; friends usually accept unless it clashes with who they are. Not everyone should say yes.");
        b.AppendLine("Return JSON with: responses (one per invitee: handle, accept (true/false), reply (their DM answer to the invitation, 1-2 sentences, in character; give a reason if declining)).");
        return b.ToString();
    }

    /// <summary>Who's going to tonight's plan: the organiser's own, or the player's.</summary>
    public static string PlanBlock(GameState g, Player me, DayEvent plan)
    {
        var b = new StringBuilder();
        // A missing OrganizerId, or an id not found in g.Users, makes this the player's own plan.
        var organizer = plan.OrganizerId is not null ? g.Users.GetValueOrDefault(plan.OrganizerId) : null;
        // The player counts as present at their own plan, or at an NPC's plan only if their invite
        // is Accepted == true.
        var playerCame = organizer is null || plan.Invites.Any(i => i.UserId == me.Id && i.Accepted == true);
        b.AppendLine(organizer is not null
            ? $"@{organizer.Handle}'S PLAN FOR TONIGHT: \"{plan.Topic}\" ({(playerCame ? "the player was invited and came" : "the player is not there")})"
            : $"THE PLAYER'S PLAN FOR TONIGHT: \"{plan.Topic}\"");

        // Looks each invite up in g.Users. Invites whose user no longer exists come back null and
        // are filtered out below.
        static NpcUser? Resolve(GameState g, EventInvite i) => g.Users.GetValueOrDefault(i.UserId);
        // Accepted is compared to true, so null (no answer) falls into the declined list together
        // with false.
        var attending = plan.Invites.Where(i => i.Accepted == true).Select(i => Resolve(g, i)).Where(u => u is not null).Cast<NpcUser>().ToList();
        var declined = plan.Invites.Where(i => i.Accepted != true).Select(i => Resolve(g, i)).Where(u => u is not null).Cast<NpcUser>().ToList();
        if (organizer is not null)
        {
            // The NPC organiser is put at the front so the "organiser first" heading stays true.
            attending.Insert(0, organizer); // the organiser is always there, first
        }
        if (attending.Count > 0)
        {
            b.AppendLine(organizer is not null ? "ATTENDING (the organiser first):" : "ATTENDING:");
            foreach (var u in attending) b.Append(InviteeBlock(g, me, u));
        }
        else
        {
            // This branch is reached only for the player's own plan, because an NPC organiser
            // always makes attending non-empty. The text then depends on whether anyone was
            // invited at all.
            b.AppendLine(plan.Invites.Count > 0 ? "Nobody accepted the invitation - the player goes alone." : "The player is doing this alone.");
        }
        if (declined.Count > 0)
        {
            // Lists people who declined and people who never answered together, by handle only,
            // because they may still appear.
            b.AppendLine("DECLINED / NO ANSWER (could still turn up unexpectedly, rarely): " + string.Join(", ", declined.Select(u => "@" + u.Handle)));
        }
        return b.ToString();
    }

    /// <summary>Build a main character from the player's own name and description.</summary>
    public static string CustomCharacter(GameState g, string name, string description) =>
        WorldStateBlock(g) + 
        $"The player wants to add a new main character to this world.\nNAME: {name}\nPLAYER'S DESCRIPTION: {description}\n" +
        $"The name is the player's choice and is fixed: return name exactly as \"{name.Trim()}\" and write about them under that name. " +
        "Flesh them out to fit the world. Return JSON: { character: { handle, name, bio (under 140 chars), personality (2 sentences), storyline (2 sentences), appearance (1 sentence) } }";

    /// <summary>An ordinary user's own post to their timeline.</summary>
    public static string SidePost(GameState g, NpcUser u)
    {
        // Asks an ordinary user for one post of their own, with their earlier voice and memories
        // shown.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        b.AppendLine($"You are @{u.Handle} ({u.Name}), an ordinary user. Bio: {u.Bio}");
        // Takes the last four of their posts in g.Posts order, each clipped to 140 characters, to
        // keep their voice steady without repeats.
        var mine = g.Posts.Where(p => p.AuthorId == u.Id).TakeLast(4).Select(p => Clip(p.Said, 140)).ToList();
        if (mine.Count > 0) b.AppendLine("YOUR PREVIOUS POSTS (keep your voice; don't repeat them): " + string.Join(" | ", mine));
        if (u.Memories.Count > 0) b.AppendLine("YOU REMEMBER: " + string.Join("; ", u.Memories.TakeLast(3)));
        // Adds six entries of the recent timeline so the post can respond to current events.
        b.Append(RecentTimeline(g, 6));
        b.AppendLine();
        b.AppendLine("Write ONE new post for your timeline: your take on what's happening, your own life, a joke, a complaint, a rumour - whatever someone like you would post today. Return JSON with: text (under 280 chars).");
        return b.ToString();
    }

    /// <summary>Turn an ordinary user the player finds interesting into a full main character.</summary>
    public static string PromoteCharacter(GameState g, Player me, NpcUser u)
    {
        // Upgrades an ordinary user the player picked, showing the main characters from that
        // player's point of view.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g)).Append(MainCharactersBlock(g, me));
        b.AppendLine($"@{u.Handle} ({u.Name}) has been an ordinary user. Bio: {u.Bio}");
        // Shows up to eight posts and five memories, more than SidePost uses, so the new profile
        // matches their full history.
        var mine = g.Posts.Where(p => p.AuthorId == u.Id).TakeLast(8).Select(p => Clip(p.Said, 140)).ToList();
        if (mine.Count > 0) b.AppendLine("THEIR POSTS SO FAR: " + string.Join(" | ", mine));
        if (u.Memories.Count > 0) b.AppendLine("THEY REMEMBER: " + string.Join("; ", u.Memories.TakeLast(5)));
        // Includes up to eight exchanges between this user and the player.
        b.Append(ExchangesBlock(u, me, 8));
        b.AppendLine();
        // This string is interpolated, so the JSON shape needs doubled braces to print as single
        // braces.
        b.AppendLine($"The player finds them interesting and is bringing them into the story as a MAIN CHARACTER. Flesh them out, staying consistent with everything above (keep their name, handle and voice). Return JSON: {{ character: {{ handle, name, bio (under 140 chars), personality (2 sentences), storyline (2 sentences: an arc/secret/goal that fits what's happening), appearance (1 sentence) }} }}");
        return b.ToString();
    }

    /// <summary>Turn an ordinary user into a main character on another main character's say-so.</summary>
    public static string RecruitCharacter(GameState g, NpcUser leader, NpcUser u)
    {
        // Like PromoteCharacter, but a main-character leader brings the user in, so there is no
        // player point of view. The pair's DMs are shown in place of the player exchanges.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g)); // the world and who's where
        // All main characters are listed, the leader included.
        b.AppendLine("MAIN CHARACTERS: " + string.Join("; ", g.MainCharacters.Select(x => $"@{x.Handle} ({x.Name}): {Clip(x.Storyline, 100)}")));
        b.AppendLine($"@{u.Handle} ({u.Name}) has been an ordinary user. Bio: {u.Bio}");
        var mine = g.Posts.Where(p => p.AuthorId == u.Id).TakeLast(8).Select(p => Clip(p.Said, 140)).ToList();
        if (mine.Count > 0) b.AppendLine("THEIR POSTS SO FAR: " + string.Join(" | ", mine));
        if (u.Memories.Count > 0) b.AppendLine("THEY REMEMBER: " + string.Join("; ", u.Memories.TakeLast(5)));
        // Their latest DM conversations with the leader.
        foreach (var c in CharacterDms.CharacterConversations(g, u.Id, leader.Id).TakeLast(3))
            b.AppendLine($"THEIR DMs WITH @{leader.Handle} ON DAY {c.Day}: " + string.Join(" / ", c.Lines.Select(l => "@" + HandleOf(g, l.UserId) + ": " + Clip(l.Text, 100))));
        b.AppendLine();
        // The last part is a plain string, so its JSON braces are single.
        b.AppendLine($"@{leader.Handle} ({leader.Name}, a main character: {Clip(leader.Storyline, 160)}) is bringing them into their inner circle, so they become a MAIN CHARACTER. " +
                     $"Flesh them out, staying consistent with everything above (keep their name, handle and voice); their own ambitions may or may not line up with @{leader.Handle}'s. " +
                     "Return JSON: { character: { handle, name, bio (under 140 chars), personality (2 sentences), storyline (2 sentences: an arc/secret/goal that fits what's happening), appearance (1 sentence) } }");
        return b.ToString();
    }

    /// <summary>
    /// Their answer when the player asks to join their circle: accept or decline, as a DM,
    /// staying true to who they are and how they feel about the player.
    ///
    /// <paramref name="u"/> is the character who holds these facts - characters who aren't in
    /// g.Users (a login a player is playing) pass null and speak from the given handle/name/
    /// standing alone.
    /// </summary>
    public static string JoinAnswer(GameState g, Player me, string handle, string name, string bio, string personality, string storyline, NpcUser? u, bool accept, string standing)
    {
        // The decision is made before this call through the accept argument, and standing comes
        // from the caller. The model only writes the DM wording and is told not to change the
        // decision.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        b.AppendLine($"You are @{handle} ({name}). Bio: {bio}\nPersonality: {personality}\nYour storyline: {storyline}");
        // Without an NpcUser there are no facts, commitments, exchanges or memories to show, so
        // the speaker relies on the handle, bio and standing alone.
        if (u is not null)
        {
            // int.MaxValue is passed as the limit for both the facts block and the commitments
            // block.
            b.Append(FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)", int.MaxValue))
             .Append(PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3))
             .Append(ExchangesBlock(u, me, 4));
            var recalls = u.MemoriesAbout(me.Handle).TakeLast(4).ToList();
            if (recalls.Count > 0) b.AppendLine("What you remember about @" + me.Handle + ": " + string.Join("; ", recalls));
        }
        // When u is null, an empty id is passed to ScenarioBlock.
        b.Append(ScenarioBlock(g, u?.Id ?? ""));
        b.AppendLine($"@{me.Handle} ({me.Name}; {Clip(me.Bio, 120)}) has just asked you, in a DM, to join their inner circle: to be one of the people " +
                     "close to them, on their side, helping with what they're after.");
        b.AppendLine($"HOW YOU SEE THEM: {standing}");
        b.AppendLine(accept ? "YOU'VE DECIDED: YES. You'll join them." : "YOU'VE DECIDED: NO, not now. (You might feel differently another time, if things change.)");
        b.AppendLine("Write your reply to them as a DM, 1-3 sentences, in your own voice and true to your personality. " +
                     "Give your real reason the way you'd put it (how you feel about them, whether they're worth being seen with, what you've heard about them), never numbers or follower counts. Don't change the decision.");
        b.AppendLine("Return JSON with: reply.");
        return b.ToString();
    }

    /// <summary>
    /// Their answer when the player asks them to help with a goal: accept and say concretely
    /// what they'll do, or decline as a DM, staying true to who they are and how they feel
    /// about the player.
    /// </summary>
    public static string HelpAnswer(GameState g, Player me, NpcUser u, string objective, string asked, bool accept, string standing)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        b.AppendLine($"You are @{u.Handle} ({u.Name}). Bio: {u.Bio}\nPersonality: {u.Personality}\nYour storyline: {u.Storyline}");
        b.Append(FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)", int.MaxValue))
         .Append(PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3))
         .Append(ExchangesBlock(u, me, 4));
        var recalls = u.MemoriesAbout(me.Handle).TakeLast(4).ToList();
        if (recalls.Count > 0) b.AppendLine("What you remember about @" + me.Handle + ": " + string.Join("; ", recalls));
        b.Append(ScenarioBlock(g, u.Id));
        // The objective is clipped to 200 characters and the player's own words to 400, so both
        // fit into the prompt.
        b.AppendLine($"@{me.Handle} ({me.Name}; {Clip(me.Bio, 120)}) has just asked you, in a DM, for your help with something they're working toward: \"{Clip(objective, 200)}\"");
        b.AppendLine($"THEIR WORDS: \"{Clip(asked, 400)}\"");
        b.AppendLine($"HOW YOU SEE THEM: {standing}");
        b.AppendLine(accept
            ? "YOU'VE DECIDED: YES. You'll help with it, and you mean it: say what you'll actually do (who you'll talk to, what you'll put your name to, what you'll bring), in a way that fits who you are."
            : "YOU'VE DECIDED: NO, not now. (You might feel differently another time, if things change.)");
        b.AppendLine("Write your reply to them as a DM, 1-3 sentences, in your own voice and true to your personality. " +
                     "Give your real reason the way you'd put it (how you feel about them, whether they're worth backing, what you've heard about them), never numbers or follower counts. Don't change the decision.");
        b.AppendLine("Return JSON with: reply.");
        return b.ToString();
    }

    /// <summary>The first meeting after the player follows a user they've been DMing: what they've talked about, plus a post.</summary>
    public static string Intro(GameState g, Player me, NpcUser u)
    {
        // Writes the NPC's first DM after the player follows them, together with a public post.
        // The prompt changes depending on whether the two already share any history.
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g))
         .Append(PlayerBlock(me, g))
         .Append(OtherPlayersBlock(g, me));
        b.AppendLine($"You are @{u.Handle} ({u.Name}). Personality: {u.Personality} Storyline: {u.Storyline}");
        // A missing DM thread gives an empty list through the null-conditional and the collection
        // expression.
        var tail = me.Dms.GetValueOrDefault(u.Id)?.Messages.TakeLast(6).ToList() ?? [];
        // Everything they already know about the player: facts, promises,
        // and what's been happening between them in public.
        var history = FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)", int.MaxValue)
            + PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3)
            + ExchangesBlock(u, me, 4)
            + PublicThreadsWith(g, me, u, 2, 30);
        // What they remember about the player, minus today's notes about the inner circle.
        var recalls = u.MemoriesAbout(me.Handle).Where(n => !n.StartsWith($"Day {g.Day}:") || !n.Contains("inner circle")).TakeLast(5).ToList();
        // Any DMs, history text or remaining memories make this a continuation instead of a first
        // meeting.
        if (tail.Count > 0 || history.Length > 0 || recalls.Count > 0)
        {
            b.AppendLine($"YOU ALREADY KNOW @{me.Handle} - this is not a first meeting. Pick up from where things stand between you:");
            if (recalls.Count > 0) b.AppendLine("What you remember about them: " + string.Join("; ", recalls));
            if (tail.Count > 0)
            {
                b.AppendLine("Your DMs so far (latest last):");
                // Lines are labelled by handle, and the NPC's own lines are marked "(you)" so the
                // speaker knows which side they are.
                foreach (var m in tail) b.AppendLine((m.FromPlayer ? "@" + me.Handle : "@" + u.Handle + " (you)") + ": " + Clip(m.Said, 160));
            }
            b.Append(history);
            b.AppendLine("You have just become part of their inner circle on Brinobex (you follow them). Return JSON with: dm (a direct message to them that fits your history, in character, 1-2 sentences), post (a public post of yours about your day or the current situation, in character).");
        }
        else
        {
            // With no shared history at all, the DM is written as a true first contact.
            b.AppendLine("You have just followed the player on Brinobex. Return JSON with: dm (your first direct message to them, in character, 1-2 sentences), post (a public post of yours about your day or the current situation, in character).");
        }
        return b.ToString();
    }
}
