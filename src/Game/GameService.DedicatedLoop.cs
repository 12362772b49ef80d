using System.Text.Json;
using System.Text.RegularExpressions;
using Brinobex.Game.Dedicated;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
namespace Brinobex.Game;
public partial class GameService
{
/// <summary>
/// Recruits an offer made to the current player. Returns null on success, or a message to show. The
/// offer and its candidate are taken under the lock before the slow join, so a second click finds
/// the offer gone. If the join fails, both are put back.
/// </summary>
public async Task<string?> RecruitAsync(string offerId)
{
GameState? g;
Player? me;
RecruitOffer? offer;
lock (Sync)
{
g = State;
if (g == null || CurrentPlayer is not { Left: false } m) return "You can't do that now.";
offer = g.RecruitOffers.FirstOrDefault(x => x.Id == offerId && x.ForId == m.Id);
if (offer == null) return "They've gone.";
if (!CanAddCharacter) return "Your circle is full.";
me = m;
g.RecruitOffers.Remove(offer);
// The candidate must be in the pool before AddMainCharacter looks it up by id.
if (offer.Candidate != null) g.Candidates.Add(offer.Candidate);
}
NpcUser? npc = null;
if (offer.Candidate != null)
{
npc = AddMainCharacter(offer.Candidate.Id, false, null, true);
}
else if (await PromoteToMainAsync(offer.UserId, true))
{
// Re-read under the lock, because the world may have changed during the await.
lock (Sync) npc = State?.Users.GetValueOrDefault(offer.UserId);
}
lock (Sync)
{
g = State;
// A world closed mid-join gets no refund: the offer belonged to that world.
if (g == null) return "The world closed.";
if (npc == null)
{
// Refund the candidate/return offer.
if (offer.Candidate != null) g.Candidates.Remove(offer.Candidate);
g.RecruitOffers.Add(offer);
return LastError ?? "They couldn't join just now.";
}
// Extra stats are applied only once the character really exists.
AddStats(npc, offer.ExtraStats);
}
SaveQuietly();
Notify();
return null;
}
    private async Task AutopilotLoopAsync()
    {
        while (true)
        {
            // Ticks every half second. An exception is logged and the loop goes on, so one bad
            // tick never stops automation.
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            try { AutopilotTick(); }
            catch (Exception ex) { _log.LogError(ex, "Autopilot error"); }
        }
    }
/// <summary>
/// Has the AI judge public posts not yet reviewed and turns each impact into follower and
/// reputation changes for the named player or main character.
/// </summary>
async Task BuzzReviewAsync(CancellationToken ct)
{
var g = State;
List<Post> unjudged;
string system, user;
DateTime newest;
HashSet<string> authorIds;
lock (Sync)
{
unjudged = UnjudgedBuzz(g);
if (unjudged.Count == 0) return;
// Capture the newest post of this batch before the long call: anything posted
// meanwhile waits for the next batch.
newest = unjudged.Max(p => p.CreatedAt);
authorIds = unjudged.Select(p => p.AuthorId).ToHashSet();
system = Prompts.SystemNarrator(g.World);
user = Prompts.BuzzReview(g, unjudged,
BuzzSubjects(g).Select(s => (s.Handle, s.Name)).ToList());
}
var judged = await _llm.ChatJsonAsync<BuzzReviewResult>(system, user, ct);
// A new world, or a stopping game, makes the result stale: discard it quietly.
if (!ReferenceEquals(State, g) || ct.IsCancellationRequested) return;
lock (Sync)
{
// Marks the batch as reviewed even if no impact applies, so the same posts are not judged twice.
g.BuzzReviewedAt = newest;
foreach (var impact in judged.Impacts)
{
// Impacts are held to -5..5 whatever the AI returns. Zero means no effect and is skipped.
var impact2 = Math.Clamp(impact.Impact, -5, 5);
if (impact2 == 0) continue;
var reason = Prompts.CleanGenerated(impact.Reason);
// The handle may be a player's character or a simulated account.
var id = IdForHandle(g, impact.Handle ?? "");
// Follower count of the subject, or 0 when the handle matches nobody. It feeds the sway strength.
var subjectFollowers = id == null ? 0 : g.PlayerById(id) is Player m ? m.Followers : g.Users.GetValueOrDefault(id)?.FollowerCount ?? 0;
// The strongest sway behind this impact, when influence sways are on.
(string Id, double Strength)? sway = (g.InfluenceSways && id != null)
? StrongestSway(g, impact.By, authorIds, id, subjectFollowers)
: null;
var swayMul = sway?.Strength ?? 1;
// With a sway of strength 1.5, an impact of 3 gives a reputation change of round(4.5) = 4. With no
// sway the multiplier is 1.
var rep = (int)Math.Round(impact2 * swayMul);
var spokenBy = sway is { Id: var swayWriter } ? Speaker(g, swayWriter)?.Handle : null;
var moved = false;
// Players are matched first, so a handle shared with a simulated account goes to the player.
if (GameService.SameHandle((g.Players.Values.FirstOrDefault(p => GameService.SameHandle(p.Handle, impact.Handle)) is Player m2) ? m2.Handle : null, impact.Handle)
&& g.Players.Values.FirstOrDefault(p => GameService.SameHandle(p.Handle, impact.Handle)) is Player actor)
{
// A player who has left still takes the change, but does not count as moved, so no one else is
// swayed by it.
moved = !actor.Left;
var fol = TalkFollowers(actor, actor.Followers, impact2 * swayMul);
AddFollowers(actor, fol);
var rep2 = NameChange(g, actor, rep);
// Reputation is kept within -100..MaxLevel.
actor.Reputation = Math.Clamp(actor.Reputation + rep2, -100, MaxLevel);
if (sway is { } s) SwayHeard(g, s.Id, actor.Handle, swayMul, rep2, fol);
// Only gains give XP. A loss of followers gives none.
GainXp(actor, Math.Max(0, fol), 0);
if (fol != 0)
{
actor.Notices.Add(new Notice { Day = CurrentDay, Kind = fol > 0 ? NoticeKind.Breaking : NoticeKind.BadNews,
Text = $"{(fol > 0 ? "📈" : "📉")} What people are saying about you: {Fallback(reason, fol > 0 ? "good press" : "bad press")} ({(fol > 0 ? "+" : "")}{fol:N0} followers){SparedNote(g, actor, fol)}{(spokenBy is null ? "" : $", led by @{spokenBy}")}" });
}
// Only strong shifts (|impact| of 4 or more) go into the chronicle.
if (Math.Abs(impact2) >= 4) Chronicle(g, $"Public opinion turned {(impact2 > 0 ? "for" : "against")} @{actor.Handle}: {reason}");
NoteStanding(g, actor.Id, $"public talk ({(impact2 > 0 ? "+" : "")}{impact2}): {reason}");
}
else if (FindUser(g, impact.Handle) is { IsMain: true, Left: false } npc)
{
moved = true;
var fol = TalkFollowers(StatsFor(npc), npc.FollowerCount, impact2 * swayMul);
// The follower count stays within 0..CountLimit, so bad press never drives it below zero.
npc.FollowerCount = Math.Clamp(npc.FollowerCount + fol, 0, CountLimit);
var rep2 = NameChange(g, StatsFor(npc), rep);
npc.Reputation = Math.Clamp(npc.Reputation + rep2, -100, MaxLevel);
if (sway is { } s) SwayHeard(g, s.Id, npc.Handle, swayMul, rep2, fol);
CharacterXp(g, npc, Math.Max(0, fol), 0);
if (Math.Abs(impact2) >= 4) Chronicle(g, $"Public opinion turned {(impact2 > 0 ? "for" : "against")} @{npc.Handle}: {reason}");
NoteStanding(g, npc.Id, $"public talk ({(impact2 > 0 ? "+" : "")}{impact2}): {reason}");
}
if (moved && sway is { } s1 && id != null) OthersSwayed(g, s1.Id, id, impact2);
}
}
SaveQuietly();
Notify();
}
    /// <summary>Whether this player won the world: the winner, or on the scenario team that won it.</summary>
    public bool IsWinner(string? playerId)
    {
        lock (Sync)
        {
            if (playerId is null || State is not { Victory.WinnerId: { } winner } g) return false;
            return winner == playerId || winner.StartsWith("team:")
                && g.Scenarios.Any(r => ScenarioRun.TeamOf(r.RoleOf(playerId)) == winner["team:".Length..]);
        }
    }

    async Task DedicatedLoopAsync()
    {
        while (true)
        {
            await Task.Delay(DedicatedTick);
            try { await DedicatedTickAsync(waitForBuild: false); }
            catch (Exception ex) { _log.LogError(ex, "Dedicated server error"); }
        }
    }

    /// One dedicated-server step: open, start or rotate worlds as the lobby and the AI allow.
    async Task DedicatedTickAsync(bool waitForBuild)
    {
        if (!Dedicated || Server is not { } cfg) return;

        // While a build is in progress, ticks do nothing unless the caller asked to wait for it.
        if (_building is { IsCompleted: false })
        {
            if (waitForBuild) await _building;
            return;
        }

        GameState? g;
        lock (Sync) g = State;

        if (g == null || g.Gathering)
        {
            // No world yet, or still gathering: build one once an AI is available.
            if (!AiAvailable)
            {
                // Opens a gathering, so players can join and lend an AI.
                if (g == null) OpenGathering();
                ServerStatus = "Waiting for someone to join and lend their AI: the next world is made with it.";
                Notify();
                return;
            }
            await Build(waitForBuild);
            return;
        }
        if (g.Lobby && _forceNext && AiAvailable)
        {
            // Skip the lobby: open the next world now instead of waiting out the clock.
            await Build(waitForBuild);
            return;
        }
        if (g.Lobby && _forceNext && !AiAvailable)
        {
            ServerStatus = "The next world is made once someone lends their AI.";
            Notify();
            return;
        }
        if (g.Lobby)
        {
            var people = g.Players.Values.Count(p => g.LobbyReady.Contains(p.Id));
            // The countdown runs from when the first player chose who they play.
            if (people > 0) _firstReadyAt ??= DateTime.UtcNow; else _firstReadyAt = null;
            // A MinPlayers of 0 still needs one player to be ready. With no AI available, autoDeal
            // starts without anyone.
            var ready = people >= Math.Max(1, cfg.MinPlayers);
            var timeUp = people > 0 && cfg.LobbyMinutes > 0 && _firstReadyAt is { } since
                && DateTime.UtcNow - since >= TimeSpan.FromMinutes(cfg.LobbyMinutes);
            var autoDeal = cfg.MinPlayers == 0 && AiAvailable;
            ServerStatus = ready || timeUp || autoDeal ? null
                : $"The game starts when {Math.Max(1, cfg.MinPlayers)} player{(cfg.MinPlayers == 1 ? " has" : "s have")} chosen who they play{(cfg.LobbyMinutes > 0 && people > 0 ? $", or {cfg.LobbyMinutes} minute{(cfg.LobbyMinutes == 1 ? "" : "s")} after the first did." : ".")}";
            if (ready || timeUp || autoDeal)
            {
                _firstReadyAt = null;
                // Candidates the start requires come first, and none of them is cut off.
                var required = RequiredAtStart(g);
                // Required candidates sort first, and Take never cuts below their count. With 5
                // characters and 7 required, 7 are taken.
                var set = g.Candidates.Select(x => x.Id)
                    .OrderByDescending(required.Contains)
                    .Take(Math.Max(cfg.Characters, g.Candidates.Count(x => required.Contains(x.Id))))
                    .ToList();
                StartSpectatedGame(g, set);
                lock (Sync) { cfg.CurrentWorldId = g.Id; _serverStore?.Save(cfg); }
                _log.LogInformation("Dedicated server: {World} has started", g.World.Name);
            }
            Notify();
            return;
        }
        // In non-rotation mode a world runs on until a host forces the next one.
        if (cfg.Mode != ServerMode.Rotation && !_forceNext) return;
        // Rotation rolls to a new world once this one has a winner.
        if (!g.Victory.Decided && !_forceNext) return;
        // The win time is stamped once per world, so the hold counts from the first tick that saw
        // the victory.
        if (_wonWorld != g.Id) { _wonWorld = g.Id; _wonSeenAt = DateTime.UtcNow; }
        // Hold a little so the winner gets to see their own screen, unless a
        // host asked for the next world outright.
        if (!_forceNext && DateTime.UtcNow - _wonSeenAt < TimeSpan.FromMinutes(cfg.RotateAfterMinutes))
        { ServerStatus = $"{g.Victory.WinnerName} won. The next world's lobby opens soon."; return; }
        if (!AiAvailable)
        {
            // The next world waits until someone lends their AI.
            ServerStatus = "The next world is made once someone lends their AI.";
            Notify();
            return;
        }
        await Build(waitForBuild);
    }
}
