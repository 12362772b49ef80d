using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>Cancel plans you or an NPC made ahead: drop the event, tell the people who'd been told
    /// they were coming, and rub it out of everybody's calendar. They're told it went to the people who
    /// had accepted it only — an invitee hasn't been told yet, and was never coming.</summary>
    private static void CallOffPlanAhead(GameState g, string organizerId, DayEvent plan)
    {
        var organizer = g.PlayerById(organizerId);
        if (organizer != null) organizer.PlansAhead.Remove(plan);
        else g.CharacterPlans.Remove(plan);
        // Calendar lines for plans are keyed by By == "plan" and Note == the plan's Id.
        g.Calendar.RemoveAll(e => e.By == "plan" && e.Note == plan.Id);

        var day = g.DayLabel(plan.Day);
        // Falls back to "Someone" when the organizer is neither a player nor a known character.
        var name = organizer?.Name ?? (g.Users.TryGetValue(organizerId, out var c) ? c.Name : "Someone");
        var who = Prompts.HandleOf(g, organizerId);
        var replies = plan.Invites
            .Where(i => i.Accepted == true && i.UserId != organizerId);

        foreach (var reply in replies)
        {
            var go = g.PlayerById(reply.UserId);
            if (go != null)
                go.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, UserId = organizerId, Text = $"📅 {name} called off {day}: {plan.Title}" });
            else if (g.Users.TryGetValue(reply.UserId, out var invitee))
                Remember(invitee, $"Day {g.Day}: @{who} called off our plans for {day} (\"{Prompts.Clip(plan.Topic ?? "", 60)}\")", BioLength);
        }
        if (organizer != null) organizer.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, Text = $"You called off your plans for {day}: {plan.Title}" });
        else if (g.Users.TryGetValue(organizerId, out var c2))
            Remember(c2, $"Day {g.Day}: I called off my plans for {day} (\"{Prompts.Clip(plan.Topic ?? "", 60)}\")", BioLength);
    }

    /// <summary>Keep the organizer's calendar entry in step with who will really be there.</summary>
    private static void SyncPlanCalendar(GameState g, DayEvent plan, string organizerId)
    {
        // A called-off plan must not get its calendar line back from a late reply.
        if (CalledOff(g, plan)) return;
        // The organizer always comes first and is listed once, even when they also appear as an
        // accepted invitee.
        var who = plan.Invites.Where(i => i.Accepted == true).Select(i => i.UserId).Prepend(organizerId).Distinct().ToList();
        var existing = g.Calendar.FirstOrDefault(e => e.By == "plan" && e.Note == plan.Id);
        if (existing != null) { existing.For = who; return; }
        g.AddToCalendar(plan.Day, "📅 " + plan.Title, who, "plan", note: plan.Id);
    }

    /// <summary>Nobody, of anybody's kind, who is playing here any more.</summary>
    internal static bool Gone(GameState g, string id) => g.PlayerById(id) is { } p ? p.Left : g.Users.TryGetValue(id, out var c) && c.Left;

    /// <summary>A plan still to come that neither a character nor a player holds any more has been called off.</summary>
    internal static bool CalledOff(GameState g, DayEvent plan) =>
        plan.Day > g.Day && !g.CharacterPlans.Contains(plan) && AheadOrganizer(g, plan) == null;

    /// <summary>The player who put it on their calendar ahead, while it's still one they could cancel.</summary>
    private static Player? AheadOrganizer(GameState g, DayEvent plan) =>
        g.Players.Values.FirstOrDefault(p => p.PlansAhead.Contains(plan));

    /// <summary>Start the plans made ahead that fall due today: a player gets theirs as tonight's plan,
    /// and character plans close their invites. Ones already past just stop waiting.</summary>
    private static void PlansAheadArrive(GameState g)
    {
        foreach (var me in g.Players.Values)
            foreach (var plan in me.PlansAhead.Where(p => p.Day <= g.Day).ToList())
            {
                me.PlansAhead.Remove(plan);
                // Plans whose day has passed, whose owner left, or whose owner already has a plan
                // tonight are dropped without starting.
                if (plan.Day < g.Day || me.Left || me.Plan != null)
                {
                    // Someone who left takes their calendar line with them.
                    if (me.Left) g.Calendar.RemoveAll(e => e.By == "plan" && e.Note == plan.Id);
                    continue;
                }

                // Invites still unanswered become refusals; anyone who has since left is marked as
                // refused, even if they had accepted.
                foreach (var i in plan.Invites.Where(i => i.Accepted == null))
                {
                    i.Accepted = false; i.Reply = "(no answer)";
                }
                foreach (var i in plan.Invites.Where(i => Gone(g, i.UserId)))
                {
                    i.Accepted = false; i.Reply = "(left Brinobex)";
                }
                // Marks that the invite list is closed once today's attendees are fixed.
                plan.InvitesAnswered = true;

                me.Plan = plan;
                var with = plan.Invites.Where(i => i.Accepted == true).Select(i => "@" + Prompts.HandleOf(g, i.UserId)).ToList();
                me.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, Text = "📅 Tonight: " + plan.Title + (with.Count > 0 ? " with " + string.Join(", ", with) : "") + " (planned ahead)" });
            }
        foreach (var plan in g.CharacterPlans.Where(p => p.Day <= g.Day).ToList())
        {
            // A character plan whose organizer has left is dropped with its calendar line, and no
            // one is told.
            if (Gone(g, plan.OrganizerId))
            {
                // Nobody to hold the date.
                g.CharacterPlans.Remove(plan);
                g.Calendar.RemoveAll(e => e.By == "plan" && e.Note == plan.Id);
                continue;
            }
            foreach (var i in plan.Invites.Where(i => i.Accepted == null)) { i.Accepted = false; i.Reply = "(no answer)"; }
            foreach (var i in plan.Invites.Where(i => Gone(g, i.UserId))) { i.Accepted = false; i.Reply = "(left Brinobex)"; }
            plan.InvitesAnswered = true;
            var org = "@" + Prompts.HandleOf(g, plan.OrganizerId);
            // Only accepted players are told; characters see their plans without notices.
            foreach (var p in plan.Invites.Where(i => i.Accepted == true).Select(i => g.PlayerById(i.UserId)).OfType<Player>())
                p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, UserId = plan.OrganizerId, Text = $"📅 Tonight: {plan.Title} with {org} (planned ahead)" });
        }
    }

    // ----- Direct messages --------------------------------------------------

    /// <summary>Whether this chat is with another player rather than a character.</summary>
    public bool IsPlayerChat(string otherId) { lock (Sync) return State?.IsPlayer(otherId) == true && otherId != CurrentPlayer?.Id; }

    public Player? FindPlayerByHandle(string handle)
    {
        lock (Sync) return State?.Players.Values.FirstOrDefault(p => p.Id != CurrentPlayer?.Id && SameHandle(p.Handle, handle));
    }

    private void SendPlayerDm(string toId, string text, PictureDraft? picture = null)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { Left: false } me) return;
            // You cannot message yourself or someone who has left.
            if (g.PlayerById(toId) is not { Left: false } to || to == me) return;

            var sent = MakePicture(g, picture, me.Id);
            // A message needs text or a picture.
            if (text.Length == 0 && sent == null) return;
            var at = DateTime.UtcNow;
            Thread(me, to.Id).Messages.Add(new DirectMessage { Day = g.Day, FromPlayer = true, Text = text, At = at, Picture = sent });
            var thread = Thread(to, me.Id);
            thread.Messages.Add(new DirectMessage { Day = g.Day, Text = text, At = at, Picture = sent });
            thread.Unread = true;
            var note = "New message from @" + me.Handle + ": " + Prompts.Clip(text.Length > 0 ? text : "📷 a picture", 90);
            // Unread DM notices from one sender fold into one, moved to the end so it shows as
            // newest.
            if (to.Notices.LastOrDefault(n => !n.Read && n.Kind == NoticeKind.Dm && n.UserId == me.Id) is { } last)
            {
                to.Notices.Remove(last); last.Text = note; last.At = at; last.Day = g.Day;
                to.Notices.Add(last);
            }
            else to.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, UserId = me.Id, Text = note, At = at });
        }
        SaveQuietly(); Notify();
    }

    /// <summary>Do what the game engine tells us to about someone's levels.</summary>
    internal void ApplyPropertyChanges(GameState g, IEnumerable<GenPropertyChange>? changes,
        IReadOnlyCollection<string> allowed, string source, IReadOnlyCollection<string> witnesses)
    {
        if (!g.TrackProperties || changes == null || allowed.Count == 0) return;
        // Changes naming someone outside `allowed`, or a handle that resolves to no one, are
        // dropped; the rest are handled one person at a time.
        foreach (var group in changes.Where(c => c != null)
                                     .Select(c => (Id: IdForHandle(g, c.Handle) is { } h && allowed.Contains(h) ? h : null, C: c))
                                     .Where(x => x.Id != null)
                                     .GroupBy(x => x.Id!))
        {
            var id = group.Key;
            var keys = KeyedAccess(g, id);
            if (!g.Properties.TryGetValue(id, out var list)) g.Properties[id] = list = [];
            var current = Prompts.Editable(list);
            var remove = new List<PersonProperty>();

            foreach (var (_, c) in group)
            {
                var text = Prompts.Clip(Prompts.CleanGenerated(c.Text), MaxLevel);
                var op = (c.Op ?? "").Trim().ToLowerInvariant();
                // Index is 1-based against the editable view taken before any change in this
                // batch, so indexes stay put while the batch runs.
                var target = c.Index is >= 1 && c.Index <= current.Count ? current[c.Index - 1] : null;

                // Removals are collected and applied after the loop so that later indexes in the
                // same batch still point at the same entries.
                if (op == "remove" && target != null) { if (!remove.Contains(target)) remove.Add(target); continue; }

                // An update with an out-of-range index or blank text drops through and is treated
                // as an add.
                if (op == "update" && target != null && text.Length > 0)
                {
                    target.Text = text;
                    target.Fades = c.Fades;
                    var newIcon = PersonProperty.CleanIcon(c.Icon);
                    if (newIcon is { Length: > 0 }) target.Icon = newIcon;
                    foreach (var w in witnesses.Where(w => w != id)) target.KnownBy.Add(w);
                    continue;
                }

                if (op is "add" or "update")
                {
                    // Texts under three characters and case-insensitive duplicates of an existing
                    // status are ignored.
                    if (text.Length >= 3 && !list.Any(p => p.Text.Equals(text, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The scenario's own statuses are its engine's to give, whatever the model says.
                        if (ScenarioOnly(g, id, text) is { } owner)
                        {
                            _log.LogInformation("Kept from @{Handle}: \"{Text}\" (only {Scenario}'s rules give that)", Prompts.HandleOf(g, id), text, owner);
                            continue;
                        }
                        var prop = new PersonProperty { Text = text, Day = g.Day, Fades = c.Fades, Source = source, Icon = PersonProperty.CleanIcon(c.Icon) };
                        foreach (var w in witnesses.Where(w => w != id)) prop.KnownBy.Add(w);
                        list.Add(prop);
                        Noted(g, id, prop, now: true);
                    }
                }
            }
            foreach (var p in remove) EndProperty(g, id, p);

            // Trimming runs after adds, so a batch can push a person past six and lose their
            // oldest statuses quietly.
            TrimProperties(g, id, list);
            StatusKeysChanged(g, id, keys);
        }
    }

    /// <summary>Keep a character's properties manageable — the oldest fall off past six.</summary>
    private void TrimProperties(GameState g, string id, List<PersonProperty> list)
    {
        while (Prompts.Editable(list) is { Count: > MaxProperties } s) EndProperty(g, id, s[0], quietly: true);
        // Only the editable view counts toward the cap of six; the entry goes once the list is
        // fully empty.
        if (list.Count == 0) g.Properties.Remove(id);
    }

    /// <summary>The name of the running scenario whose locked status, or one meant for somebody else,
    /// <paramref name="text"/> reads like — null if there is none.</summary>
    internal static string? ScenarioOnly(GameState g, string personId, string text)
    {
        var handle = Prompts.HandleOf(g, personId);
        foreach (var r in g.Scenarios.Where(r => r.Started && !r.Over))
            foreach (var s in r.Spec.Statuses)
            {
                // A status limited to certain handles is off-limits to everyone else; one with an
                // empty Only list applies to anyone.
                var notYours = s.Only.Count > 0 && !s.Only.Any(h => SameHandle(new GameScenarioReader(g).Handle(h), handle));
                if ((s.Locked || notYours) && LooksLike(text, s.Text)) return r.Spec.Name;
            }
        return null;
    }

    /// <summary>Whether two sentences are the same news in different words — two in three of
    /// the shorter one's words (at least three letters) being shared, once small words and
    /// punctuation fall away.</summary>
    internal static bool LooksLike(string a, string b)
    {
        // Only a–z and 0–9 count as word characters after lowercasing, so accented letters split
        // words apart.
        static HashSet<string> Words(string s) => Regex.Split(s.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(w => w.Length > 2 && w is not ("the" or "and" or "has" or "for" or "was" or "now" or "have" or "with" or "from" or "they" or "their"))
            .ToHashSet();
        var x = Words(a); var y = Words(b);
        // With no meaningful words, a text matches nothing, which stops empty or all-stopword
        // statuses from blocking everything.
        if (x.Count == 0 || y.Count == 0) return false;
        var shared = x.Count(y.Contains);
        // Integer form of shared ≥ two thirds of the smaller set. For example, 4 and 6 words need
        // 3 shared (9 ≥ 8); 2 shared would give 6 < 8.
        return shared * 3 >= Math.Min(x.Count, y.Count) * 2;
    }

    /// <summary>Set a status a scenario's trigger promises — once; a trigger that fires again finds
    /// the status already standing. A player sees it in their own Status view; an NPC keeps it as a
    /// memory.</summary>
    internal void GiveScenarioStatus(GameState g, ScenarioRun run, string id, string tag, string text, bool fades, string icon = "")
    {
        if (!g.Properties.TryGetValue(id, out var list)) g.Properties[id] = list = [];
        // With a tag, matching goes by tag alone (text passed empty); untagged statuses match by
        // text. This makes the trigger a no-op when it fires again.
        if (list.Any(p => ScenarioEngine.StatusMatches(p.Tag, p.Text, tag, tag.Length > 0 ? "" : text))) return;
        var keys = KeyedAccess(g, id);
        var def = run.Spec.Statuses.FirstOrDefault(s => s.Id == tag);
        var prop = new PersonProperty
        {
            Text = Prompts.Clip(text, MaxLevel), Day = g.Day, Fades = fades,
            Source = run.Spec.Name, Tag = tag, Locked = def?.Locked ?? false,
            Icon = PersonProperty.CleanIcon(icon is { Length: > 0 } ? icon : def?.Icon),
            Public = def?.Visibility == "public", Hidden = def?.Visibility == "hidden",
        };
        list.Add(prop);
        if (!prop.Hidden) Noted(g, id, prop, now: true); // a hidden status is nobody's to be told about
        StatusKeysChanged(g, id, keys);
    }

    internal void TakeScenarioStatus(GameState g, string id, string tag, string text)
    {
        if (!g.Properties.TryGetValue(id, out var list)) return;
        var keys = KeyedAccess(g, id);
        // ToList snapshots the matches because EndProperty removes from this same list.
        foreach (var p in list.Where(p => ScenarioEngine.StatusMatches(p.Tag, p.Text, tag, tag.Length > 0 ? "" : text)).ToList()) EndProperty(g, id, p);
        if (list.Count == 0) g.Properties.Remove(id);
        StatusKeysChanged(g, id, keys);
    }

    /// <summary>Fading properties end once their person has lived with them for three days.</summary>
    internal void FadeProperties(GameState g)
    {
        // The dictionary is copied because people whose list empties are removed from it inside
        // the loop.
        foreach (var (id, list) in g.Properties.ToList())
        {
            // Days are counted from the day the status was set, e.g. set on day 4, it ends on day
            // 7.
            if (!list.Any(p => p.Fades && g.Day - p.Day >= FadeAfterDays)) continue;
            var keys = KeyedAccess(g, id);
            foreach (var p in list.Where(p => p.Fades && g.Day - p.Day >= FadeAfterDays).ToList()) EndProperty(g, id, p);
            if (list.Count == 0) g.Properties.Remove(id);
            StatusKeysChanged(g, id, keys);
        }
    }

    /// <summary>End one property. <paramref name="quietly"/> when nobody needs telling.</summary>
    private void EndProperty(GameState g, string id, PersonProperty p, bool quietly = false)
    {
        if (g.Properties.TryGetValue(id, out var list)) list.Remove(p);
        if (!quietly && !p.Hidden) Noted(g, id, p, now: false);
    }

    /// <summary>Tell a player, or have a character remember, that a status began or ended.</summary>
    private void Noted(GameState g, string id, PersonProperty p, bool now)
    {
        var text = p.Text;
        var badge = p.Icon is { Length: > 0 } ? p.Icon : "🩹";
        if (g.PlayerById(id) is { } pl)
            pl.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Event, Text = now ? $"{badge} Status: {text}" : $"{badge} No longer: {text}" });
        else if (g.Users.TryGetValue(id, out var c))
            Remember(c, now ? $"Day {g.Day}: now true about me: {text}" : $"Day {g.Day}: no longer true about me: {text}", BioLength);
        _log.LogInformation("@{Handle} {What}: {Text}", Prompts.HandleOf(g, id), now ? "now" : "no longer", text);
    }

    // ----- Public games & progress ------------------------------------------

    /// <summary>who is hosting (and which world), if this game is one other players can join.</summary>
    public PublicGame? PublicGameNow()
    {
        lock (Sync)
        {
            if (State is not { } g || !g.Multiplayer || string.IsNullOrEmpty(g.JoinCode)) return null;
            // A non-dedicated game is listed only when the host made it public.
            if (!Dedicated && !g.Public) return null; // a private hosted game — only your room code works
            // On a dedicated server the host is a machine, so it is left out of the count; people
            // still arriving are counted.
            var players = g.Players.Values.Count(p => !p.Left && (!Dedicated || p.Id != g.HostId)) + g.Arriving.Count(p => !p.Left); // a dedicated host doesn't count as a player
            return new PublicGame(Server?.Name ?? "", g.World.Name, players, g.Lobby, Dedicated, Server?.JoinCode is { Length: > 0 } ? Server.JoinCode : g.JoinCode);
        }
    }

    /// <summary>A public game to list — but a dedicated server may keep the listing to itself.</summary>
    public PublicGame? ListedGame(PublicSettings s) => Dedicated && !s.Listed ? null : PublicGameNow();

    /// <summary>Flip whether your hosted game is in the Public list. Only the host of a
    /// non-dedicated multiplayer game can.</summary>
    public void SetPublic(bool on)
    {
        // Checked outside the lock; only the host may change this.
        if (!ByHost) return;
        lock (Sync)
        {
            if (State is not { } g || !g.Multiplayer || Dedicated) return;
            g.Public = on;
        }
        SaveQuietly(); Notify();
    }

    /// <summary>How far <paramref name="targetId"/> is through their activity, as seen by
    /// <paramref name="readerId"/> — null where that reader does not read progress.</summary>
    public ProgressReading? ProgressReadingFor(string readerId, string targetId)
    {
        lock (Sync)
        {
            if (State is not { } g) return null;
            return ReadingOf(g, readerId, targetId);
        }
    }

    internal static ProgressReading? ReadingOf(GameState g, string readerId, string targetId)
    {
        if (!g.ReadProgress || string.IsNullOrEmpty(readerId) || readerId == targetId) return null;
        // A player reads with their own stats; a character reads only if it is a main one. Anyone
        // who has left reads nothing.
        var reader = g.PlayerById(readerId) is { } p ? (p.Left ? null : (IProgress?)p)
            : g.Users.TryGetValue(readerId, out var c) && c.IsMain && !c.Left ? ProgressOf(c) : null;
        if (reader == null) return null;
        // A player target counts while still in the game, a character only while g.InRace holds;
        // with no active milestone there is nothing to read.
        var target = (g.PlayerById(targetId) is { } t ? !t.Left
            : g.Users.TryGetValue(targetId, out var c2) && g.InRace(c2))
            ? g.ActiveMilestoneOf(targetId) : null;
        if (target == null) return null;
        // The day is part of the seed, so a reader's guess about one milestone can shift from day
        // to day but never within a day.
        return Read(reader, target.Progress, Seed($"{readerId}|{targetId}|{target.Id}|{g.Day}"));
    }

    internal static ProgressReading? Read(IProgress reader, int progress, double seed)
    {
        var eff = Eff(reader, reader.Stats.Empathy);
        var bands = BandsFor(eff);
        var width = (double)MaxLevel / bands;
        // The true progress is nudged by up to ±MisreadAtOne/eff: seed 0 pulls it down by the full
        // amount, 0.5 leaves it unchanged, 1 pushes it up. Higher effective empathy shrinks the
        // error, and the result is clamped to 0..MaxLevel.
        var at = Math.Clamp(progress + ((seed * 2 - 1) * MisreadAtOne / eff), 0, MaxLevel);
        // Min keeps a reading exactly at MaxLevel in the top band instead of one past it. For
        // example, with 3 bands and a MaxLevel of 100, width is 33.3, so 100/33.3 would give 3
        // without the Min.
        var i = Math.Min(bands - 1, (int)(at / width));
        // Band edges are rounded back to whole numbers, so with 3 bands out of 100 they come out
        // as 0–33, 33–67 and 67–100.
        var lo = (int)Math.Round(i * width);
        var hi = (int)Math.Round((i + 1) * width);
        var (phrase, lead) = Words(lo, hi);
        return new ProgressReading(lo, hi, phrase, lead, bands);
    }

    /// <summary>empathy 1 → 3 bands; 10 → 7.</summary>
    internal static int BandsFor(double effectiveEmpathy) => 3 + (int)(Math.Max(0, effectiveEmpathy - 1) / 2.0);

    /// <summary>What a reading calls it, on its own and as words leading into what they're working on.</summary>
    internal static (string Phrase, string InAStatus) Words(int low, int high)
    {
        // The edge bands win over the middle ones, so the lowest band always reads "Only starting"
        // and the top band "Close", whatever their midpoints.
        if (low <= 0) return ("Only starting", "only starting on");
        if (high >= MaxLevel) return ("Close", "close to");
        var mid = (low + high) / 2;
        if (mid < 38) return ("Making headway", "making headway with");
        return mid < 62 ? ("About halfway", "about halfway through") : ("Well along", "well along with");
    }

    /// <summary>A character's reading of the person they're with, as half a line in their own voice.</summary>
    internal static string ReadingLine(GameState g, NpcUser reader, string targetId) =>
        ReadingOf(g, reader.Id, targetId) is { } read
            ? $" You sense they're {read.Phrase} whatever they're working towards."
            : "";

    private static double Seed(string key)
    {
        uint h = 2166136261u;
        // FNV-1a over the key's UTF-16 units, so the same reader, target, milestone and day always
        // yield the same misreading; asking twice on one day gives one answer.
        foreach (var c in key) h = (h ^ c) * 16777619u;
        // The result is 0.0000..0.9999 in steps of 1/10000, never 1.
        return (h % 10000) / 10000.0;
    }

    internal static Recruiter RecruiterOf(Player me) => new(
        me.Id, me.Handle, me.Followers, me.Reputation, me,
        u => me.Dms.TryGetValue(u.Id, out var t) && t.Messages.Count > 0
             || u.MemoriesAbout(me.Handle).Any());

    internal static Recruiter RecruiterOf(GameState g, NpcUser leader) => new(
        leader.Id, leader.Handle, leader.FollowerCount, leader.Reputation, StatsFor(leader),
        u => CharacterDms.CharacterThread(g, leader.Id, u.Id).Count > 0
             || u.MemoriesAbout(leader.Handle).Any());

    private double RollToJoin() => JoinRoll?.Invoke() ?? _rng.NextDouble();
}
