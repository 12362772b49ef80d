using System.Text;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>One thing a character lived through, wherever it's recorded - DMs to them, rooms they're in, posts around them, a chat or an event of
/// theirs, their own memory and promise lines, things they hold. Gathered on demand, never stored: these are views over records the rooms keep anyway.</summary>
public static partial class CharacterHistory
{
    public record Entry(int Day, DateTime At, string Source, string Where, string Text);

    public static List<Entry> Of(GameState g, NpcUser u)
    {
        var list = new List<Entry>();
        string Handle(string id) => Prompts.HandleOf(g, id);
        string Them(string id) => id == u.Id ? "@" + u.Handle + " (you)" : "@" + Handle(id);

        foreach (var p in g.Players.Values)                              // DMs to them
            if (p.Dms.TryGetValue(u.Id, out var d))
                foreach (var m in d.Messages)
                    list.Add(new(m.Day, m.At, "dm:" + p.Id, "DM with @" + p.Handle, (m.FromPlayer ? "@" + p.Handle : "@" + u.Handle + " (you)") + ": " + m.Said));

        foreach (var c in g.Groups.Where(c => c.WasEverMember(u.Id)))    // rooms they were the first or a later member of
            foreach (var m in c.VisibleTo(u.Id).Where(m => !m.System))
                list.Add(new(m.Day, m.At, "group:" + c.Id, $"group chat \"{c.Name}\"", Them(m.AuthorId) + ": " + m.Said));

        var byId = new Dictionary<string, Post>();                       // posts around them: their own, replies to them, and any that @mention them
        // TryAdd keeps the first post with a given id, so duplicate ids can't throw; a reply
        // always resolves to that first post.
        foreach (var p in g.Posts) byId.TryAdd(p.Id, p);
        // System posts are skipped, and so are posts with neither text nor a picture.
        foreach (var p in g.Posts.Where(p => !p.IsSystem && (p.Text.Length > 0 || p.Picture != null)))
        {
            var to = p.ReplyToId != null ? byId.GetValueOrDefault(p.ReplyToId) : null;
            var mine = p.AuthorId == u.Id;
            var toMe = to?.AuthorId == u.Id;
            var says = NpcUser.Mentions(p.Text, u.Handle);
            if (!mine && !toMe && !says) continue;
            var what = mine ? to != null ? $"your public reply to @{Handle(to.AuthorId)} (\"{Prompts.Clip(to.Said, 80)}\")" : "your public post"
                      : toMe ? $"a public reply to your post (\"{Prompts.Clip(to.Text, 80)}\")" : "a public post mentioning you";
            list.Add(new(p.Day, p.CreatedAt, "post", what, Them(p.AuthorId) + ": " + p.Said));
        }

        foreach (var c in g.CharacterChats.Where(c => c.FromId == u.Id || c.ToId == u.Id))   // private chats of theirs
        {
            var other = c.FromId == u.Id ? c.ToId : c.FromId;
            // A chat without its own time takes its day's midnight, so it sorts before timed
            // entries of that day.
            var when = c.At ?? DayTime(c.Day);
            foreach (var l in c.Lines)
                list.Add(new(c.Day, when, "chat:" + other, "private chat with @" + Handle(other), Them(l.UserId) + ": " + l.Text));
        }

        foreach (var (p, e) in g.Players.Values.SelectMany(p => p.Events.Select(e => (p, e)))
                     .Where(x => x.e.InvolvedUserIds.Contains(u.Id) || x.e.Invites.Any(i => i.UserId == u.Id) || x.e.OrganizerId == u.Id))  // events of theirs
        {
            list.Add(new(e.Day, DayTime(e.Day), "event", e.Planned ? "a planned get-together" : "a night event",
                         $"\"{e.Title}\": {Prompts.Clip(e.Description, 300)}"
                         + (!string.IsNullOrEmpty(e.PlayerResponse) ? $" @{p.Handle} chose: {Prompts.Clip(e.PlayerResponse, 160)}." : "")
                         + (!string.IsNullOrEmpty(e.Outcome) ? " What happened: " + Prompts.Clip(e.Outcome, 300) : "")));
        }

        foreach (var e in g.PastScenes.Concat(g.Scenes).Where(e => e.ParticipantIds.Contains(u.Id) || e.InvolvedUserIds.Contains(u.Id)))  // scenes they were in, from their point of view
        {
            list.Add(new(e.Day, DayTime(e.Day), "event", e.Planned ? "a planned get-together" : "a night event",
                $"\"{e.Title}\"{(e.Planned ? $" (@{Handle(e.OrganizerId ?? "")}'s plan: {Prompts.Clip(e.Topic ?? "", 80)})" : "")}: {Prompts.Clip(e.Opening, 300)}"
                + string.Concat(e.ParticipantIds.Select(id => new { id, mine = e.TrailOf(id) }).Where(x => x.mine != null)
                                .Select(x => $" {Them(x.id)} chose: {Prompts.Clip(x.mine!, e.Past.Count > 0 ? 300 : 140)}."))  // a long scene's trail is several beats: reach back to all of it
                + (!string.IsNullOrEmpty(e.Outcome) ? " What happened: " + Prompts.Clip(e.Outcome, 300) : "")));
        }

        var seenDays = new HashSet<int>();
        foreach (var s in g.PastScenes.Concat(g.Scenes).Where(s => s.Resolved && s.Witnesses.ContainsKey(u.Id)           // night scenes they witnessed without taking part
                                                                  && !s.ParticipantIds.Contains(u.Id) && !s.InvolvedUserIds.Contains(u.Id)))
        {
            var saw = s.Witnesses[u.Id];                                                                   // up close, or from a distance
            // Someone watching from a distance still learns who was there when the game lets
            // distant witnesses see who.
            var aware = saw || g.DistantWitnessesSeeWho;
            var where = g.Map?.Place(s.PlaceId)?.Name ?? "somewhere";
            // Participants are listed first; if there are none, the involved users are listed
            // instead.
            var who = string.Join(", ", (s.ParticipantIds.Count > 0 ? s.ParticipantIds : s.InvolvedUserIds).Select(id => "@" + Handle(id)));
            // An overall outcome comes first. Failing that, the first non-empty per-person outcome
            // is used, and failing both the ending is left out.
            var ending = s.Outcome ?? s.Outcomes.Values.Select(o => o.Text).FirstOrDefault(t => t.Length > 0) ?? "";   // what they'd take away of how it went
            list.Add(new(s.Day, DayTime(s.Day), "seen", saw ? "a night scene you saw up close" : "a night scene you saw from a distance",
                saw ? $"At {where} I saw {(who.Length > 0 ? who : "something happen")}: \"{s.Title}\". {Prompts.Clip(s.Opening, 300)}" + (ending.Length > 0 ? " How it ended: " + Prompts.Clip(ending, 300) : "")
                     : aware ? $"From where I was I could see something going on at {where}: {(who.Length > 0 ? who + ", " : "")}\"{s.Title}\". I couldn't make out what was said or how it ended."
                             : $"From where I was I could see something going on at {where}, too far away to make out who or what it was."));
            seenDays.Add(s.Day);
        }

        // Shared plans are left out. Plans whose day is later than today are labelled with that
        // day.
        foreach (var e in g.CharacterPlans.Concat(g.PastPlans)                                                           // plans they made or were invited to, unless shared
                 .Where(e => !e.Shared && (e.OrganizerId == u.Id || e.Invites.Any(i => i.UserId == u.Id))))
            list.Add(new(e.Day, DayTime(e.Day), "plan", "a plan",
                $"@{Handle(e.OrganizerId ?? "")} planned{(e.Day > g.Day ? " for " + g.DayLabel(e.Day) : "")}: {e.Topic}" + (!string.IsNullOrEmpty(e.Outcome) ? ". What happened: " + Prompts.Clip(e.Outcome, 300) : "")));

        foreach (var note in u.Memories)                                // their own notes - a witnessed night's note is dropped where its 'seen' entry already stands
        {
            // A note's day comes from a leading "Day N"; any other note is dated day 0 and so
            // sorts first.
            var m = Regex.Match(note, @"^Day (\d+)");
            var day = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            // A note is dropped only when it is a witness note and a 'seen' entry exists for its
            // day. Notes without a leading "Day N" get day 0 and are always kept.
            if (!seenDays.Contains(day) || !WitnessNote().IsMatch(note))
                list.Add(new(day, DayTime(day), "note", "your notes", note));
        }

        foreach (var f in u.Facts)                                      // facts they hold
            list.Add(new(0, DateTime.MinValue, "fact", "a fact you hold", f));

        foreach (var p in u.Promises)                                   // promises by or to them
            list.Add(new(p.Day, DayTime(p.Day), "promise", "a commitment", PromiseLine(p, u) + " (" + p.Status + ")"));

        // Ties on day are broken by timestamp. Entries stamped with DayTime sit at midnight, so
        // they come before anything with a real time on the same day.
        return list.OrderBy(e => e.Day).ThenBy(e => e.At).ToList();    // oldest first
    }

    /// <summary>A sortable timestamp for an entry that only has a day.</summary>
    private static DateTime DayTime(int day) => DateTime.MinValue.AddDays(Math.Max(0, day));

    /// <summary>A promise line from its own side: their own promise ("I will walk you home"), or one made to them ("@someone promised you: ...").</summary>
    public static string PromiseLine(Promise p, NpcUser u)
    {
        var mine = string.Equals(p.By.TrimStart('@'), u.Handle, StringComparison.OrdinalIgnoreCase);
        var to = p.To.TrimStart('@');
        return mine ? $"you promised @{to}: {p.Text}" : $"@{p.By.TrimStart('@')} promised you: {p.Text}";
    }

    static readonly HashSet<string> Stop = "the and for are was were did does can could would should there their they them then than when where who why how what yes not but all any get got its i'm im don't dont didn't really think want going been from into out our ours his her him she he's she's okay hey hello lol day days today yesterday tomorrow one some more very much well too also still now here thing things something you your you're youre yours with just like about remember know tell told said say says that this have has had will able again ever even every much many most only own same such way which while yeah yep nope sure maybe please thanks thank back time make made let's lets doing done come came gonna wanna kind sort".Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    public static List<string> Terms(string text)       // the words worth matching on: "@name"/"#tag" keep their word, short ones and the usual filler are dropped, "s" endings are stemmed so "plans" meets "plan". Exposed so a room's own search can pick its trigger themes the same way.
    {
        var words = new List<string>();
        foreach (Match m in Regex.Matches(text.ToLowerInvariant(), @"[@#]?[\p{L}\p{N}_']+"))
        {
            var w = m.Value.TrimStart('@', '#').Trim('\'');
            // "'s" is cut off before the length check, so "sam's" becomes "sam" and is kept, while
            // "al's" becomes "al" and is dropped.
            if (w.EndsWith("'s")) w = w[..^2];
            if (w.Length < 3 || Stop.Contains(w)) continue;
            w = Stem(w);
            if (!words.Contains(w)) words.Add(w);
        }
        return words;
    }

    /// <summary>
    /// Only words longer than 4 letters lose a final s, and never a final "ss": "plans" becomes
    /// "plan", while "bus" and "class" stay as they are.
    /// </summary>
    static string Stem(string w) => w.Length > 4 && w.EndsWith('s') && !w.EndsWith("ss") ? w[..^1] : w;

    static HashSet<string> Words(string text) => Terms(text).ToHashSet();

    /// <summary>The entries that best fit a query: rarer words count for more, and an entry has to carry a fair share of the query's weight
    /// and come close to the best match. Asked for a moment (a day number, "last night", a weekday), every entry from that moment
    /// is taken as well - only its night entries if a night was named - topic words or not.</summary>
    public static List<Entry> Search(IReadOnlyList<Entry> all, string query, int max, Func<Entry, bool>? skip = null, double minShare = 0.2, GameState? g = null)
    {
        var when = g != null ? TimeIn(g, query) : null;
        // The words that named a time have already been cut out of Rest, so "last night" is not
        // also matched as topic words.
        var terms = Terms(when?.Rest ?? query);
        // The && binds tighter than ||, so this returns empty when there are no topic words and no
        // named time, or when the history is empty.
        if (terms.Count == 0 && when == null || all.Count == 0) return new();
        var words = all.Select(e => Words(e.Where + " " + e.Text)).ToList();
        // weighted by how common the word is among all of this character's own writing: "mimosas" outweighs "drinks".
        var weight = terms.ToDictionary(t => t, t => Math.Log(1 + (double)all.Count / Math.Max(1, words.Count(w => w.Contains(t)))));
        var totalWeight = weight.Values.Sum();
        var scored = new List<(Entry E, double S, bool AtTime, int I)>();
        for (var i = 0; i < all.Count; i++)
        {
            if (skip?.Invoke(all[i]) == true) continue;
            var s = terms.Where(words[i].Contains).Sum(t => weight[t]);
            // An entry counts as at-time only if its day was named; when that day was asked for as
            // a night, only entries IsNight accepts qualify. A day asked both as a night and as a
            // day falls back to the whole day.
            var atTime = when != null && when.Days.TryGetValue(all[i].Day, out var night) && (!night || IsNight(all[i]));
            if (atTime || s > 0 && s >= minShare * totalWeight) scored.Add((all[i], s, atTime, i));
        }
        if (scored.Count == 0) return new();
        // The best topic score is taken over topic hits only, so at-time entries with a score of
        // zero don't pull the one-third cutoff down; with no topic hits it is 0 and every at-time
        // entry passes.
        var best = scored.Where(x => !x.AtTime).Select(x => x.S).DefaultIfEmpty(0).Max();
        // Adding best + 1 puts every at-time entry above every topic-only hit before Take(max).
        // The final OrderBy(I) restores timeline order, so the caller gets oldest first rather
        // than best first.
        return scored.Where(x => x.AtTime || x.S >= best / 3)
                     .OrderByDescending(x => x.S + (x.AtTime ? best + 1 : 0)).ThenByDescending(x => x.AtTime && IsNight(x.E)).ThenByDescending(x => x.I)
                     .Take(max).OrderBy(x => x.I).Select(x => x.E).ToList();
    }

    /// <summary>One line per entry, in the order given, each labelled with its day and, given the game, how long ago it was.</summary>
    public static string Format(IEnumerable<Entry> entries, GameState? g = null, int clip = 260)
        => string.Join("\n", entries.Select(e => $"- {(e.Day > 0 ? $"day {e.Day}{(g != null ? " (" + Ago(g, e.Day, IsNight(e)) + ")" : "")}, " : "")}{e.Where}: {Prompts.Clip(e.Text, clip)}"));

    /// <summary>The block a character is reminded from: the best matches in their own history against what was just said. The nights just gone are left out -
    /// they already go in as their own lines (LastNights).</summary>
    public static string RecallBlock(GameState g, NpcUser u, string trigger, int max = 5, Func<Entry, bool>? skip = null, string? heading = null)
    {
        // The nights just gone are excluded here because LastNights already gives them in full;
        // this is combined with any skip the caller passes.
        var hits = Search(Of(g, u), trigger, max, e => skip?.Invoke(e) == true || InRecentNights(g, e), g: g);
        return hits.Count == 0 ? "" : (heading ?? "THIS BRINGS TO MIND (from your own history - these really happened; use them if relevant, don't recite them)") + ":\n" + Format(hits, g) + "\n";
    }

    /// <summary>Searches a character's history when asked about it ("what do you remember about X?"), so the answer comes from what actually happened - or says it can't recall, rather than inventing it.
    /// The subject here is whoever the block is about - the person themselves or the one asking about them.
    /// Times such as "last night" or "day 12" are turned into day numbers and matched against the recorded day (TimeIn).</summary>
    public static string LookupBlock(GameState g, NpcUser u, string query, string who = "YOU", Func<Entry, bool>? skip = null)
    {
        // A higher minimum share of 0.5 is used here, so a direct question needs a closer match
        // than the 0.2 used for passive recall.
        var hits = Search(Of(g, u), query, 8, skip, 0.5, g);
        return hits.Count == 0
            ? $"{who} LOOKED BACK THROUGH {(who == "YOU" ? "YOUR" : "THEIR")} HISTORY FOR \"{Prompts.Clip(query, 80)}\" AND FOUND NOTHING. {(who == "YOU" ? "You don't" : "They don't")} know or don't remember: say so honestly (or bluff, only if that fits {(who == "YOU" ? "you" : "them")}), never invent a memory.\n"
            : $"{who} LOOKED BACK THROUGH {(who == "YOU" ? "YOUR" : "THEIR")} HISTORY FOR \"{Prompts.Clip(query, 80)}\" AND FOUND (oldest first):\n{Format(hits, g)}\n";
    }

    /// <summary>The day a dated night note is about ("Day 19, at ..." / "Day 19, from ..."), or null for any other note.</summary>
    public static int? NightNoteDay(string note)
    {
        var m = Regex.Match(note, @"^Day (\d+), (?:'|at |from )");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    // a witnessed moment's note - "at X, I saw ..." (up close) or "from Y I could see ..." - overlaps the 'seen' entry of the same day; this keeps the history from carrying it twice
    [System.Text.RegularExpressions.GeneratedRegex("^Day \\d+, (?:at .+?, I saw|from .+? I could see)")]
    private static partial Regex WitnessNote();

    /// <summary>
    /// Events, plans, witnessed scenes and dated night notes count as night entries; DMs, posts and
    /// chats never do.
    /// </summary>
    public static bool IsNight(Entry e) => e.Source is "event" or "plan" or "seen" || (e.Source == "note" && NightNoteDay(e.Text) != null);

    /// <summary>A day counts as last night only if it's at most two behind the present and actually about a night.</summary>
    public static bool InRecentNights(GameState g, Entry e) => e.Day >= 1 && e.Day >= g.Day - 2 && e.Day < g.Day && IsNight(e);

    public static string Ago(GameState g, int day, bool night)
    {
        var n = g.Day - day;
        // Zero or more days back are described in words. Tomorrow is -1, and anything further
        // ahead becomes "in N days"; past ten, the count is printed as digits.
        return n switch { >= 0 => n switch { 0 => night ? "tonight" : "today", 1 => night ? "last night" : "yesterday", 2 => night ? "the night before last" : "two days ago", _ => Number(n) + " days ago" }, -1 => "tomorrow", < -1 => "in " + Number(-n) + " days" };
    }

    /// <summary>A moment someone asked for: the days they mean (each with whether only its night was meant)
    /// and the words the search is really about.</summary>
    public sealed record TimeQuery(Dictionary<int, bool> Days, string Rest);

    /// <summary>Turns the times in what someone asks - a day number, "last night", "a few days ago", a weekday
    /// ("last friday"), "last week" - into the days they point at, and leaves the rest of the text to
    /// Terms, so they're not matched on as words. Null when no time is named.</summary>
    public static TimeQuery? TimeIn(GameState g, string text)
    {
        var days = new Dictionary<int, bool>();
        // Days outside 1..today are ignored. A day named twice stays night-only only if both
        // mentions meant the night, so "yesterday" plus "last night" asks for the whole day.
        void Add(int day, bool night) { if (day < 1 || day > g.Day) return; days[day] = days.TryGetValue(day, out var was) ? was && night : night; }
        var rest = text.ToLowerInvariant();
        // Each match is replaced with a space after it is handled, so later patterns can't match
        // the same words again. That makes the order of the Term calls matter.
        void Term(string pattern, Action<Match> each) => rest = Regex.Replace(rest, pattern, m => { each(m); return " "; });
        var today = g.Day;
        // The longer phrases run first: "night before last" must be consumed before "last night"
        // could match inside it, and "day before yesterday" before the bare "yesterday".
        Term(@"\b(?:the )?night before last\b", _ => Add(today - 2, night: true));
        Term(@"\b(?:the )?day before yesterday\b", _ => Add(today - 2, night: false));
        Term(@"\b(?:last (?:night|evening)|yesterday (?:night|evening))(?:'s)?\b", _ => Add(today - 1, night: true));
        Term(@"\byesterday(?:'s)?\b", _ => Add(today - 1, night: false));
        Term(@"\bthe other (?:night|evening)\b", _ => { for (var d = 2; d <= 4; d++) Add(today - d, night: true); });
        Term(@"\b(?:the other day|a few days (?:ago|back)|a couple (?:of )?days (?:ago|back))\b", _ => { for (var d = 2; d <= 4; d++) Add(today - d, night: false); });
        Term(@"\b(\d+|one|two|three|four|five|six|seven|eight|nine|ten) (days?|nights?) (?:ago|back)\b", m =>
        {
            var raw = m.Groups[1].Value;
            // Number words map to their index in Numbers, so "three" gives 3. Only one to ten
            // reach this point, so the lookup never returns -1.
            var n = int.TryParse(raw, out var v) ? v : Array.IndexOf(Numbers, raw);
            Add(today - n, night: m.Groups[2].Value.StartsWith("night"));
        });
        Term(@"\blast week(?:'s)?\b", _ => { for (var d = 1; d <= 7; d++) Add(today - d, night: false); });
        Term(@"\bday (\d+)\b", m => Add(int.Parse(m.Groups[1].Value), night: false));
        // Weekday phrases are recognised only when the game day maps to a calendar date; otherwise
        // they stay in the text as ordinary words.
        if (g.DateOf(today) is { } now)
            Term(@"\blast (" + string.Join("|", Weekdays) + ")(?:'s)?( night| evening)?\b", m =>
            {
                // This counts days back to the named weekday. On a wednesday (3) asking for "last
                // friday" (5): (3 - 5 + 7) % 7 = 5 days ago.
                var ago = ((int)now.DayOfWeek - Array.IndexOf(Weekdays, m.Groups[1].Value) + 7) % 7;
                Add(today - (ago == 0 ? 7 : ago), night: m.Groups[2].Success);  // a weekday means the one just gone ("last friday" on a friday = a week ago)
            });
        return days.Count == 0 ? null : new TimeQuery(days, rest);
    }

    /// <summary>What happened on each of the last two nights - in full, not compressed - so a question arriving in the morning
    /// ("do you remember last night?") is answered from what was actually there.</summary>
    public static string LastNights(GameState g, NpcUser u, IReadOnlyList<Entry>? history = null)
    {
        // Before day 2 there is no completed night to report.
        if (g.Day < 2) return "";
        history ??= Of(g, u);
        var sb = new StringBuilder();
        foreach (var (day, when) in new[] { (Day: g.Day - 1, "LAST NIGHT"), (Day: g.Day - 2, "THE NIGHT BEFORE") })
        {
            if (day < 1) continue;
            var ns = history.Where(e => e.Day == day && IsNight(e)).ToList();
            if (ns.Count > 0) sb.AppendLine($"{when} (the night of {g.DayLong(day)}), what you were part of or saw yourself:\n" + Format(ns, clip: 500));
            else if (day == g.Day - 1) sb.AppendLine($"LAST NIGHT (the night of {g.DayLong(day)}): you weren't part of anything and saw nothing happen. Whatever happened, you know only what you've been told.");
        }
        return sb.ToString();
    }

    /// <summary>The character's own recent life - the nights just gone, then who they've dealt with, their own recent posts, and any plans with or involving
    /// them - as something to write against, so a reply doesn't invent what isn't there.</summary>
    public static string RecentLife(GameState g, NpcUser u, int days = 3)
    {
        static string Answer(EventInvite i) => i.Accepted == true ? "said yes" : i.Accepted == false ? "said no" : "hasn't answered";
        var sb = new StringBuilder();
        var since = g.Day - days;
        sb.Append(LastNights(g, u));

        // who they've been in touch with lately: handle and where, with the latest day
        var contacts = new Dictionary<string, (string Where, int Day)>();
        void Contact(string handle, string where, int day)
        {
            if (string.IsNullOrEmpty(handle) || handle.Equals(u.Handle, StringComparison.OrdinalIgnoreCase)) return;
            var key = handle + "|" + where;
            // Contacts are keyed by handle and place, and each key keeps its latest day. They are
            // grouped by handle below.
            if (!contacts.TryGetValue(key, out var cur) || cur.Day < day) contacts[key] = (where, day);
        }
        foreach (var p in g.Players.Values)                                              // private messages, whoever they've been talking to lately
            if (p.Dms.TryGetValue(u.Id, out var d)) if (d.Messages.LastOrDefault(m => m.Day >= since) is { } dm) Contact(p.Handle, "DMs", dm.Day);
        foreach (var c in g.Groups.Where(c => c.WasEverMember(u.Id))) foreach (var m in c.VisibleTo(u.Id).Where(m => !m.System && m.Day >= since)) Contact(Prompts.HandleOf(g, m.AuthorId), $"group \"{c.Name}\"", m.Day);
        foreach (var c in g.CharacterChats.Where(c => c.Day >= since && (c.FromId == u.Id || c.ToId == u.Id))) Contact(Prompts.HandleOf(g, c.FromId == u.Id ? c.ToId : c.FromId), "private chat", c.Day);
        // As in Of, the first post with each id wins.
        var byId = new Dictionary<string, Post>(); foreach (var p in g.Posts) byId.TryAdd(p.Id, p);
        foreach (var p in g.Posts.Where(p => p.Day >= since && p.ReplyToId != null))      // a reply names whoever they're replying to
            if (byId.GetValueOrDefault(p.ReplyToId!) is { } to) { if (p.AuthorId == u.Id) Contact(Prompts.HandleOf(g, to.AuthorId), "public replies", p.Day); else if (to.AuthorId == u.Id) Contact(Prompts.HandleOf(g, p.AuthorId), "public replies", p.Day); }
        if (contacts.Count > 0)
            sb.AppendLine("PEOPLE YOU'VE DEALT WITH LATELY: " + string.Join("; ", contacts.GroupBy(x => x.Key.Split('|')[0]).Select(x => new { h = x.Key, Day = x.Max(y => y.Value.Day), w = x.Select(y => y.Value.Where).Distinct() })
                .OrderByDescending(x => x.Day).Take(Prompts.More(8)).Select(x => $"@{x.h} ({string.Join(", ", x.w)}, day {x.Day})")));

        // their own last few posts, replies included
        var recent = g.Posts.Where(p => p.AuthorId == u.Id && !p.IsSystem && (p.Text.Length > 0 || p.Picture != null)).TakeLast(3).ToList();
        if (recent.Count > 0) sb.AppendLine("YOUR OWN RECENT POSTS: " + string.Join(" | ", recent.Select(p => $"day {p.Day}{(p.ReplyToId != null ? " (a reply)" : "")}: \"{Prompts.Clip(p.Said, 140)}\"")));

        // tonight's plans they host or are invited to
        var tonight = new List<string>();
        foreach (var e in g.CharacterPlans.Where(e => e.Day == g.Day))                  // characters' plans for tonight
        {
            if (e.OrganizerId == u.Id) tonight.Add($"you're hosting \"" + e.Topic + "\"" + (e.Invites.Count > 0 ? " (invited: " + string.Join(", ", e.Invites.Select(i => "@" + Prompts.HandleOf(g, i.UserId) + " " + Answer(i))) + ")" : ""));
            else if (e.Invites.FirstOrDefault(i => i.UserId == u.Id) is { } iv) tonight.Add($"@{Prompts.HandleOf(g, e.OrganizerId ?? "")} invited you to \"{e.Topic}\" ({(iv.Accepted == true ? "said yes" : iv.Accepted == false ? "said no" : "hasn't answered")})");
        }
        foreach (var p in g.Players.Values) if (p.Plan is { } pl && pl.Day == g.Day && pl.Invites.FirstOrDefault(i => i.UserId == u.Id) is { } pi)
                tonight.Add($"@{p.Handle} invited you to \"{pl.Topic}\" ({(pi.Accepted == true ? "said yes" : pi.Accepted == false ? "said no" : "hasn't answered")})");
        if (tonight.Count > 0) sb.AppendLine("TONIGHT: " + string.Join("; ", tonight));

        var upcoming = new List<string>();                                 // plans for later days
        foreach (var e in g.CharacterPlans.Where(e => e.Day > g.Day).Concat(g.Players.Values.Where(p => !p.Left).SelectMany(p => p.PlansAhead)).OrderBy(e => e.Day))
        {
            var when = g.DayLabel(e.Day);
            if (e.OrganizerId == u.Id) upcoming.Add($"{when}: you're hosting \"{e.Topic}\"" + (e.Invites.Count > 0 ? " (invited: " + string.Join(", ", e.Invites.Select(i => "@" + Prompts.HandleOf(g, i.UserId) + " " + Answer(i))) + ")" : ""));
            else if (e.Invites.FirstOrDefault(i => i.UserId == u.Id) is { } iv) { var them = e.OrganizerId ?? g.Players.Values.FirstOrDefault(p => p.PlansAhead.Contains(e))?.Id ?? ""; upcoming.Add($"{when}: @{Prompts.HandleOf(g, them)} invited you to \"{e.Topic}\" ({(iv.Accepted == true ? "said yes" : iv.Accepted == false ? "said no" : "hasn't answered")})"); }
        }
        if (upcoming.Count > 0) sb.AppendLine("COMING UP (plans for later nights): " + string.Join("; ", upcoming));
        // Returns an empty string when there is nothing to report in any section.
        return sb.Length > 0 ? sb.ToString() : "";
    }

    static string Number(int n) => n < Numbers.Length ? Numbers[n] : n.ToString();
    static readonly string[] Numbers = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
    static readonly string[] Weekdays = { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };
}
