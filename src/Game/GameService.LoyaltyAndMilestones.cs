using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    // — Lobby: everyone pre-game ————————————————————————

    /// <summary>Be somebody, before the world is made. A pack character waiting
    /// in the lobby can be chosen; otherwise the typed name/handle/words are used.</summary>
    public string? LobbyChoose(string packHandle, string name = "", string handle = "",
        string bio = "", string appearance = "")
    {
        lock (Sync)
        {
            var g = State;
            if (g == null || !g.Lobby || CurrentPlayer is not { } me)
                return "The lobby has closed.";
            if (g.Gathering)
                return "The world isn't made yet: you choose who you play once it is.";
            if (g.LobbyReady.Contains(me.Id)) return "You've already chosen.";

            var oldId = me.Id;
            if (!string.IsNullOrWhiteSpace(packHandle))
            {
                // The player is taken out under their old id because claiming a pack character may
                // give them a new one. They are put back under whatever id they end with, even
                // when the claim fails, so they never drop out of Players.
                g.Players.Remove(oldId);
                var taken = ClaimPackCharacter(g, me, packHandle);
                g.Players[me.Id] = me;
                if (!taken) return "Someone else has just picked them: choose someone else.";
                // Past lobby chat follows the player to their new id, so their earlier messages
                // still show as theirs after taking over a pack character.
                if (me.Id != oldId)
                    foreach (var m in g.LobbyChat.Where(m => m.PlayerId == oldId))
                        m.PlayerId = me.Id;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(name)) return "Pick a display name.";
                me.Name = Prompts.Clip(name.Trim(), 40);
                var wantedHandle = string.IsNullOrWhiteSpace(handle) ? me.Name : handle;
                // Handles are compared in cleaned form, so typing the handle they already have
                // keeps it as it is rather than minting a numbered variant.
                if (CleanHandle(wantedHandle) != me.Handle)
                {
                    // Blanked first so that, if UniqueHandle looks at handles already in the game,
                    // this player's own old handle is not among them.
                    me.Handle = "";
                    me.Handle = UniqueHandle(g, wantedHandle);
                }
                me.Bio = Prompts.Clip((bio ?? "").Trim(), BioLength);
                me.Appearance = Prompts.Clip((appearance ?? "").Trim(), 300);
            }
            // Ready is recorded only after every early return above, so a failed pick or a missing
            // name leaves the player free to choose again.
            g.LobbyReady.Add(me.Id);
            g.LobbyChat.Add(new LobbyMessage
            {
                PlayerId = "", Name = "",
                Text = $"{me.Name} (@{me.Handle}) is ready."
            });
        }
        // Notify runs outside the lock so listeners that read State do not run while Sync is held.
        Notify();
        return null;
    }

    // — Loyalty: loose NPCs in someone's inner circle ——————————
    internal Func<double>? LoyaltyRoll { get; set; }

    /// <summary>How devoted this NPC is to this owner. Default, for anyone who's
    /// never been touched by this system.</summary>
    public static int LoyaltyOf(NpcUser u, string ownerId) =>
        u.Loyalty.TryGetValue(ownerId, out var v) ? v : StartLoyalty;

    /// <summary>
    /// Bands run from the top. For example, 80 or more is "devoted", 55 to 79 "loyal", 40 to 54
    /// "cooling", then "drifting" down to WaveringBelow and "wavering" below it.
    /// </summary>
    public static string LoyaltyWord(int loyalty) => loyalty >= 80 ? "devoted" : loyalty >= 55 ? "loyal"
        : loyalty >= 40 ? "cooling" : loyalty >= WaveringBelow ? "drifting" : "wavering";

    /// <summary>Chance per dawn that someone who's wavering leaves for good.</summary>
    public static double LeaveChance(int loyalty) =>
        loyalty >= WaveringBelow ? 0 : (WaveringBelow - loyalty) * 0.012;

    /// <summary>Whether someone may drift out of this owner's circle: only while
    /// loyalty is on, outside story circles, and when they're not locked in.</summary>
    internal static bool CanDriftAway(GameState g, NpcUser u, string ownerId) =>
        g.CircleLoyalty && !g.StoryCircles && !u.LockedIn.Contains(ownerId);

    /// <summary>A short readable line about where a voice in your circle stands :
    /// "loyal", "cooling · open to other offers", "wavering · 12% chance they
    /// leave at dawn". Empty outside the option, or for anyone who isn't in the circle.</summary>
    public static string LoyaltyLine(GameState g, NpcUser u, string ownerId)
    {
        if (!g.CircleLoyalty || !u.CircleOf.Contains(ownerId)) return "";
        var v = LoyaltyOf(u, ownerId);
        var line = LoyaltyWord(v);
        // Locked-in members only ever see the bare mood word, never a leave chance or poaching
        // hint.
        if (u.LockedIn.Contains(ownerId)) return line;
        if (CanDriftAway(g, u, ownerId) && LeaveChance(v) > 0)
            line += $" · {Math.Round(LeaveChance(v) * 100)}% chance they leave at dawn";
        else if (v < OpenBelow && g.Recruiting) line += " · open to other offers";
        return line;
    }

    private static void StartLoyaltyIn(GameState g, NpcUser u, string ownerId)
    {
        if (!g.CircleLoyalty) return;
        u.Loyalty[ownerId] = StartLoyalty;
        u.LoyaltyContact[ownerId] = g.Day;
    }

    private static void ForgetLoyalty(NpcUser u, string ownerId)
    {
        u.Loyalty.Remove(ownerId);
        u.LoyaltyContact.Remove(ownerId);
    }

    /// <summary>Nudges one NPC's loyalty to one owner, and says so when it changes
    /// which word applies: loyalty is a number, but what the user sees is a mood.</summary>
    private void ChangeLoyalty(GameState g, NpcUser u, string ownerId, int delta)
    {
        if (!g.CircleLoyalty || delta == 0 || !u.CircleOf.Contains(ownerId)) return;
        var before = LoyaltyOf(u, ownerId);
        // Clamped to 0..MaxLevel, so repeated broken promises or long silences cannot push the
        // value below 0.
        var after = Math.Clamp(before + delta, 0, MaxLevel);
        u.Loyalty[ownerId] = after;
        // Only a fall that crosses into a new word is announced. Rises and moves within one band
        // change the number silently.
        if (after >= before || LoyaltyWord(after) == LoyaltyWord(before)) return;

        var feel = LoyaltyWord(after);
        var ownerHandle = Prompts.HandleOf(g, ownerId);
        Remember(u, $"Day {g.Day}: my loyalty to @{ownerHandle} and their circle is {feel} now: we've hardly been in touch.");
        var p = g.PlayerById(ownerId);
        // A player who has left gets no notice. An NPC owner gets a memory instead, unless they
        // have left too.
        if (p != null && !p.Left)
            p.Notices.Add(new Notice
            {
                Day = g.Day, Kind = NoticeKind.System, UserId = u.Id,
                Text = $"🫥 {u.Name}'s loyalty to you is {feel} now ({LoyaltyLine(g, u, ownerId)}). A message or a plan together would help."
            });
        else if (g.Users.TryGetValue(ownerId, out var owner) && !owner.Left)
            Remember(owner, $"Day {g.Day}: @{u.Handle}'s loyalty to me is {feel} now: we've hardly been in touch.");
    }

    /// <summary>A promise does a real favour for its receiver, so keeping one
    /// raises loyalty and breaking one costs twice as much. Whichever side is in
    /// the other one's circle is the one whose loyalty moves.</summary>
    internal void LoyaltyPromiseSettled(GameState g, string byId, string toId, bool kept)
    {
        if (!g.CircleLoyalty) return;
        var delta = kept ? LoyaltyPromiseKept : LoyaltyPromiseBroken;
        // The receiver is checked first. If each is in the other's circle, only the receiver's
        // loyalty moves. If neither is, nothing changes.
        if (g.Users.TryGetValue(toId, out var receiver) && receiver.CircleOf.Contains(byId))
            ChangeLoyalty(g, receiver, byId, delta);
        else if (g.Users.TryGetValue(byId, out var maker) && maker.CircleOf.Contains(toId))
            ChangeLoyalty(g, maker, toId, delta);
    }

    /// <summary>Did this owner and this NPC exchange direct messages that day?</summary>
    private static bool MessagedOn(GameState g, string ownerId, NpcUser u, int day)
    {
        var p = g.PlayerById(ownerId);
        return p != null
            ? p.Dms.TryGetValue(u.Id, out var t) && t.Messages.Any(m => m.Day == day)
            : CharacterDms.CharacterThread(g, ownerId, u.Id).Any(c => c.day == day);
    }

    /// <summary>Whether the two shared a scene that day: one of the owner's
    /// scenes involving the NPC, or a character plan involving both.</summary>
    private static bool SharedSceneOn(GameState g, string ownerId, NpcUser u, int day) =>
        g.ScenesOf(ownerId).Any(e => e.Day == day && e.Involves(u.Id))
        || g.CharacterPlans.Concat(g.PastPlans)
            .Any(e => e.Day == day && e.Involves(u.Id) && e.Involves(ownerId));

    /// <summary>End of day: walk every main character's circle and settle how
    /// loyal each NPC feels. A message or a shared scene that day raises it,
    /// helping with the owner's active goal adds a little, and three days or more
    /// without contact let it drift down at a pace set by how they feel about the
    /// owner. Then anyone wavering may leave.</summary>
    internal void LoyaltyAtDawn(GameState g, int ended)
    {
        if (!g.CircleLoyalty || g.NoCircles) return;
        foreach (var u in g.MainCharacters.ToList())
        {
            foreach (var ownerId in u.CircleOf.ToList())
            {
                // Skipping gone owners also leaves their contact date untouched, so it does not
                // count against the member later.
                if (OwnerGone(g, ownerId)) continue; // drifting from someone who's left is pointless and unsettling
                if (u.LockedIn.Contains(ownerId)) continue;
                // A first-time entry starts its contact clock at today, so nobody already in a
                // circle is charged for days before tracking began.
                u.LoyaltyContact.TryAdd(ownerId, ended);
                var gain = 0;
                var talked = MessagedOn(g, ownerId, u, ended);      // a DM either way
                var sharedScene = SharedSceneOn(g, ownerId, u, ended);
                if (talked) gain += LoyaltyFromMessages;
                if (sharedScene) gain += LoyaltyFromScene;                    // experiences count for more than words
                var milestone = g.ActiveMilestoneOf(ownerId);
                if (milestone != null && milestone.Objectives.Any(o => o.Helpers.Contains(u.Id))
                    && CanHelpWithGoal(g, u, ownerId))
                    gain += LoyaltyFromHelping;
                // Only a DM or a shared scene resets the contact clock. Helping with a goal adds a
                // point but does not count as contact.
                if (talked || sharedScene) u.LoyaltyContact[ownerId] = ended;
                // Staleness counts whole days since last contact. For example, last contact on day
                // 5 and day 8 ending gives 3, the first day drift applies.
                var stale = ended - u.LoyaltyContact[ownerId];
                // Contact and drift can net out. A shared scene (+8) after contact went stale
                // still gains 8 minus the drift, because a scene today resets stale to 0.
                var drift = stale < LoyaltyGraceDays ? 0 : DriftPerDay(u.RelationshipWith(ownerId));
                ChangeLoyalty(g, u, ownerId, gain - drift);
                // ChangeLoyalty writes nothing when the net change is 0, so this makes sure every
                // tracked member has a stored value from now on.
                u.Loyalty.TryAdd(ownerId, StartLoyalty);
            }
        }

        // leaving, after loyalty has been settled for everyone
        foreach (var u in g.MainCharacters.ToList())
        {
            foreach (var ownerId in u.CircleOf.ToList())
            {
                if (OwnerGone(g, ownerId)) continue;
                if (!CanDriftAway(g, u, ownerId)) continue;
                var chance = LeaveChance(LoyaltyOf(u, ownerId));
                if (chance <= 0) continue;
                // LoyaltyRoll, when set, replaces the random roll, which makes leaving
                // deterministic. A roll below the chance means they leave.
                var roll = LoyaltyRoll?.Invoke() ?? _rng.NextDouble();
                var left = roll < chance;
                _log.LogInformation("@{Handle}, wavering in {Owner}'s circle: {Answer} ({Chance:P0})",
                    u.Handle, ownerId, left ? "leaves" : "stays", chance);
                if (left) DriftAway(g, u, ownerId,
                    JoinRollLine(chance, roll, true).Replace(": yes", ": they left") ?? "");
            }
        }
    }

    /// <summary>Whether an owner id belongs to a player who's left, an NPC who's
    /// been retired, or simply isn't in this game any more : loyalty dates, and
    /// whether someone is open to poaching, don't count for any of those.</summary>
    private static bool OwnerGone(GameState g, string ownerId)
    {
        var p = g.PlayerById(ownerId);
        return p != null ? p.Left : !g.Users.TryGetValue(ownerId, out var n) || n.Left;
    }

    /// <summary>How fast loyalty drifts per day without contact: slowest for
    /// someone who likes the owner, fastest for someone who dislikes them.</summary>
    internal static int DriftPerDay(int opinion) => opinion >= 30 ? 1 : opinion <= -20 ? 3 : 2;

    /// <summary>Leave in a way the world can see: out of the circle, a note for
    /// the owner, and a chronicle line so everybody watching knows why. Used both
    /// when someone's loyalty has run out and when they've joined someone else,
    /// only the wording and why differ. <paramref name="to"/> names the new owner
    /// when someone's gone straight over to another circle; null otherwise.</summary>
    private void DriftAway(GameState g, NpcUser u, string ownerId, string why, string? to = null)
    {
        var whose = g.PlayerById(ownerId);
        // The owner's handle is read before LeaveCircle, so the memory and chronicle text still
        // name the circle they left.
        var ownerHandle = Prompts.HandleOf(g, ownerId);
        LeaveCircle(u, ownerId);
        ForgetLoyalty(u, ownerId);

        var m = g.ActiveMilestoneOf(ownerId);
        // The leaver stops counting as a helper on every objective of the owner's active goal, so
        // the goal bonus at dawn no longer credits them.
        if (m != null) foreach (var o in m.Objectives) o.Helpers.Remove(u.Id);

        var movedOn = to != null ? $" for @{to}'s" : "";
        // This goes in with the 200 that Remember also gets on the owner's side when a member
        // leaves; the loyalty-change memories above are called without it.
        Remember(u, $"Day {g.Day}: I left @{ownerHandle}'s inner circle{movedOn}: we'd drifted apart.", 200);
        if (whose != null)
            whose.Notices.Add(new Notice
            {
                Day = g.Day, Kind = NoticeKind.System, UserId = u.Id,
                Text = to != null
                    ? $"🚪 {u.Name} has gone over to @{to}'s circle: they'd drifted from you. Their slot is free."
                    : $"🚪 {u.Name} has drifted out of your circle ({why}). Their slot is free."
            });
        else if (g.Users.TryGetValue(ownerId, out var owner) && !owner.Left)
            Remember(owner, $"Day {g.Day}: @{u.Handle} left my inner circle{movedOn}: we'd drifted apart.", 200);
        Chronicle(g, to != null
            ? $"@{u.Handle} ({u.Name}) left @{ownerHandle}'s circle for @{to}'s."
            : $"@{u.Handle} ({u.Name}) drifted out of @{ownerHandle}'s circle ({why}).");
    }

    /// <summary>Someone's been won over by another circle: they leave every other
    /// circle they could drift from where their loyalty has fallen below 40.</summary>
    private void RecruitedAway(GameState g, NpcUser u, string newOwnerId)
    {
        if (!g.CircleLoyalty) return;
        // The list is copied because DriftAway removes entries from CircleOf while this loop runs.
        // The new owner's circle is never left.
        foreach (var other in u.CircleOf.Where(o => o != newOwnerId).ToList())
        {
            if (!CanDriftAway(g, u, other)) continue;
            var loyalty = LoyaltyOf(u, other);
            if (loyalty >= OpenBelow) continue; // still loyal enough not to leave just because someone new asked; a recruiter should have to work for it
            DriftAway(g, u, other, "won over", Prompts.HandleOf(g, newOwnerId));
        }
    }

    /// <summary>Someone already in another circle being recruited by yours: their
    /// loyalty to the circle they're most loyal to (full if they're locked in there)
    /// feeds back into the acceptance decision. Returns the loyalty pull away and
    /// a line describing it.</summary>
    internal static (double Pull, string Context) LoyaltyElsewhere(GameState g, NpcUser? u, string askerId)
    {
        if (!g.CircleLoyalty || u == null)
            return (0, "");
        // Owners who have left are ignored, so a circle whose owner is gone exerts no pull.
        var others = u.CircleOf.Where(o => o != askerId
            && !(g.PlayerById(o) is { } p && p.Left)
            && !(g.Users.TryGetValue(o, out var n) && n.Left)).ToList();
        if (others.Count == 0) return (0, "");
        // Only the single strongest tie counts. Ties keep the first owner in CircleOf order.
        var topOwnerId = others.OrderByDescending(o => LoyaltyOf(u, o)).First();
        var level = u.LockedIn.Contains(topOwnerId) ? 100 : LoyaltyOf(u, topOwnerId);
        // Worked numbers: loyalty 10 gives (40 − 10) / 40 = 0.75, and 40 gives 0. Above 40 the
        // value is negative; locked in counts as 100, giving −1.5.
        var pull = (40 - level) / 40.0; // 0 when very loyal to where they are, up to 1 when they're already drifting there
        var topHandle = "@" + Prompts.HandleOf(g, topOwnerId);
        var context = level >= OpenBelow
            ? $"You're already in {topHandle}'s inner circle and you feel {LoyaltyWord(level)} to them."
            : $"You're in {topHandle}'s inner circle, but you've drifted from them: a change might be welcome.";
        return (pull, context);
    }

    /// <summary>Everyone who can hold a goal: every player still in the game and
    /// every main character in the race.</summary>
    private static List<string> MilestoneOwners(GameState g) =>
        g.Players.Values.Where(p => !p.Left).Select(p => p.Id)
            .Concat(g.MainCharacters.Where(g.InRace).Select(u => u.Id)).ToList();

    /// <summary>An id for someone who actually owns goals here: one of this world's
    /// players, or one of its main characters.</summary>
    internal static bool IsMilestoneOwner(GameState g, string id) =>
        g.PlayerById(id) is { Left: false } || (g.Users.TryGetValue(id, out var u) && g.InRace(u));

    /// <summary>Gives anyone who looks like they're without a goal one : either
    /// the next piece of their life's story, or a fresh one. Cheap to call often:
    /// it returns on the spot the rest of the time.</summary>
    public void EnsureMilestone()
    {
        if (State is not { Lobby: false } g) return;
        List<string> owners;
        // The owner list is snapshotted under the lock, then each owner is handled on its own,
        // taking Sync again per owner.
        lock (Sync) owners = MilestoneOwners(g);
        foreach (var ownerId in owners) EnsureMilestone(g, ownerId);
    }

    private void EnsureMilestone(GameState g, string ownerId)
    {
        Milestone? storyLine;
        Milestone? previous;
        bool ownerIsPlayer;
        lock (Sync)
        {
            // The in-flight set keeps a second call from queuing another LLM request while one is
            // pending for this owner.
            if (!IsMilestoneOwner(g, ownerId)
                || g.ActiveMilestoneOf(ownerId) != null || _generatingMilestoneFor.Contains(ownerId))
                return;
            storyLine = NextPackMilestone(g, ownerId);
            if (storyLine != null)
                PlaceMilestone(g, storyLine);            // a pack character's story continues: no LLM
            else
                _generatingMilestoneFor.Add(ownerId);    // one in flight per owner, no matter what else runs
            // previous is read after placement, so for a pack story goal it is the goal just
            // placed. It is only used for the LLM path, where nothing was placed.
            previous = g.MilestonesOf(ownerId).LastOrDefault();
            ownerIsPlayer = g.IsPlayer(ownerId);
        }
        if (storyLine != null) { Notify(); return; }

        // Clear the "in flight" flag whether the LLM answers, errors, or never
        // begins (the worker can stop before running this job: a day skip leaves a
        // backlog). Otherwise this owner is frozen on the old goal for good.
        Action<Exception> clearFlag = _ =>
        {
            lock (Sync) _generatingMilestoneFor.Remove(ownerId);
        };
        if (ownerIsPlayer)
            EnqueueFor(ownerId, "A new goal is taking shape…", () => NewMilestoneAsync(g, ownerId, previous), clearFlag);
        else
            Enqueue($"@{Prompts.HandleOf(g, ownerId)} is setting their sights on something…",
                () => NewMilestoneAsync(g, ownerId, previous), clearFlag);
    }

    private async Task NewMilestoneAsync(GameState g, string ownerId, Milestone? previous)
    {
        try
        {
        string system; string user;
        lock (Sync)
        {
            if (!IsMilestoneOwner(g, ownerId))
                return;
            system = Prompts.SystemNarrator(g.World);
            user = Prompts.NewMilestone(g, ownerId, previous);
        }
        var r = await _llm.ChatJsonAsync<MilestoneGenResult>(system, user);

        // The game can be replaced while the LLM is answering. An answer for an old State is
        // dropped.
        if (!ReferenceEquals(State, g)) return;
        lock (Sync)
        {
            // Rechecked after the await: a pack goal or another path may have given the owner a
            // goal meanwhile, and that must not be doubled.
            if (g.ActiveMilestoneOf(ownerId) != null || !IsMilestoneOwner(g, ownerId)) return;
            var m = new Milestone
            {
                OwnerId = ownerId,
                Title = Fallback(Prompts.CleanGenerated(r.Title), "A turning point"),
                Description = Prompts.CleanGenerated(r.Description),
                CreatedDay = g.Day,
                Objectives = r.Objectives.Select(Prompts.CleanGenerated).Where(o => o.Length > 0).Take(4)
                    .Select(o => new MilestoneObjective { Text = o }).ToList()
            };
            // A goal always ends up with at least one objective, so reviews and helper checks have
            // something to work on.
            if (m.Objectives.Count == 0) m.Objectives.Add(new MilestoneObjective { Text = m.Description });
            PlaceMilestone(g, m);
        }
        }
        finally
        {   // whether we placed one, no-oped, or hit an error: don't leave the owner marked busy
            lock (Sync) _generatingMilestoneFor.Remove(ownerId);
        }
    }

    /// <summary>Puts a goal in place: a notice for a player who owns it, or a
    /// chronicle line and a memory for a character.</summary>
    private void PlaceMilestone(GameState g, Milestone m)
    {
        // The notice uses CurrentDay while the chronicle and memory use g.Day. Callers hold Sync
        // here.
        g.Milestones.Add(m);
        if (g.PlayerById(m.OwnerId) is { } p)
            p.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Level,
                Text = "🏁 New goal: " + m.Title });
        else if (g.Users.TryGetValue(m.OwnerId, out var u))
        {
            Chronicle(g, "@" + u.Handle + " privately set out to: " + m.Title);
            Remember(u, $"Day {g.Day}: I set out to: {m.Title}");
            _log.LogInformation("@{Handle} has a new milestone: {Title}", u.Handle, m.Title);
        }
    }

    /// <summary>End of day: queue a review of how everyone with a goal stands,
    /// judged against the day's activity.</summary>
    private void QueueMilestoneReviews(GameState g, int day)
    {
        foreach (var ownerId in MilestoneOwners(g))
        {
            if (g.IsPlayer(ownerId))
                EnqueueFor(ownerId, "Reflecting on the day…",
                    () => MilestoneReviewAsync(g, ownerId, day),
                    ex => _log.LogWarning(ex, "Milestone review failed"));
            else
                Enqueue($"@{Prompts.HandleOf(g, ownerId)} takes stock of the day…",
                    () => MilestoneReviewAsync(g, ownerId, day),
                    ex => _log.LogWarning(ex, "Milestone review failed"));
        }
    }

    private async Task MilestoneReviewAsync(GameState g, string ownerId, int day)
    {
        string system; string user;
        Milestone? m;
        EvidenceSheet? evidence;
        lock (Sync)
        {
            if (!IsMilestoneOwner(g, ownerId))
                return;
            m = g.ActiveMilestoneOf(ownerId);
            // An owner without a goal gets one started instead of a review. The review does not
            // run for them this time.
            if (m == null) { EnsureMilestone(g, ownerId); return; }   // nothing to review: plan for tomorrow instead
            system = Prompts.SystemNarrator(g.World);
            evidence = g.EvidenceJudging ? new EvidenceSheet(day) : null;
            user = Prompts.MilestoneReview(g, ownerId, m, day, evidence);
        }
        var r = await _llm.ChatJsonAsync<MilestoneReviewResult>(system, user);

        if (!ReferenceEquals(State, g)) return;
        var status = (r.Status ?? "").Trim().ToLowerInvariant();
        lock (Sync)
        {
            // Progress before the update is kept per objective, to work out how far each mark
            // moved for the evidence sheet and the rumour threshold.
            var before = m.Objectives.Select(o => o.Progress).ToList();
            foreach (var u in r.ObjectiveUpdates)
                if (u.Number >= 1 && u.Number <= m.Objectives.Count)
                {
                    var o = m.Objectives[u.Number - 1];
                    // When the model asks to lower a mark, its note is not kept, so the earlier
                    // explanation stays. o.Judged has the final say on the stored value.
                    var qualityCapped = u.Progress < o.Progress;
                    o.Progress = o.Judged(u.Progress);
                    if (!qualityCapped && !string.IsNullOrWhiteSpace(u.Note))
                        o.Note = Prompts.CleanGenerated(u.Note);   // why a mark didn't move, when it didn't
                    evidence?.Credit(o, u.Evidence, o.Progress - before[u.Number - 1]);  // receipts for any mark that moved
                }
            ApplyPropertyChanges(g, r.PropertyChanges, new[] { ownerId }, $"day {day}", new[] { ownerId });
            // DefaultIfEmpty keeps Max from throwing on a goal with no objectives. A rumour needs
            // some mark to move by 20 or more.
            var biggestMove = m.Objectives.Select((o, i) => o.Progress - before[i]).DefaultIfEmpty(0).Max();
            if (g.Rumours && biggestMove >= RumourAfterGain)
            {
                var rumour = Prompts.CleanGenerated(r.Rumour);   // they can come back null/blank
                if (rumour is { Length: > 0 }) PostRumour(g, ownerId, rumour);
            }
            if (status is "completed" or "bypassed")
            {
                m.Status = status == "completed" ? MilestoneStatus.Completed : MilestoneStatus.Bypassed;
                m.ResolvedDay = day;
                m.Reason = Fallback(Prompts.CleanGenerated(r.Reason), status == "completed" ? "They did it." : "The story moved on.");
                // Announcement tracking restarts once the goal resolves.
                m.AnnouncedTo.Clear();
                if (m.Status == MilestoneStatus.Completed) m.CompletedBy = new List<string> { ownerId };
            }
        }
        // Consequences are awaited outside the lock. State is checked again before scoring,
        // because the game may have been replaced during the await.
        if (m.Status == MilestoneStatus.Completed)
        {
            await MilestoneConsequencesAsync(g, m, day);
            if (ReferenceEquals(State, g))
                lock (Sync) ScoreMilestone(g, ownerId, m.Title, day);
        }
        else if (m.Status == MilestoneStatus.Bypassed)
        {
            lock (Sync)
            {
                Chronicle(g, $"{OwnerName(g, ownerId)} gave up on \"{m.Title}\": {m.Reason}", day);
                if (g.Users.TryGetValue(ownerId, out var owner))
                    Remember(owner, $"Day {day}: I gave up on \"{Prompts.Clip(m.Title, 60)}\": {Prompts.Clip(m.Reason ?? "", 100)}", 200);
            }
        }
        // Any resolved goal, completed or given up, is followed at once by a request for the next
        // one.
        if (m.Status != MilestoneStatus.Active) EnsureMilestone(g, ownerId);   // next chapter, or the next one in their story
    }

    /// <summary>A rumour about how someone's going, posted by a random background
    /// user (not the owner) so progress can just be noticed rather than
    /// announced: the player still doesn't know exactly how they're doing.</summary>
    private void PostRumour(GameState g, string ownerId, string text)
    {
        var poster = g.Users.Values
            .Where(u => !u.IsMain && !u.Left && u.Id != ownerId)
            .OrderBy(_ => _rng.Next()).FirstOrDefault();
        GenPost post = poster != null
            ? new GenPost { Handle = poster.Handle, Name = poster.Name, Bio = poster.Bio, Text = Prompts.Clip(text, RepostCommentMax) }
            : new GenPost { Handle = "heardathing", Name = "Heard A Thing", Bio = "I notice things.",
                Text = Prompts.Clip(text, RepostCommentMax) };
        if (AddNpcPost(g, post, null) != null)
            _log.LogInformation("A rumour about @{Handle}'s progress: {Text}", Prompts.HandleOf(g, ownerId), text);
    }

    private static string OwnerName(GameState g, string id)
    {
        if (g.PlayerById(id) is not { } p) return "@" + Prompts.HandleOf(g, id);
        // In single-player games a player is just "The player"; handles are used only in
        // multiplayer.
        return g.Multiplayer ? "@" + p.Handle : "The player";
    }

    private void EndMilestoneOf(GameState g, NpcUser u, int day, string reason)
    {
        var m = g.ActiveMilestoneOf(u.Id);
        if (m == null) return;
        m.Status = MilestoneStatus.Bypassed;
        m.ResolvedDay = day;
        m.Reason = reason;
    }

    /// <summary>Completes someone's current goal at once, off the nightly review; its
    /// consequences, its score and the next goal follow in the background.</summary>
    internal void CompleteGoalNow(GameState g, string ownerId, string reason)
    {
        if (g.ActiveMilestoneOf(ownerId) is not { } m) return;
        var day = g.Day;
        m.Status = MilestoneStatus.Completed;
        m.ResolvedDay = day;
        m.Reason = reason;
        m.AnnouncedTo.Clear();
        m.CompletedBy = new List<string> { ownerId };
        async Task Follow()
        {
            await MilestoneConsequencesAsync(g, m, day);
            if (ReferenceEquals(State, g))
                lock (Sync) ScoreMilestone(g, ownerId, m.Title, day);
            EnsureMilestone(g, ownerId);
        }
        if (g.IsPlayer(ownerId))
            EnqueueFor(ownerId, "A goal is reached…", Follow, ex => _log.LogWarning(ex, "Goal completion failed"));
        else
            Enqueue($"@{Prompts.HandleOf(g, ownerId)} has reached a goal…", Follow, ex => _log.LogWarning(ex, "Goal completion failed"));
    }

    /// <summary>Sets someone a new goal in place of their current one, which is overtaken by it.
    /// The text is also its first objective, so reviews have something to judge.</summary>
    internal void ReplaceGoal(GameState g, string ownerId, string title, string text, string source)
    {
        if (g.ActiveMilestoneOf(ownerId) is { } old)
        {
            old.Status = MilestoneStatus.Bypassed;
            old.ResolvedDay = g.Day;
            old.Reason = $"Overtaken by a new goal ({source}).";
            old.AnnouncedTo.Clear();
        }
        PlaceMilestone(g, new Milestone
        {
            OwnerId = ownerId, Title = title, Description = text, CreatedDay = g.Day,
            Objectives = { new MilestoneObjective { Text = Prompts.Clip(text, 200) } },
        });
    }

    /// <summary>Whether a character's circle is open to a new goal appearing :
    /// only while recruiting is on, and for an active player, or for a main
    /// character who is still free and hasn't left.</summary>
    internal static bool MilestoneCircleOpen(GameState g, string ownerId) =>
        g.Recruiting && (g.PlayerById(ownerId) is null or { Left: true }
            ? g.Users.GetValueOrDefault(ownerId) is { IsMain: true, Free: true, Left: false }
            : true);
}
