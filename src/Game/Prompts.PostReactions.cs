/*
 * Builds the text prompts a language model receives to judge posts, simulate reactions, write
 * thread replies and role-play direct messages. Each prompt method appends shared context blocks
 * such as world state, recent timeline and acquaintances to a StringBuilder. It then adds the post
 * in question and ends with the JSON fields the model must return. Helpers walk reply chains
 * upward through ReplyToId, collect public threads between two accounts and summarise who already
 * knows an author, and the larger prompts compose them. Blocks with nothing to show return an
 * empty string, so callers can concatenate them without checks.
 */
using System.Text;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>
    /// Samples up to count ordinary users who have not left, in random order. Sorting by a fresh
    /// Random.Shared key per element shuffles them, and Take then keeps the first count. With no
    /// such users the header line is still returned, followed by an empty list.
    /// </summary>
    public static string KnownUsers(GameState g, int count = 10)
    {
        var npcs = g.Users.Values.Where(u => !u.IsMain && !u.Left).OrderBy(_ => Random.Shared.Next()).Take(count);
        return "SOME EXISTING ORDINARY USERS (reuse them sometimes, or invent new ones): " + string.Join(", ", npcs.Select(u => $"@{u.Handle} ({u.Name})")) + "\n";
    }

    /// <summary>The posts above a reply, oldest first, at most <paramref name="max"/> of them (the root and the newest ones). <paramref name="byId"/> is an id map to look posts up in; without it the game's own posts are searched.</summary>
    public static List<Post> ThreadAbove(GameState g, Post post, int max = 6, IReadOnlyDictionary<string, Post>? byId = null)
    {
        // A null id ends the walk. With byId the lookup is a dictionary hit; otherwise g.Posts is
        // scanned linearly for each step, and the first post with a matching id wins.
        Post? Find(string? id) => id is null ? null : byId is not null ? byId.GetValueOrDefault(id) : g.Posts.FirstOrDefault(x => x.Id == id);
        List<Post> out_ = [];
        Post? p = Find(post.ReplyToId);
        // Collects ancestors newest first, starting at the direct parent, so the post itself is
        // never included. The cap of 50 stops the loop even if ReplyToId links form a cycle.
        while (p is not null && out_.Count < 50) { out_.Add(p); p = Find(p.ReplyToId); }
        out_.Reverse();
        // Keeps the root plus the newest max - 1 ancestors. For example, 9 ancestors with max 6
        // keeps indices 0, 4, 5, 6, 7 and 8. With max 1 only the root remains.
        return out_.Count <= max ? out_ : out_.Take(1).Concat(out_.TakeLast(max - 1)).ToList();
    }

    /// <summary>
    /// Lists the ancestors of answered, not answered itself, each clipped to clip characters.
    /// Callers quote answered separately. A root post has no ancestors and yields an empty string.
    /// </summary>
    public static string ThreadAboveBlock(GameState g, Post answered, int clip = 200)
    {
        var above = ThreadAbove(g, answered);
        if (above.Count == 0)
            return "";
        var sb = new StringBuilder("THE THREAD ABOVE IT (oldest first; this is the conversation @" + HandleOf(g, answered.AuthorId) + "'s post belongs to):\n");
        foreach (var p in above)
            sb.AppendLine($"  @{HandleOf(g, p.AuthorId)}: \"{Clip(p.Said, clip)}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Judges only the comment added on a repost, because the reposted post was judged earlier. The
    /// original text is clipped to 280 characters, but the comment is inserted unclipped. The
    /// stance field is defined relative to the original author.
    /// </summary>
    public static string RepostCommentAppeal(GameState g, string handle, string name, string bio, long followers, Post post, string comment)
    {
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g)).Append(RecentTimeline(g, 8));
        sb.AppendLine();
        sb.AppendLine($"@{handle} ({name}; bio: {Clip(bio, 160)}; {followers:N0} followers) REPOSTED @{HandleOf(g, post.AuthorId)}'s post: \"{Clip(post.Said, 280)}\"");
        sb.AppendLine($"WITH THIS COMMENT ON TOP: \"{comment}\"");
        sb.AppendLine();
        sb.AppendLine("Judge how the world reacts to the comment (the post itself was already judged). Return JSON with:");
        sb.AppendLine(AppealRule);
        sb.AppendLine(VerdictRule);
        sb.AppendLine($"- stance: \"praise\" if the comment praises or backs @{HandleOf(g, post.AuthorId)}, \"mock\" if it mocks, attacks or dunks on them, otherwise \"neutral\".");
        return sb.ToString();
    }

    /// <summary>How the crowd took a judged post, as a tag after its author (" [it went viral]"), or
    /// nothing for a post not judged.</summary>
    public static string FormatTag(Post p) => p.Appeal is { } a ? $" [{AppealWord(a)}]" : "";

    /// <summary>
    /// Arms are tested top to bottom. For example, 4 and above give viral, 2 or 3 landed well, 1
    /// liked, 0 a shrug, and -3 or below backlash. The discard arm therefore catches only -1 and
    /// -2.
    /// </summary>
    public static string AppealWord(int appeal) => appeal switch
    {
        >= 4 => "it went viral",
        >= 2 => "it landed well",
        1 => "people liked it",
        0 => "a shrug",
        < -2 => "backlash",
        _ => "it fell flat (awkward)",
    };

    /// <summary>
    /// Prompt for judging a post by a non-player user, with their reputation and follower count
    /// included for context.
    /// </summary>
    public static string PostAppeal(GameState g, NpcUser u, Post post, Post? replyTo)
    {
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g)).Append(RecentTimeline(g, 8));
        sb.AppendLine();
        sb.AppendLine($"@{u.Handle} ({u.Name}) is someone people here follow. Bio: {Clip(u.Bio, 160)} [{u.FollowerCount:N0} followers, reputation {u.Reputation} (-100 infamous .. 100 beloved)]");
        if (replyTo is not null)
            sb.AppendLine($"They are REPLYING to @{HandleOf(g, replyTo.AuthorId)}'s post: \"{Clip(replyTo.Said, 280)}\"").Append(ThreadAboveBlock(g, replyTo, 200));
        sb.AppendLine("THEY JUST POSTED: \"" + post.Said + "\"" + PostAt(g, post, " (posted at {0})"));
        // Other main characters who have not left, each shown with how they feel about u. The
        // relationshipChanges and repostedBy fields further down are requested only when this list
        // is non-empty, so the model is never asked to pick handles from an empty list.
        var others = g.MainCharacters.Where(m => m.Id != u.Id && !m.Left).ToList();
        if (others.Count > 0)
        {
            sb.AppendLine($"OTHER MAIN CHARACTERS who may see it (how each feels about @{u.Handle}, -100..100):");
            foreach (var m in others)
                sb.AppendLine($"- @{m.Handle} ({m.Name}): {Clip(m.Bio, 100)} Feels {m.RelationshipWith(u.Id)} about @{u.Handle}.");
        }
        sb.AppendLine();
        sb.AppendLine("Judge how the world reacts to this post. Return JSON with:");
        sb.AppendLine(AppealRule);
        sb.AppendLine(VerdictRule);
        if (others.Count > 0)
        {
            sb.AppendLine($"- relationshipChanges: for the other main characters above whom this post affects: handle, delta (-10..10: how much warmer or colder they feel about @{u.Handle}), reason. Empty if none care.");
            sb.AppendLine("- repostedBy: handles of other main characters (from the list above) who would genuinely REPOST this to their own followers - because it's great, funny, about them, or they strongly agree (or want to dunk on it). Usually empty; rarely more than one.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Full reaction prompt for a player's post. Context covers the player, the other players, main
    /// characters, sampled users, the timeline and the player's acquaintances. The response asks
    /// for appeal, verdict, replies, thread structure, relationship and fact edits, reposts, new
    /// timeline posts, a situation update and trending tags.
    /// </summary>
    public static string PostReaction(GameState g, Player me, Post post, Post? replyTo)
    {
        var p = new StringBuilder();
        p.Append(WorldStateBlock(g)).Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me)).Append(MainCharactersBlock(g, me)).Append(KnownUsers(g, 10)).Append(RecentTimeline(g, 8)).Append(AcquaintancesBlock(g, me.Id, 6));
        p.AppendLine();
        if (replyTo is not null)
        {
            p.AppendLine($"The player is REPLYING to @{HandleOf(g, replyTo.AuthorId)}'s post: \"{Clip(replyTo.Said, 280)}\"");
            p.Append(ThreadAboveBlock(g, replyTo, 200));
            // Only ordinary authors get the "already knows" line here; replies to main characters
            // skip it.
            if (g.Users.TryGetValue(replyTo.AuthorId, out var author) && !author.IsMain)
            {
                // Puts the author's timeline exchanges with the player first and their memories
                // about the player second, each trimmed to the newest More(2) entries before they
                // are joined.
                var known = author.ExchangesWith(me.Handle).TakeLast(More(2)).Concat(author.MemoriesAbout(me.Handle).TakeLast(More(2))).ToList();
                if (known.Count > 0)
                    p.AppendLine($"@{author.Handle} already knows @{me.Handle}: " + string.Join(" | ", known.Select(n => Clip(n, 140))));
            }
        }
        p.AppendLine("THE PLAYER JUST POSTED: \"" + post.Said + "\"" + PostAt(g, post, " (posted at {0})"));
        p.AppendLine();
        p.AppendLine("Simulate how the world reacts. Return JSON with:");
        p.AppendLine(AppealRule);
        p.AppendLine(VerdictRule);
        p.Append(NewPeopleRule(g));
        // When the post is a reply, the instruction asks the replied-to author to usually answer
        // back. Otherwise that sentence is left out.
        p.AppendLine("- replies: 1-6 replies (handle, name, bio, text, replyTo). Mix of ordinary users and, when it makes sense, main characters who follow the player (in character, colored by their relationship). " + (replyTo is not null ? "@" + HandleOf(g, replyTo.AuthorId) + " should usually reply back. " : "") + "Reply tone should match appeal. Sometimes repliers argue or banter with EACH OTHER underneath (see thread rules). The player never appears as a replier.");
        p.AppendLine(ThreadRule);
        p.AppendLine("- relationshipChanges: for main characters affected by this post: handle, delta (-10..10), reason. Empty if none care.");
        p.AppendLine("- repostedBy: handles of main characters (from the list above) who would genuinely REPOST this to their own followers - because it's great, funny, about them, or they strongly agree (or want to dunk on it). Usually empty; rarely more than one.");
        p.AppendLine("- factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. Don't duplicate an existing fact. Usually this list is empty. (Only for the main characters listed above.)");
        p.AppendLine("- timelinePosts: 1-2 unrelated new posts by other users (or occasionally a main character) about what's happening in the world, moving events forward a little" + PostPlaceField(g));
        p.AppendLine("- situationUpdate: 2-3 sentences updating WHAT'S HAPPENING (keep continuity, let events evolve slowly)");
        p.Append(SituationDatesRule(g));
        p.AppendLine("- trending: 5 current hashtags without #");
        return p.ToString();
    }

    /// <summary>
    /// System prompt for a DM conversation with u. Main characters get personality, storyline,
    /// appearance, a location line and a reading line. Ordinary users get only their bio. The
    /// relationship is given both as a number and as a word.
    /// </summary>
    public static string DmSystem(GameState g, Player me, NpcUser u)
    {
        var who = u.IsMain
            ? $"You are @{u.Handle} ({u.Name}). Bio: {u.Bio}\nPersonality: {u.Personality}\nYour storyline: {u.Storyline}\nAppearance: {u.Appearance}\n" + WhereLine(g, u.Id)
            : $"You are @{u.Handle} ({u.Name}), an ordinary user. Bio: {u.Bio}\n";
        // The pattern test below treats both a null result and an empty recall list as "nothing
        // remembered", so the sentence is omitted.
        var recall = u.RecallFor(me.Handle, More(6));
        return "Role-play a character in a social-media game set in " + g.World.Name + ".\n"
            + WorldText(g.World)
            + who
            + $"Your relationship with the player @{me.Handle} is {u.RelationshipWith(me.Id)} on a -100..100 scale ({RelationshipWord(u.RelationshipWith(me.Id))}).{(u.IsMain ? GameService.ReadingLine(g, u, me.Id) : "")} "
            + (recall is { Count: > 0 } ? "What you remember (about them first): " + string.Join("; ", recall) + ". " : "")
            + "\n"
            + GoalBlock(g, u, "YOUR MILESTONE")
            + FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)", int.MaxValue)
            + PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3)
            + OwnPropertiesBlock(g, u.Id)
            + KnownPropertiesBlock(g, u, new[] { me.Id })
            + CharacterHistory.RecentLife(g, u, 3)
            + ExchangesBlock(u, me, 8)
            + PublicThreadsWith(g, me, u, 3, 3)
            + GroupRecall(g, u, 4, null)
            + "You are chatting by direct message. Stay in character, be concise (1-3 sentences, chat style), let your storyline surface gradually. You are a real person with a continuous life: you remember what you've said and done, who you've talked to, what you've promised and what you were told. If the player mentions a topic you discussed, recall it specifically (what was said, how you felt), and keep your commitments in mind. Never invent a shared memory: if something comes up that you can't see here, look it up (see lookup) rather than guess. Respond with ONLY a single JSON object matching the requested shape. No markdown, no commentary. Handles are short, lowercase, no spaces, no @ symbol.";
    }

    /// <summary>
    /// Forwards a player's id and handle to the general overload.
    /// </summary>
    public static string PublicThreadsWith(GameState g, Player me, NpcUser u, int maxThreads = 3, int days = 3)
        => PublicThreadsWith(g, me.Id, me.Handle, u, maxThreads, days);

    /// <summary>The recent public threads in which <paramref name="u"/> and the other account replied to each other, oldest thread first, each with its root, the exchanged replies and what they answered.</summary>
    public static string PublicThreadsWith(GameState g, string otherId, string otherHandle, NpcUser u, int maxThreads = 3, int days = 3)
    {
        // TryAdd keeps the first post for any repeated id instead of throwing the way Add would.
        var byId = new Dictionary<string, Post>();
        foreach (var post in g.Posts)
            byId.TryAdd(post.Id, post);
        Post? Parent(Post p) => p.ReplyToId is { } id && byId.TryGetValue(id, out var parent) ? parent : null;
        // Climbs at most 50 parents. A post whose parent id is missing from the map counts as its
        // own root.
        string RootOf(Post p)
        {
            var root = p;
            for (var i = 0; i < 50 && Parent(root) is { } up; i++)
                root = up;
            return root.Id;
        }
        // Labels are written from u's point of view, because the block is addressed to u.
        string Who(Post p) => p.AuthorId == u.Id ? "you" : p.AuthorId == otherId ? "@" + otherHandle : "@" + HandleOf(g, p.AuthorId);
        // Counts only direct replies where one of the two answered the other. Replies to third
        // parties in the same thread do not qualify.
        bool Between(Post p) => Parent(p) is { } parent
            && ((p.AuthorId == u.Id && parent.AuthorId == otherId) || (p.AuthorId == otherId && parent.AuthorId == u.Id));

        // The day window is exclusive on the low end. For example, on day 10 with days 3, posts
        // from days 8, 9 and 10 pass. Threads are grouped by root and ranked by their latest
        // qualifying post, and only the More(maxThreads) most active are kept.
        var threads = g.Posts
            .Where(p => p.Day > g.Day - days && Between(p))
            .GroupBy(RootOf)
            .OrderByDescending(t => t.Max(p => p.CreatedAt))
            .Take(More(maxThreads))
            .ToList();
        if (threads.Count == 0)
            return "";
        var sb = new StringBuilder("YOUR RECENT PUBLIC THREADS WITH @" + otherHandle + " (this really happened on the timeline, recently - remember it and pick up where it left off if it comes up):\n");
        // The threads are selected newest first but printed oldest first.
        foreach (var thread in threads.AsEnumerable().Reverse())
        {
            var root = byId[thread.Key];
            List<Post> shown = [root];
            // Shows every post by either account under this root in creation order, not just the
            // direct exchanges and with no day limit. Each post is preceded by its parent once, so
            // a reply is shown next to what it answered.
            foreach (var m in g.Posts.Where(p => p.Id != root.Id && (p.AuthorId == u.Id || p.AuthorId == otherId) && RootOf(p) == root.Id).OrderBy(p => p.CreatedAt))
            {
                var parent = Parent(m);
                if (parent is not null && !shown.Contains(parent))
                    shown.Add(parent);
                shown.Add(m);
            }
            sb.AppendLine($"- Thread on day {root.Day}:");
            // Only the first 10 entries per thread are printed, and the root counts as one of
            // them.
            foreach (var r in shown.Take(10))
            {
                // The root reads as "posted". A reply names the author it answered, and a reply
                // whose parent cannot be found gets no action text.
                var action = r != root
                    ? (Parent(r) is { } answered ? " replied to @" + HandleOf(g, answered.AuthorId) : "")
                    : " posted";
                sb.AppendLine($"    {Who(r)}{action}{PostAt(g, r, " (at {0})")}: {Clip(r.Said, 200)}");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns an empty string when u has no timeline exchanges with p. Otherwise it lists the
    /// newest More(max) exchanges in their stored order.
    /// </summary>
    public static string ExchangesBlock(NpcUser u, Player p, int max = 8)
    {
        if (u.ExchangesWith(p.Handle).Count == 0)
            return "";
        return "YOUR PUBLIC EXCHANGES WITH @" + p.Handle + " ON THE TIMELINE (oldest first):\n" + string.Join("\n", u.ExchangesWith(p.Handle).TakeLast(More(max)).Select(e => "- " + e)) + "\n";
    }

    public static string PlayerHandles(GameState g)
        => string.Join(", ", g.Players.Values.Select(p => "@" + p.Handle));

    public static string PlayerRecentPosts(GameState g, Player player, int count = 4)
    {
        // Takes the last count posts in the order g.Posts holds them, not sorted by time here.
        var posts = g.Posts.Where(p => p.AuthorId == player.Id).TakeLast(count).ToList();
        if (posts.Count == 0)
            return "";
        return "THE PLAYER'S RECENT PUBLIC POSTS: " + string.Join(" | ", posts.Select(p => "\"" + Clip(p.Said, 160) + "\"")) + "\n";
    }

    /// <summary>
    /// Prompt asking for exactly count additional replies under an existing post. The author is
    /// excluded from the main characters who might chime in, and the existing replies are listed so
    /// they are not repeated.
    /// </summary>
    public static string ThreadReplies(GameState g, Post post, string authorHandle, string authorName, string authorBio, bool authorIsMain, int count, IEnumerable<Post> existing, IReadOnlyList<string>? via = null, bool authorIsPlayer = false)
    {
        var p = new StringBuilder();
        p.Append(WorldStateBlock(g));
        var mains = g.MainCharacters.Where(m => m.Handle != authorHandle).ToList();
        if (mains.Count > 0)
            p.AppendLine("MAIN CHARACTERS who might chime in (in character, only if it fits): " + string.Join("; ", mains.Select(m => $"@{m.Handle} ({m.Name}): {Clip(m.Personality, 100)}")));
        p.Append(KnownUsers(g, 8)).Append(AcquaintancesBlock(g, post.AuthorId, 6));
        p.AppendLine();
        // An ordinary author gets no role, so the parenthetical holds only their name.
        var role = authorIsPlayer ? "the player" : authorIsMain ? "a well-known local" : "";
        p.AppendLine($"POST by @{authorHandle} ({authorName}{(role.Length > 0 ? ", " + role : "")}; bio: {Clip(authorBio, 100)}):");
        p.AppendLine("\"" + post.Said + "\"" + PostAt(g, post, " (posted at {0})"));
        // The landing line appears only for judged posts. The verdict is appended only when it has
        // visible text.
        if (post.Appeal is int appeal)
            p.AppendLine($"HOW IT LANDED: {AppealWord(appeal)} (appeal {appeal} on -5..5)" + (string.IsNullOrWhiteSpace(post.Verdict) ? "" : ": " + Clip(post.Verdict, 160)) + ". The replies' tone should match how it landed.");
        p.Append(ThreadAboveBlock(g, post, 200));
        if (via is { Count: > 0 })
            p.AppendLine("This post was REPOSTED by " + string.Join(", ", via) + ", so many of the new replies come from their followers, who found it through that repost (some may mention who shared it).");
        // The resurfacing note needs a resurfaced day later than the post's own day. ResurfacedBy
        // decides whether a person or a general rediscovery is named.
        if (post.ResurfacedDay is int resurfaced && resurfaced > post.Day)
            p.AppendLine($"This post is from day {post.Day} and has RESURFACED on day {resurfaced}" + (post.ResurfacedBy is not null ? " (@" + HandleOf(g, post.ResurfacedBy) + " dug it up)" : " (people rediscovered it)") + ": the new replies are a second wave - people seeing it again or for the first time, reacting to it in light of everything since.");
        // Materialised once, because the count check and the loop both read it.
        var already = existing.ToList();
        if (already.Count > 0)
        {
            p.AppendLine("REPLIES ALREADY IN THE THREAD (don't repeat them; new replies may continue these conversations by starting with @thatuser):");
            foreach (var r in already)
                p.AppendLine($"@{HandleOf(g, r.AuthorId)}: {Clip(r.Said, 160)}");
        }
        p.AppendLine();
        p.Append(NewPeopleRule(g));
        p.AppendLine($"Write exactly {count} NEW replies in this thread - the replies array must contain {count} items. Return JSON with: replies (each: handle, name, bio, text, replyTo).");
        // The at-least-one-conversation demand applies only when count is 3 or more. Every player
        // handle is excluded as a replier.
        p.AppendLine("Make them a realistic mix: agreement, jokes, pushback, questions, the odd troll or off-topic fan; mostly ordinary users, occasionally a main character. " + (count >= 3 ? "Include at least one real conversation between users inside the thread. " : "") + "The player " + PlayerHandles(g) + " must NOT be one of the repliers" + (authorIsPlayer ? " (it's their post: repliers react to them directly)." : ", though repliers may mention them if the post does."));
        p.AppendLine(ThreadRule);
        return p.ToString();
    }

    /// <summary>The people who already know the author - through DMs, timeline exchanges, feelings, memories, private chats, facts or open promises - most recent contact first.</summary>
    public static string AcquaintancesBlock(GameState g, string authorId, int max = 6)
    {
        var author = HandleOf(g, authorId);
        // A player author is linked through DMs, timeline exchanges and feelings. A non-player
        // author is linked through memories and private character chats. Facts and open promises
        // are checked in both cases.
        var player = g.PlayerById(authorId);
        List<(DateTime At, string Line)> known = [];
        foreach (var u in g.Users.Values.Where(x => x.Id != authorId))
        {
            List<string> parts = [];
            // Stays at MinValue when no dated contact exists, so such users sort last.
            // OrderByDescending is stable, so ties keep the order of g.Users.
            var last = DateTime.MinValue;
            if (player is not null)
            {
                if (player.Dms.TryGetValue(u.Id, out var dm) && dm.Messages.Count > 0)
                {
                    var m = dm.Messages[^1];
                    parts.Add($"they've been DMing (last: {(m.FromPlayer ? "@" + author : "@" + u.Handle)}: \"{Clip(m.Said, 90)}\")");
                    last = m.At;
                }
                var exchange = u.ExchangesWith(author).LastOrDefault();
                if (exchange is not null)
                    parts.Add("on the timeline: " + Clip(exchange, 120));
                var feeling = u.RelationshipWith(player.Id);
                // A zero feeling is treated as no feeling and left out.
                if (feeling != 0)
                    parts.Add($"feels {RelationshipWord(feeling)} toward them ({feeling})");
            }
            else
            {
                var memory = u.MemoriesAbout(author).LastOrDefault();
                if (memory is not null)
                    parts.Add("remembers: " + Clip(memory, 120));
                // && binds tighter than ||, so this matches the latest chat in either direction
                // between u and the author.
                var chat = g.CharacterChats.LastOrDefault(c => c.FromId == u.Id && c.ToId == authorId || c.FromId == authorId && c.ToId == u.Id);
                if (chat is not null)
                {
                    parts.Add($"talked privately on day {chat.Day}");
                    // Converts the chat day into a DateTime so it sorts on the same key as DM
                    // timestamps. Day 5 becomes MinValue plus 5 days.
                    last = DateTime.MinValue.AddDays(chat.Day);
                }
            }
            // A case-insensitive substring match on "@" plus the author's handle. The last
            // matching fact is shown.
            var fact = u.Facts.LastOrDefault(f => f.Contains("@" + author, StringComparison.OrdinalIgnoreCase));
            if (fact is not null)
                parts.Add("holds: " + Clip(fact, 110));
            var promise = OpenPromises(u).LastOrDefault(pr => pr.Text.Contains("@" + author, StringComparison.OrdinalIgnoreCase));
            if (promise is not null)
                parts.Add("open promise: " + CharacterHistory.PromiseLine(promise, u).Replace("you promised", "@" + u.Handle + " promised").Replace("promised you", "promised @" + u.Handle));
            // Users with no link at all are skipped entirely.
            if (parts.Count != 0)
                known.Add((last, $"- @{u.Handle} ({u.Name}){(u.IsMain ? " [main character]" : "")}: " + string.Join("; ", parts)));
        }
        if (known.Count == 0)
            return "";
        return "PEOPLE WHO ALREADY KNOW @" + author + " (if any of them reply, they reply as someone who knows them - consistent with what's between them; don't reveal private things in public unless that fits them):\n"
            + string.Join("\n", known.OrderByDescending(k => k.At).Take(max).Select(k => k.Line)) + "\n";
    }
}
