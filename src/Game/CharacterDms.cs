
namespace Brinobex.Game;

/// <summary>Private character-to-character conversations — the conversations YOU overhear.
/// Stored separately from the player's own DMs (GameState.Chats).</summary>
public static class CharacterDms
{
    public const int MaxMessages = 20000;

    /// <summary>Log a character-to-character DM (one direction: fromId said toId).</summary>
    public static CharacterChat AddCharacterDm(this GameState g, string fromId, string toId, string text)
    {
        var c = new CharacterChat
        {
            Day = g.Day, FromId = fromId, ToId = toId,
            At = DateTime.UtcNow,
            Lines = { new ChatLine { UserId = fromId, Text = text } }
        };
        g.CharacterChats.Add(c);
        // Oldest entries are dropped first, so CharacterThread and CharacterConversations only
        // ever see the latest MaxMessages lines.
        if (g.CharacterChats.Count > MaxMessages)
            g.CharacterChats.RemoveRange(0, g.CharacterChats.Count - MaxMessages);
        return c;
    }

    static bool Between(CharacterChat c, string a, string b)
        => c.FromId == a && c.ToId == b || c.FromId == b && c.ToId == a;

    /// <summary>Conversations that involve character <paramref name="id"/>, optionally only
    /// with <paramref name="withId"/>. Consecutive turns between the same two characters on
    /// the same day are merged into one conversation — regardless of which of them spoke
    /// first — so a back-and-forth reads as a single exchange rather than one bubble per line.
    /// Ordered oldest-first by when each conversation (thread) first started, i.e. in the
    /// order you'd have received them — not by when its most recent line was last updated,
    /// which would reorder an entire conversation every time anything was added to it.</summary>
    public static List<CharacterChat> CharacterConversations(this GameState g, string id, string? withId = null)
    {
        // Merge key — insertion order preserved, so the dictionary's values come out in
        // first-created order (which, because a merged conversation is never re-keyed,
        // is also when each thread first started).
        var merged = new Dictionary<(string a, string b, int day), (CharacterChat chat, int firstStarted)>();
        int seen = 0;
        foreach (var c in g.CharacterChats)
        {
            // Counted before filtering, so firstStarted is the position in the whole log, not
            // among matches.
            seen++;
            if (withId != null ? !Between(c, id, withId) : c.FromId != id && c.ToId != id) continue;
            // Ordering the two ids makes A→B and B→A share one key, so both directions merge into
            // the same conversation.
            var pair = string.CompareOrdinal(c.FromId, c.ToId) < 0 ? (c.FromId, c.ToId) : (c.ToId, c.FromId);
            var k = (pair.Item1, pair.Item2, c.Day);
            if (!merged.TryGetValue(k, out var cur))
                cur = (new CharacterChat { Day = c.Day, FromId = c.FromId, ToId = c.ToId }, seen);
            cur.chat.Lines.AddRange(c.Lines);
            // A line with no timestamp keeps the last known time rather than clearing it.
            cur.chat.At = c.At ?? cur.chat.At;
            // CharacterChat is a reference, so Lines and At already changed in place; this write
            // matters only for a newly created entry.
            merged[k] = (cur.chat, cur.firstStarted);   // reassign so the value tuple persists
        }
        // Sorting by the ordinal of the first matching log entry keeps threads in the order they
        // first appeared, even if dictionary enumeration order ever differed from insertion order.
        return merged.Values.OrderBy(e => e.firstStarted).Select(e => e.chat).ToList();
    }

    /// <summary>Every line of character <paramref name="a"/> and <paramref name="b"/>'s thread — a
    /// private, searchable transcript of their conversation.</summary>
    public static List<(string senderId, string text, int day)> CharacterThread(this GameState g, string a, string b)
        => g.CharacterChats.Where(c => Between(c, a, b))
            .SelectMany(c => c.Lines.Select(l => (senderId: l.UserId, text: l.Text, day: c.Day)))
            .ToList();

    /// <summary>Characters <paramref name="id"/> has any private conversation with — most recently
    /// active first.</summary>
    public static List<string> CharacterThreadsOf(this GameState g, string id)
    {
        var result = new List<string>();
        // Walking from newest to oldest means each partner is first added at their most recent
        // line, which gives most-recent-first order.
        for (int i = g.CharacterChats.Count - 1; i >= 0; i--)
        {
            var c = g.CharacterChats[i];
            var other = c.FromId == id ? c.ToId : c.ToId == id ? c.FromId : null;
            // The linear Contains check is fine for a few partners but grows with the number of
            // distinct partners.
            if (other != null && !result.Contains(other)) result.Add(other);
        }
        return result;
    }
}
