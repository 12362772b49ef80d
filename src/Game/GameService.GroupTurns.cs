/*
 * Runs group-chat rounds, the idle background loop and queued jobs against the current saved game.
 * A group round picks responders under Sync, describes recent pictures, then handles each member
 * in turn: prompts are built under the lock, the model is awaited outside it, and the result is
 * applied under the lock again after checking that State still holds the same game. The idle loop
 * wakes every IdleTick, stays quiet while jobs are pending, and starts background work on each
 * free endpoint. RunJobAsync runs a job only if it belongs to the current game, then frees its
 * label and key and wakes the job channel.
 */
using System.Collections.Concurrent;
using Brinobex.Game.Compute;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brinobex.Game
{
    /// <summary>
    /// Owns the saved world and the background AI loop: characters take turns
    /// in group chats, post, remember, and background work is handed to lent computers.
    /// Notifies subscribers after every change.
    /// </summary>
    public partial class GameService
    {
        public enum Lending
        {
            NotNeeded = 0,
            Sharing = 1,
            Connecting = 2,
            NotSharing = 3,
        }

        /// <summary>One round of a group chat: the picked members each get a turn,
        /// may look something up in their history first, then speak, post, and
        /// remember. A player who triggered the round gets more responders.</summary>
        private async Task RunGroupTurnAsync(string groupId, string? triggeredBy, CancellationToken ct)
        {
            // Snapshot of the game; later checks compare State against it to spot a game that was
            // replaced during an await.
            var g = State;
            List<string> responders;
            lock (Sync)
            {
                var group = g.Groups.FirstOrDefault(x => x.Id == groupId);
                if (group is null) return;
                // A player-triggered round uses MaxGroupResponders, otherwise at most two; with
                // MaxGroupResponders at 4, an untriggered round picks 2.
                responders = PickGroupResponders(g, group, triggeredBy != null ? MaxGroupResponders : Math.Min(2, MaxGroupResponders));
            }
            List<Picture> pictures;
            lock (Sync)
            {
                // Pictures from the last ten messages, or an empty list if the group no longer
                // exists.
                pictures = g.Groups.FirstOrDefault(x => x.Id == groupId)?.Messages.TakeLast(10).Select(x => x.Picture).ToList() ?? [];
            }
            await DescribePicturesAsync(g, pictures, ct);

            // Read once, so every member in this round sees the same setting.
            var postPictures = CharactersPostPictures;
            var said = new List<string>();
            foreach (var userId in responders)
            {
                ct.ThrowIfCancellationRequested();
                string system, prompt;
                lock (Sync)
                {
                    var group = g.Groups.FirstOrDefault(x => x.Id == groupId);
                    // Skips members whose group vanished, who left it, who have no user record or
                    // whose user has left.
                    if (group is null || !group.IsMember(userId) || !g.Users.TryGetValue(userId, out var user) || user.Left) continue;
                    var player = triggeredBy != null ? g.PlayerById(triggeredBy) : null;
                    system = Prompts.GroupMemberSystem(g, group, user, player);
                    prompt = Prompts.GroupMemberTurn(g, group, user, player, null, postPictures);
                }
                // The model call runs outside the lock so Sync is not held during the network
                // wait.
                var turn = await _llm.ChatJsonAsync<GroupMemberTurnResult>(system, prompt, ct);
                ct.ThrowIfCancellationRequested();
                // A different game now loaded means these results must not touch it, so the whole
                // round is dropped.
                if (State != g) return;

                var lookup = Prompts.CleanGenerated(turn.Lookup);
                // A non-empty lookup rebuilds the prompt with that query, and the second answer
                // replaces the first; the system prompt is reused.
                if (lookup.Length > 0)
                {
                    lock (Sync)
                    {
                        var group = g.Groups.FirstOrDefault(x => x.Id == groupId);
                        // Returning here also skips the closing step that clears Typing.
                        if (group is null) return;
                        prompt = Prompts.GroupMemberTurn(g, group, g.Users[userId], triggeredBy != null ? g.PlayerById(triggeredBy) : null, lookup, postPictures);
                    }
                    _log.LogInformation("@{Handle} looks back through their history for \"{Query}\"", g.Users[userId].Handle, lookup);
                    turn = await _llm.ChatJsonAsync<GroupMemberTurnResult>(system, prompt, ct);
                    ct.ThrowIfCancellationRequested();
                    if (State != g) return;
                }

                lock (Sync)
                {
                    var group = g.Groups.FirstOrDefault(x => x.Id == groupId);
                    // Membership is checked again because the member may have left while the model
                    // was answering.
                    if (group is null || !group.IsMember(userId)) continue;
                    var user = g.Users[userId];
                    var player = triggeredBy != null ? g.PlayerById(triggeredBy) : null;
                    var message = Prompts.CleanGenerated(turn.Message);
                    // A picture is attached only to a non-empty message, and Attach may rewrite
                    // the message through the ref.
                    var picture = message.Length > 0 ? Attach(g, user, ref message, turn.Picture) : null;
                    if (message.Length > 0 || picture is not null)
                    {
                        AddGroupMessage(g, group, user.Id, message, null, picture);
                        said.Add($"@{user.Handle}: {Prompts.Clip(message, 80)}");
                    }
                    // Keeps the model's change in a small range, so 9 becomes 6 and -10 becomes
                    // -6.
                    var delta = Math.Clamp(turn.RelationshipDelta, -6, 6);
                    if (player is not null && delta != 0)
                    {
                        // Main characters change the relationship with the chat named as context;
                        // others only shift their standing.
                        if (user.IsMain) ChangeRelationship(player, user, delta, $"the group chat \"{group.Name}\"", true);
                        else MoveStanding(user, player, delta);
                    }
                    if (!string.IsNullOrWhiteSpace(turn.Memory))
                        Remember(user, player is not null ? AboutPlayer(player, turn.Memory) : Prompts.CleanGenerated(turn.Memory), MaxJournal);
                    ApplyFactChanges(g, turn.FactChanges, user, null);
                    ApplyPromises(g, turn.Promises, turn.PromiseUpdates, user, null, player);
                    var publicPost = Prompts.CleanGenerated(turn.PublicPost);
                    if (publicPost is { Length: > 0 })
                    {
                        var post = AddCharacterPost(g, user, publicPost, null, turn.PublicPostPicture);
                        // Each current member that resolves to a player gets a reply notice
                        // pointing at the new post.
                        foreach (var member in group.CurrentIds.Select(g.PlayerById).Where(p => p is not null))
                            member!.Notices.Add(new Notice
                            {
                                Day = g.Day,
                                Kind = NoticeKind.Reply,
                                PostId = post.Id,
                                UserId = user.Id,
                                Text = $"📣 @{user.Handle} posted after the group chat: {Prompts.Clip(post.Text, 90)}",
                            });
                    }
                }
                // Notifies after each member, so subscribers see messages as they arrive.
                Notify();
            }

            lock (Sync)
            {
                var group = g.Groups.FirstOrDefault(x => x.Id == groupId);
                if (group is null) return;
                group.Typing = false;
                // A chronicle entry is written only if someone spoke, listing handles (or raw ids
                // when a user is missing) and clipping the joined lines to 220 characters.
                if (said.Count > 0)
                    Chronicle(g, $"Privately, in the group chat \"{group.Name}\" ({string.Join(", ", group.CurrentIds.Select(id => g.Users.GetValueOrDefault(id)?.Handle ?? id))}): {Prompts.Clip(string.Join(" / ", said), 220)}", null);
                // XP goes to the triggering player only if that id still resolves to a player.
                if (triggeredBy != null && g.PlayerById(triggeredBy) is { } triggeringPlayer)
                    GainXp(triggeringPlayer, 0, 3, false);
            }
            SaveQuietly();
            Notify();
        }

        private async Task RunIdleLoopAsync()
        {
            while (true)
            {
                // The delay comes first, so the first check happens one tick after start.
                await Task.Delay(IdleTick);
                try
                {
                    var g = State;
                    if (g is null || g.Lobby) continue;
                    // Pending jobs count as busy time, which the host's quiet period is measured
                    // from.
                    lock (_pending) { if (_pending.Count > 0) { _lastBusy = DateTime.UtcNow; continue; } }
                    // Two idle routes: a local worker for each healthy background
                    // endpoint it serves (`Background` is that connection's own
                    // gate, so only ONE network idle unit runs per endpoint at a
                    // time), or the host's own AI via the external hook.
                    bool hasLocalTier = _pool.Workers.Count > 0;
                    foreach (var e in _pool.Endpoints)
                    {
                        // Skips endpoints already running background work, busy with foreground
                        // calls, or unhealthy.
                        if (e.Background is not null || e.ForegroundInFlight > 0 || !e.Healthy) continue;
                        if (e.IsHost)
                        {
                            if (!_settings.Llm.IdleActivity || !e.LendsAi) continue;
                            // Without local workers, a busy model keeps the host from idle work
                            // and restarts its quiet period.
                            if (!hasLocalTier && LlmBusy) { _lastBusy = DateTime.UtcNow; continue; }
                            if (DateTime.UtcNow - _lastBusy < HostIdleQuiet) continue;
                            // When the external hook reports it took the work, no background unit
                            // is started on the host.
                            if (ExternalIdleWork?.Invoke() == true) continue;
                        }
                        else if (!e.LendsAi && !e.LendsPictures) continue;
                        // Remote endpoints reach this point only if they lend AI or pictures.
                        StartBackground(g, e);
                    }
                }
                catch (Exception ex) { _log.LogError(ex, "Idle loop error"); }
            }
        }

        /// <summary>Runs one job under its compute-usage context, then frees its
        /// key and label and wakes the queue.</summary>
        private async Task RunJobAsync(Job job)
        {
            try
            {
                // Usage is counted as foreground or background from the job's own flag.
                var ctx = new Compute.ComputeContext
                {
                    Kind = job.Foreground ? Compute.WorkKind.Foreground : Compute.WorkKind.Background,
                    PlayerId = job.PlayerId,
                };
                using var scope = Compute.ComputeContext.Use(ctx);
                var g = State;
                // Jobs from another game, or with no game loaded, finish without running.
                if (g?.Id == job.GameId) await job.Run();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Job {Label} failed", job.Label);
                LastError = ex.Message;
                // The failure handler runs under Sync, and anything it throws is swallowed so it
                // cannot escape the task.
                try { lock (Sync) job.OnFail(ex); } catch { }
            }
            finally
            {
                lock (_activeJobs) _activeJobs.Remove(job.Label);
                lock (_pending) _runningKeys.Remove(job.Key);
                // A null item only wakes the reader so it can start the next queued job.
                _jobs.Writer.TryWrite(null!);
                SaveQuietly(); Notify();
            }
        }
    }
}
