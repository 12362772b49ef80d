namespace Brinobex.Game;

// Kept out of the build (see README): an older form of the group turn, written for a day loop
// (BeginTurn, ResolveTheDayAsync, PassDays...) that this program doesn't have. Its callers use
// RunGroupTurnAsync (GameService.GroupTurns.cs), which does the same job.
public partial class GameService
{
    /// <summary>
    /// Lets some of a group's characters reply. They see the group's own messages as the
    /// conversation and are told not to rush: silence is still a real answer, and a member
    /// seen yesterday won't manufacture something to say just because the group spoke to
    /// them. Runs off the autopilot loop, several at a time.
    /// </summary>
    private async Task GroupReplyAsync(string groupId, string? triggeredBy, CancellationToken ct = default)
    {
        // The first Notify lets the UI draw the typing state before the model calls start.
        Notify();

        var g = BeginTurn();
        if (g is null) return;
        var work = new List<(NpcUser u, string handle, string text)>();
        GroupChat? chat;
        lock (Sync)
        {
            chat = g.Groups.FirstOrDefault(c => c.Id == groupId);
            // Responders are picked under the lock, before the cancellation check, so the list
            // reflects the group as it stood when the turn began.
            var speakers = chat is null ? [] : PickGroupResponders(g, chat, 6);
            if (Cancelled(g) || chat is null)
            {
                if (chat is not null) chat.Typing = false;
                return;
            }

            // Each character sees the group differently: the player who just wrote may be a secret from one of them,
            // and that one should be talking to them separately rather than repeating it out loud in the group.
            var keepsItQuiet = chat.Messages.LastOrDefault(m => !m.System)?.AuthorId is { } wroteIt && g.IsPlayer(wroteIt) && g.PlayerById(wroteIt)?.Forbids(GameState.GroupKey(chat), g.Day) == true;
            foreach (var cid in speakers)
            {
                if (g.Users.TryGetValue(cid, out var c))
                {
                    // Typing is set on each character here. Absorb is expected to clear it,
                    // because nothing in the finally resets it.
                    c.Typing = true;
                    work.Add((c, c.Handle, Prompts.GroupConversation(g, chat, forUserId: cid, holdBack: keepsItQuiet)));
                }
            }
        }

        var totalReplies = 0;
        try
        {
            var results = new List<(NpcUser u, CharacterTurnResult? r)>();
            // Model calls run three at a time. With six responders that makes two rounds, and
            // cancellation is checked between rounds.
            foreach (var batch in work.Chunk(3))
            {
                results.AddRange(await Task.WhenAll(batch.Select(async item =>
                    (item.u, await CharacterTurnAsync(g, item.u, item.handle, item.text, "Message the group chat", ct,
                        "You are in a group chat, replying rather than posting. Start with \"reply\" holding your line in the conversation. Start a private chat or leave the group only if it genuinely earns it, and add someone to a group only when the group has asked you to, you're in it yourself, and they're someone you already know: not anyone they've mentioned.")))));
                if (Cancelled(g)) return;
            }

            lock (Sync)
            {
                // Each result is absorbed even when the group has gone, so a character's own state
                // still records the turn.
                foreach (var (u, r) in results)
                    Absorb(g, u, r);
                // The group can have been cleared or removed while the model was thinking; none of it lands then.
                if (!g.Groups.Contains(chat)) return;
                foreach (var (u, r) in results)
                {
                    if (Cancelled(g)) return;
                    if (r is null) continue;
                    // A character who was kicked or left while the model was thinking gets no
                    // message in, but their action below still runs.
                    if (!string.IsNullOrWhiteSpace(r.GroupMessage) && chat.Current.Any(m => m.Id == u.Id))
                    {
                        var said = Prompts.Clip(r.GroupMessage.Trim(), 5000);
                        var picture = Attach(g, u, ref said, r.Picture);
                        AddGroupMessage(g, chat, u.Id, said, picture: picture);
                        StampPicture(g, u, said, picture);
                        totalReplies++;
                    }
                    if (CharacterGroupAction(g, u, r.Action, r, r.Text, [chat])) totalReplies++;
                }
                // Days pass only when the group still exists. An early return skips it.
                PassDays(g, TimeSeasoning.GroupReplyDays);
            }
            // In single-player each group turn also settles the day. In multiplayer that is left
            // to the shared loop.
            if (g is { Multiplayer: false })
                await ResolveTheDayAsync(g, ct);

            // The group is looked up again by id because it may have been removed during this
            // turn, and then the log says "a group".
            Log(g, "Turn", $"{string.Join(' ', g.Groups.FirstOrDefault(c => c.Id == groupId) is { } group ? group.CurrentIds.Select(id => "@" + Prompts.HandleOf(g, id)) : ["a group"])} replied ({totalReplies})");
        }
        finally
        {
            // Typing is cleared on every exit, including the early returns and cancellation inside
            // the try.
            lock (Sync) { if (chat is not null) chat.Typing = false; }
            Notify();
        }
    }
}
