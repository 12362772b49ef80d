/*
 * Builds the instruction text for a character's turn and for a few smaller requests, and asks for
 * a JSON reply. CharacterTurn appends, in order, the world state, who the character is, memories,
 * relationships, messages, the numbered timeline, group chats, then the menu of actions and the
 * JSON field list. Several option blocks are first stored in variables, so their text and whether
 * it is empty both decide which JSON fields get listed. With scenarioDecision set, the text ends
 * after the context with the scenario decision instead of the menu. PictureRule, Condense,
 * DescribePicture and NewPeopleRule build shorter texts: the picture field wording, one part of an
 * overlong prompt to shorten, a request to describe an attached picture, and the names new people
 * must not reuse.
 */
using System.Text;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>
    /// A character's turn: write a post, reply, DM them, or do nothing.
    /// </summary>
    public static string CharacterTurn(GameState g, Player? me, NpcUser u, IReadOnlyList<Post> recent, bool canPlan, int turnsLeft,
        IReadOnlyList<GroupChat>? groups = null, IReadOnlyList<Post>? oldPosts = null, bool pictures = false, int movesLeftToday = 99,
        DayEvent? tonight = null, IReadOnlyList<NpcUser>? recruitable = null, int circleSlotsLeft = 0,
        IReadOnlyList<CharacterCandidate>? newFaces = null, bool scenarioDecision = false)
    {
        // Null lists become empty arrays so the later Count checks and loops need no null tests.
        groups ??= Array.Empty<GroupChat>();
        oldPosts ??= Array.Empty<Post>();
        var sb = new StringBuilder();
        // The world state comes first, before the character is told who they are.
        sb.Append(WorldStateBlock(g));
        sb.AppendLine($"You are @{u.Handle} ({u.Name}), one of the main characters of {g.World.Name}. Bio: {u.Bio}\nPersonality: {u.Personality}\nYour storyline: {u.Storyline}");
        // InRace decides the stance. A character outside the race is told they side with whoever
        // brought them close, which matches the circle wording in the player line further down.
        sb.AppendLine(g.InRace(u)
            ? "You have your own life, ambitions and agenda. You are nobody's sidekick: you act for your own reasons."
            : "You have your own life, opinions and agenda, and you act for your own reasons, though you're on the side of whoever brought you close (below).");
        sb.Append(InfluenceBlock(g, u.Id, u.FollowerCount));
        // A reputation of exactly 0 leaves the line out entirely.
        if (u.Reputation != 0) sb.AppendLine($"Your reputation: {u.Reputation} (-100 infamous .. 100 beloved). It moves with how your posts and nights land and what's said about you, and people weigh it when you ask something of them.");
        if (g.CharacterPostsJudged) sb.AppendLine("Your posts are judged by the crowd: one that lands wins you followers, one that falls flat or offends costs you some.");
        // The property pattern binds cp only when Progress is not null, so the level line needs
        // both race membership and progress.
        if (g.InRace(u) && u.Progress is { } cp) sb.AppendLine($"You're level {cp.Level}, in chapter {cp.Chapter} of your story (each milestone you complete starts a new chapter).");
        sb.Append(MilestoneTurnBlock(g, u)).Append(FocusBlock(g, u)).Append(RaceBlock(g, u.Id)).Append(ScenarioBlock(g, u.Id));
        // Kept in a variable because its length later decides whether goTo and planPlace are
        // listed among the JSON fields.
        var places = PlacesTurnBlock(g, u, turnsLeft);
        sb.Append(places);
        // When plans are still possible and no moves are left today, the character is warned here
        // in the context and reminded again near the end of the menu.
        if (canPlan && movesLeftToday <= 0) sb.AppendLine($"TONIGHT: you have no plans yet, and this is your last move of the day. Think about what tonight could do for {(g.InRace(u) ? "your milestone" : "the people you're helping")} before you choose.");
        var memories = u.Memories;
        // TakeLast keeps the newest memories, in their stored order. The same slice is reused
        // below to find what the character knows about each other main character.
        if (memories.Count > 0) sb.AppendLine("Things you remember: " + string.Join("; ", memories.TakeLast(More(6))));
        // Lasting facts: canon your character holds as true forever (preferences the player revealed, promises, agreements).
        sb.Append(FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)", int.MaxValue)).Append(PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3)).Append(OwnPropertiesBlock(g, u.Id)).Append(KnownPropertiesBlock(g, u, g.Players.Keys));
        // Each player gets their own exchanges block, not only the player passed in as me.
        foreach (var p in g.Players.Values) sb.Append(ExchangesBlock(u, p, More(5)));
        // The character's own life since they last spoke with the player: their memory of it.
        sb.Append(CharacterHistory.RecentLife(g, u, 3));
        // The general line about keeping one's word appears only when OpenPromises returns at
        // least one commitment.
        if (OpenPromises(u).Count > 0) sb.AppendLine("You're a person of your word (or not, if that's who you are): when the moment comes, act on your open commitments - or decide to break them, knowing people will remember.");

        sb.AppendLine("THE OTHER MAIN CHARACTERS IN YOUR WORLD:");
        foreach (var c in g.MainCharacters.Where(c => c.Id != u.Id))
        {
            // Facts come before memories in the concatenation, so when more than two entries
            // mention the handle, TakeLast(2) keeps the newest memories. The match is a
            // case-insensitive substring search for the handle.
            var theirFacts = u.Facts.Concat(memories.TakeLast(More(6))).Where(f => f.Contains(c.Handle, StringComparison.OrdinalIgnoreCase)).TakeLast(2).ToList();
            // The bio and personality are clipped to 90 and 80 characters so a large cast stays
            // short. The opinion and reading text follow directly and may each be empty.
            sb.AppendLine($"- @{c.Handle} ({c.Name}): {Clip(c.Bio, 90)} Seems: {Clip(c.Personality, 80)}{OpinionOf(u, c.Id, 1)}{GameService.ReadingLine(g, u, c.Id)}" + (theirFacts.Count > 0 ? " You know: " + string.Join(" | ", theirFacts) : ""));
        }
        // The relationship value is shown both as a word and as the raw number. The inner-circle
        // wording applies only to a character outside the race whose CircleOf holds this player.
        if (me != null) sb.AppendLine($"- @{me.Handle} ({me.Name}): {Clip(me.Bio, 90)} You feel {RelationshipWord(u.RelationshipWith(me.Id))} toward them ({u.RelationshipWith(me.Id)}).{GameService.ReadingLine(g, u, me.Id)} " + (!g.InRace(u) && u.CircleOf.Contains(me.Id) ? "They brought you into their inner circle: you're on their side, though you still think for yourself." : "They are just another main character to you - no more important than anyone else."));
        // Other players appear to the character as ordinary characters, through
        // OtherPlayersAsCharacters.
        sb.Append(OtherPlayersAsCharacters(g, me, u));

        // People they've brought close, known personally (their inner circle).
        var circle = u.Free ? g.CircleOf(u.Id).ToList() : new List<NpcUser>();
        // Their own calendar entries (dates and plans only they know about).
        var calendarLine = CalendarLine(g, u.Id);
        // A null or empty calendar line adds nothing.
        if (calendarLine != null && calendarLine.Length > 0) sb.AppendLine("YOUR OWN CALENDAR (dates only you know about): " + calendarLine);
        // The circle header is written only for a free character when circles are on. An empty
        // circle gets one of two texts, depending on whether recruiting is allowed.
        if (u.Free && !g.NoCircles) sb.AppendLine(circle.Count > 0
            ? "YOUR CIRCLE (people you brought close: they know you personally and you can lean on them, though they have agendas of their own): " + string.Join(", ", circle.Select(c => $"@{c.Handle} ({c.Name})"))
            : g.Recruiting
                ? "YOUR CIRCLE: nobody yet. Like anyone with ambitions here, you can bring people close."
                : "YOUR CIRCLE: nobody yet (only the story brings people into circles here).");
        if (g.InRace(u))
        {
            // The pattern { Count: > 0 } covers both a null result and an empty list.
            var leaders = GameService.LeadersOf(g, u);
            if (leaders is { Count: > 0 }) sb.AppendLine("YOU'RE IN THE INNER CIRCLE OF " + string.Join(" and ", leaders.Select(l => $"@{l.Handle} ({l.Name})")) + ": you know them personally and they brought you close. They matter to you, but you still act for your own reasons.");
        }
        sb.Append(CircleLoyaltyLines(g, u));
        sb.Append(SchemeLines(g, u));
        // Direct messages this character has with the player.
        foreach (var p in g.Players.Values)
        {
            // The thread is looked up in each player's DMs under this character's id. Empty
            // threads are skipped so no header is written without messages.
            if (p.Dms.TryGetValue(u.Id, out var thread) && thread.Messages.Count > 0)
            {
                sb.AppendLine($"YOUR RECENT DMs WITH @{p.Handle}:");
                // Each message is labelled from FromPlayer: the player's handle, or "you" for the
                // character.
                foreach (var m in thread.Messages.TakeLast(More(4))) sb.AppendLine((m.FromPlayer ? "@" + p.Handle : "you") + ": " + Clip(m.Said, 140));
            }
        }
        // Private messages this character has with other characters.
        foreach (var other in CharacterDms.CharacterThreadsOf(g, u.Id).Take(More(3)))
        {
            var thread = CharacterDms.CharacterThread(g, u.Id, other);
            // A thread whose last message was sent by this character is marked as awaiting a
            // reply. Together with the dm_character instruction, this tells the character not to
            // write twice in a row.
            var awaiting = thread.Count > 0 && thread[^1].senderId == u.Id;
            // HandleOf turns the other participant's id into a handle for the header.
            sb.AppendLine($"YOUR PRIVATE MESSAGES WITH @{HandleOf(g, other)}{(awaiting ? " (your last message is still unanswered: wait for their reply)" : "")}:");
            foreach (var m in thread.TakeLast(More(6)))
                sb.AppendLine($"  day {m.day} {(m.senderId == u.Id ? "you" : "@" + HandleOf(g, m.senderId))}: {Clip(m.text, 140)}");
        }
        var gone = GoneFromBrinobex(g);
        // Gone users are listed so the character does not try to message or invite them.
        if (gone.Count > 0) sb.AppendLine("GONE FROM BRINOBEX (they can't be messaged or invited any more): " + string.Join(", ", gone));

        sb.Append(KnownUsers(g, 6));
        if (g.World.Trending.Count > 0) sb.AppendLine("TRENDING NOW: " + string.Join(" ", g.World.Trending.Select(x => "#" + x)));

        // Their own recent posts, so they don't repeat themselves.
        var ownRecent = g.Posts.Where(p => p.AuthorId == u.Id).TakeLast(3).Select(p => Clip(p.Said, 100)).ToList();
        // Only the character's own last three posts, clipped to 100 characters, are shown.
        if (ownRecent.Count > 0) sb.AppendLine("YOUR LAST POSTS (don't repeat yourself): " + string.Join(" | ", ownRecent));

        // Post index by id, to show threads (who each post is answering).
        var byId = new Dictionary<string, Post>();
        // TryAdd keeps the first post seen with each id, so a repeated id does not throw and does
        // not overwrite.
        foreach (var p in g.Posts) byId.TryAdd(p.Id, p);
        sb.AppendLine("RECENT POSTS ON THE TIMELINE (people talking to or about you first - you can answer them; a post inside a thread shows the thread above it, oldest first):");
        // The posts are numbered from 1, and these numbers are what postNumber and the like list
        // in the reply refer to.
        for (int i = 0; i < recent.Count; i++)
        {
            // The like count appears only when it is above zero. N0 formats it with group
            // separators and no decimals, for example 12345 as 12,345.
            sb.AppendLine($"  {i + 1}. @{HandleOf(g, recent[i].AuthorId)}{PostAt(g, recent[i], " (at {0})")}{FormatTag(recent[i])}{(recent[i].Likes > 0 ? $" ({recent[i].Likes:N0} likes)" : "")}: {Clip(recent[i].Said, 160)}");
            // Up to five earlier posts in the thread are looked up through the byId index built
            // above.
            var threadAbove = ThreadAbove(g, recent[i], 5, byId);
            // The chain is joined with arrows in the order ThreadAbove returns it; an empty chain
            // writes nothing.
            if (threadAbove.Count > 0) sb.AppendLine("       in a thread, answering: " + string.Join(" → ", threadAbove.Select(p => $"@{HandleOf(g, p.AuthorId)}: \"{Clip(p.Said, 90)}\"")));
        }
        // What they remember from their own life that the crowd saw and then mostly forgot: the timeline's
        // old news. The memory is personal; the crowd forgets fast.
        {
            // This text gathers the character's own posts and the players' posts in the recent
            // list, and it goes to RecallBlock with only the timeline's entries (posts) kept.
            var sendingNow = string.Join(" ", recent.Where(p => p.AuthorId == u.Id || g.IsPlayer(p.AuthorId)).Select(p => p.Said));
            sb.Append(CharacterHistory.RecallBlock(g, u, sendingNow, More(4), e => e.Source != "post", null));
        }
        // The old posts are numbered from 1 for oldPostNumber. The "revisit" action is offered
        // only when this list is not empty.
        if (oldPosts.Count > 0)
        {
            sb.AppendLine("OLD POSTS PEOPLE STILL REMEMBER (big on their day, now mostly forgotten):");
            for (int i = 0; i < oldPosts.Count; i++)
                sb.AppendLine($"  {i + 1}. @{HandleOf(g, oldPosts[i].AuthorId)} on day {oldPosts[i].Day}{PostAt(g, oldPosts[i], " (at {0})")} ({oldPosts[i].Likes:N0} likes): {Clip(oldPosts[i].Said, 160)}");
        }
        // This takes the first character plan that lists this character among its invitees,
        // whoever created it.
        var myPlans = g.CharacterPlans.FirstOrDefault(p => p.Invites.Any(i => i.UserId == u.Id));
        if (myPlans != null) sb.AppendLine($"YOU ALREADY MADE PLANS FOR TONIGHT: \"{myPlans.Topic}\".");
        if (groups.Count > 0)
        {
            sb.AppendLine("YOUR GROUP CHATS:");
            // Groups are numbered from 1 for groupNumber. The group actions further down are
            // offered only when this list is not empty.
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var group = groups[gi];
                // The character's own id is left out of the member list.
                var names = group.CurrentIds.Where(id => id != u.Id).Select(id => "@" + HandleOf(g, id));
                // The owner marker tells the character whether it may invite or kick in this
                // group.
                sb.AppendLine($"  {gi + 1}. \"{group.Name}\"{(group.OwnerId == u.Id ? " (YOU run it: you can invite or kick)" : " (run by @" + HandleOf(g, group.OwnerId) + ")")} with {string.Join(", ", names)}");
                // Only messages visible to this character are shown. System messages get a dot
                // prefix and are not clipped; others show the author and are clipped to 120
                // characters.
                foreach (var m in group.VisibleTo(u.Id).TakeLast(More(3))) sb.AppendLine("     " + (m.System ? "· " + m.Said : "@" + HandleOf(g, m.AuthorId) + ": " + Clip(m.Said, 120)));
            }
        }
        // What they remember from their own group chats (they keep seeing them).
        sb.Append(GroupRecall(g, u, 4, groups));

        sb.AppendLine();
        // On a scenario decision the menu, the likes and the JSON field list are all skipped, and
        // the text ends with what ScenarioDecision appends.
        if (scenarioDecision)
        {
            // Only a scenario choice (or a vote) happens this evening: nothing else to do.
            sb.Append(ScenarioDecision(g, u.Id, null));
            return sb.ToString();
        }
        sb.AppendLine("INFLUENCE IS POWER HERE: followers are how you get heard, win allies and get your way, and everyone is competing for them. Grow yours your own way (bold posts, campaigns and hashtags, stunts, feuds, alliances, exposing rivals), and remember that what people say about you publicly can raise or sink you.");
        // Computed before the turn line, because whether it is empty changes that line's wording
        // about the SCENARIO.
        var scenarioTurn = ScenarioTurnBlock(g, u.Id, null);
        sb.AppendLine($"It's your turn (you have {turnsLeft} turn(s) left today). Choose the ONE action that does the most for YOUR goal and your story{(scenarioTurn.Length > 0 ? ", and for how you fare in this world's SCENARIO," : "")} right now. Be proactive and bold: recruit allies, start rumours or campaigns, confront or outmanoeuvre rivals, strike deals, reveal or keep secrets, stage events, take risks. Push the story somewhere new and unexpected rather than waiting for things to happen. You do NOT need to involve the player; most of the time you'll be dealing with other people.");
        sb.Append(scenarioTurn);
        // Kept because the JSON field list checks whether this text contains "scenarioFree".
        var movesElsewhere = MovesElsewhereBlock(g, u, turnsLeft, movesLeftToday);
        sb.Append(movesElsewhere);
        sb.AppendLine("- \"post\": a public post (text). Use hashtags when you want attention; set startTrend to a hashtag (without #) if you're deliberately launching or pushing a campaign or movement.");
        // The call-to-action option and the callKind and callTarget fields both depend on
        // g.CallsToAction, so they appear or disappear together.
        if (g.CallsToAction) sb.AppendLine("  A post may also be a CALL TO ACTION to your followers: set callKind to \"follow\" (follow someone), \"back\" (rally behind someone), \"oppose\" (turn on someone) or \"spread\" (share this), and callTarget to the @handle (for spread: a hashtag, or empty). Only when the post really asks that of people; how many answer comes from your following, your Influence and how well it lands, and a second call the same day draws fewer.");
        sb.AppendLine("- \"reply\": reply publicly to one of the RECENT POSTS (postNumber, text).");
        sb.AppendLine("- \"repost\": share one of the RECENT POSTS with your own followers (postNumber) - amplify an ally, spread news or a scandal, or put someone's words in front of everyone. It brings the post a new wave of attention and replies. text (optional): a short comment shown above it (\"Check out what this guy said!\"); the crowd judges it like a post. Leave it empty to repost as is.");
        // "revisit" needs oldPostNumber, so it is offered only when old posts were listed above.
        if (oldPosts.Count > 0)
            sb.AppendLine("- \"revisit\": dig up one of the OLD POSTS (oldPostNumber) and post about it again (text: your new comment, quoting it) - an old controversy someone hoped was forgotten, receipts, an \"I told you so\", or a favourite memory. It brings the old post a second wave of attention. Use it now and then, when the past is useful.");
        sb.AppendLine("- \"dm_character\": privately message another character or a user you know (target = their handle, text = your message: only yours, they answer in their own words, in their own time). Use it to scheme, ally, threaten, negotiate or confide. If your last message to someone is still unanswered, wait for them rather than writing again.");
        // dm_player exists only when a player is passed in as me.
        if (me != null) sb.AppendLine($"- \"dm_player\": privately message @{me.Handle} (text), only when THEY are the right person for what you need.");
        // A non-empty result adds objective to the JSON fields. Likewise a non-empty scheme option
        // adds schemeKind and agent.
        var askHelp = AskHelpOption(g, u);
        sb.Append(askHelp);
        var scheme = SchemeOption(g, u);
        sb.Append(scheme);
        sb.Append(PlanOption(g, u, canPlan, movesLeftToday, tonight));
        // newFaces is defaulted here because the recruit test and the candidate list below read
        // its Count.
        newFaces ??= Array.Empty<CharacterCandidate>();
        // The recruit option needs someone to recruit and at least one free circle slot. The
        // approach is free text when asking to join is on and the character already has a circle;
        // otherwise it is a short scripted exchange.
        if ((recruitable is { Count: > 0 }) || newFaces.Count > 0)
        {
            // The door: bring a main character (or someone new entirely) into their circle.
            if (circleSlotsLeft > 0) sb.AppendLine($"- \"recruit\": bring someone into YOUR CIRCLE (target = their handle; you have room for {circleSlotsLeft} more): an ally, a protégé, a hire, someone you need close. {(g.AskToJoin && g.CircleOf(u.Id).Any() ? "Write your approach in your own words (text): they decide for themselves, and may say no. If they agree, they become someone who matters in this story. " : "Write the approach as conversation (2-4 lines alternating between you and them). They become someone who matters in this story. ")}People you could bring in: {string.Join(", ", (recruitable ?? Array.Empty<NpcUser>()).Select(x => $"@{x.Handle} ({x.Name}{(x.IsMain ? ", main character" : "")})").Concat(newFaces.Select(c => $"@{c.Handle} ({c.Name}, new in town: {Clip(c.Bio, 80)})")))}.");
        }
        // "release" needs a non-empty circle, and it is offered only when recruiting is allowed.
        if (circle.Count > 0 && g.Recruiting) sb.AppendLine("- \"release\": let someone go from your circle (target = their handle, text: why) - a falling-out, a betrayal, or they've served their purpose.");
        sb.AppendLine("- \"create_group\": start a private group chat that you run (groupName, invite: 2-6 handles - characters and/or players, text: your opening message). Good for alliances, plots and cliques.");
        // The three group actions all need an existing group, since each takes a groupNumber.
        if (groups.Count > 0)
        {
            sb.AppendLine("- \"group_message\": write in one of YOUR GROUP CHATS (groupNumber, text) - rally, scheme, gossip, stir things up or answer people. Everyone in that group reads it.");
            sb.AppendLine("- \"group_invite\" / \"group_kick\": in a group YOU run, add or remove someone (groupNumber, target = their handle). Kicking is a statement.");
            sb.AppendLine("- \"group_leave\": walk out of one of your groups (groupNumber, text: an optional parting shot).");
        }
        // Travel is offered or left out by TravelOption, based on the turns left.
        sb.Append(TravelOption(g, u, turnsLeft));
        sb.AppendLine("- \"none\": lie low this turn.");
        // Likes are described as free and separate from the one chosen action; they use the
        // numbers of the RECENT POSTS.
        sb.AppendLine("Also, whatever you choose (free, it doesn't use your turn): like any RECENT POSTS you genuinely like (like: their numbers, 0-3 of them). Likes are statements too: allies back each other, rivals don't.");
        // The readSite field is listed only when there is at least one unread link.
        var unread = GameService.UnreadLinks(g, u, recent);
        sb.Append(ReadSiteOption(unread));
        // callOff and dropScheme are kept as text so their emptiness can decide whether callOff
        // and dropScheme are listed among the JSON fields.
        var callOff = CallOffOption(g, u);
        sb.Append(callOff);
        var dropScheme = DropSchemeOption(g, u);
        sb.Append(dropScheme);
        var scenarioActions = ScenarioFreeOptions(g, u.Id, null);
        sb.Append(scenarioActions);
        var rules = LevelRules.Of(g);
        // Stat spending is offered only when the character has points left and the level rules do
        // not set RulesStats. Example: 2 points with RulesStats off gives rpg = true, so the stat
        // line and the statPoints field both appear.
        bool rpg = u.Progress is { StatPoints: > 0 } && !rules.RulesStats;
        // The stat names come from rules.Called, so the display name can differ from the StatKind.
        // Several descriptions change with CharacterPostsJudged, ResilienceCushions and
        // NightRolls.
        if (rpg && u.Progress is { } cp2) sb.AppendLine($"YOU HAVE {cp2.StatPoints} STAT POINT(S) TO SPEND (statPoints: how many go into each; you may keep some). Your stats now: {rules.Called(StatKind.Charisma)} {cp2.Stats.Charisma} (more followers from what you post and do), {rules.Called(StatKind.Wit)} {cp2.Stats.Wit} ({(g.CharacterPostsJudged ? "your posts and nights are judged more kindly" : "your nights go better")}), {rules.Called(StatKind.Influence)} {cp2.Stats.Influence} (more likes, reposts and reach), {rules.Called(StatKind.Resilience)} {cp2.Stats.Resilience} (softens your losses, and how far people cool on you{(g.ResilienceCushions ? ", and hits to your name; a near miss at night is shrugged off" : "")}), {rules.Called(StatKind.Empathy)} {cp2.Stats.Empathy} (people warm to you faster; reading people){(g.NightRolls ? ". At night whatever you attempt is rolled on whichever of these it turns on, so each one is a kind of moment you come through" : "")}. Grow what your plans need.");
        // Today's last move with nothing planned: plan, or nothing happens tonight.
        if (canPlan && movesLeftToday <= 0) sb.AppendLine($"REMEMBER: this is your last move today and you have nothing planned tonight. Unless nothing you want needs one, choose \"plan\" now - it's your one chance to make something happen tonight (invite whoever it needs).");
        // A pinned action for this turn, taken from the environment.
        var forced = Environment.GetEnvironmentVariable("CHIRP_TURN_HINT");
        // A non-empty CHIRP_TURN_HINT adds a line naming the action to choose. An unset or empty
        // variable adds nothing.
        if (!string.IsNullOrEmpty(forced)) sb.AppendLine($"(For this turn, choose \"{forced}\".)");
        // Each optional field is listed only when the option that uses it was offered: goTo and
        // planPlace with places, objective with askHelp, callOff with callOff. newBio is left out
        // when the bio is locked. PlanAheadLine is called again here only to test its length.
        sb.AppendLine($"Return JSON with: action, text, postNumber (0 if unused), target (empty if unused), {(places.Length > 0 ? $"goTo (where you spend this turn: the name of a place on the map you're on, where you are now or another one; free), planPlace (empty if unused), " : "")}" +
            $"{(askHelp.Length > 0 ? "objective (0 if unused), " : "")}{(scheme.Length > 0 ? "schemeKind (empty if unused), agent (empty if unused), " : "")}conversation (empty if unused), planTopic (empty if unused), invite (empty if unused), planExtended (false if unused), groupNumber (0 if unused), groupName (empty if unused), {(PlanAheadLine(g, u).Length > 0 ? "planInDays (0 if unused), " : "")}startTrend (empty if unused), {(g.CallsToAction ? "callKind (empty if unused), callTarget (empty if unused), " : "")}{(u.BioLocked ? "" : "newBio (almost always empty: only when something has truly changed who you are in public, your new profile bio, under 160 characters), ")}{(g.Scenarios.Count > 0 ? "scenarioAction (empty if unused), " : "")}{(scenarioActions.Length > 0 || movesElsewhere.Contains("scenarioFree") ? "scenarioFree (list of {action, target}, may be empty), " : "")}{(callOff.Length > 0 ? "callOff (list of plan numbers, usually empty), " : "")}{(dropScheme.Length > 0 ? "dropScheme (false if unused), " : "")}memory (under 15 words, what you'll remember about this, or empty), " +
            "factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. Don't duplicate an existing fact. Usually this list is empty. (Facts may be yours, @" + u.Handle + ", or - for dm_character - the other person's.) " +
            "promiseUpdates: your commitments (by number) that this turn kept, broke or cancelled: handle (yours), number, status - usually empty, " +
            $"picture: {PictureRule(pictures, "with a post, reply or DM")}, " +
            $"like (list of post numbers, may be empty){(unread.Count > 0 ? ", readSite (an address, or empty)" : "")}{(rpg ? ", statPoints: {charisma, wit, empathy, influence, resilience} (points to add to each, 0 for none)" : "")}");
        // The result is one string, and the reply to it is expected in JSON.
        return sb.ToString();
    }

    /// <summary>Shared: "if you want a picture, send one with a post, reply or DM, described in one visual sentence;
    /// empty for no picture" - or "empty" where pictures are off.</summary>
    public static string PictureRule(bool allowed, string where)
        => allowed ? $"a photo to send {where}, described in one plain visual sentence, whenever a real person would share one (see PICTURES); empty for plain talk" : "empty";
    /// <summary>A turn too long to send at once, split into several: ask for one part condensed.</summary>

    public static string Condense(string text, int part, int of, int words) =>
        $"This is part {part} of {of} of the prompt. Rewrite it in about {words} words, following the rules above.\n\n" +
        $"<<<\n{text}\n>>>\n\nReturn JSON with: text (the condensed part).";

    /// <summary>A picture someone attached, described in one visual sentence so it can be remembered and shared without
    /// resending the image.</summary>
    public static string DescribePicture(GameState g, Picture p)
    {
        // Only a player author is named; any other author is called "someone".
        var who = g.PlayerById(p.AuthorId) is { } au ? $"@{au.Handle} ({au.Name})" : "someone";
        // An empty note adds nothing; a note is clipped to 200 characters and quoted.
        var note = p.Note.Length > 0 ? $" They say it shows: \"{Clip(p.Note, 200)}\"." : "";
        // The world's theme is clipped to 120 characters so the request stays short.
        return $"{who} attached this picture to a post or message on Brinobex, a social network in {g.World.Name} ({Clip(g.World.Theme, 120)}).{note} " +
            "Describe what's in the picture.";
    }

    /// <summary>The block that stops every new person reusing an existing name.</summary>
    public static string NewPeopleRule(GameState g)
    {
        // The names people have been meeting: those who spoke lately, plus both casts.
        var recent = g.Posts.TakeLast(150).Select(p => p.AuthorId).Distinct().ToHashSet();
        // Main characters come first, then candidates, then players, then non-main users who wrote
        // any of the last 150 posts. The case-insensitive Distinct keeps the first spelling it
        // meets, and Take(70) stops there, so the later groups are the ones dropped when the list
        // is long.
        var taken = g.Users.Values.Where(u => u.IsMain && !u.Left).Select(u => u.Name)
            .Concat(g.Candidates.Select(c => c.Name))
            .Concat(g.Players.Values.Select(p => p.Name))
            .Concat(g.Users.Values.Where(u => !u.IsMain && recent.Contains(u.Id)).Select(u => u.Name))
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Take(70).ToList();
        // With no names at all the rule is left out, and an empty string is returned.
        if (taken.Count == 0) return "";
        return "NAMES ALREADY IN USE: " + string.Join(", ", taken) + ".\n" +
            "Anyone who already exists keeps their own name and handle. But any NEW person you invent must have a clearly " +
            "different first name: never reuse a first name from that list (no second \"Kaelen\", no \"Nyx of the Void\" next " +
            "to \"Nyx\"). A new person may share a SURNAME only if they are deliberately that family's relative, and their " +
            "bio must say so (e.g. \"Jovan's younger sister\").\n";
    }
}
