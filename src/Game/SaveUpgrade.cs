using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>
/// Upgrades saves produced by an older world shape in place, as the raw JSON,
/// before the current <see cref="WorldSave"/> shape binds them.
///
/// A save used to hold one player; the world now holds any number of players.
/// Each per-player field moves into that player's entry in a map keyed by
/// player, and flags that named the one player become lists of player ids.
/// </summary>
public static class SaveUpgrade
{
    /// <summary>The id given to the one player of an older save.</summary>
    public const string LegacyPlayerId = "player";

    /// <summary>Upgrade the save in place. Returns whether anything changed — a
    /// save already in the map shape is left as it was loaded.</summary>
    public static bool Upgrade(JsonObject root)
    {
        // An older save is told apart only by a missing Players key; a save that has it skips the
        // single-player step.
        var single = !root.ContainsKey("Players");
        if (single)
            UpgradeSinglePlayer(root);

        // Runs after the single-player step, which is what gives the handle map a Players entry
        // and the host id to attribute a flat list to.
        var memory = FlattenCharacterMemory(root, single);
        var circles = SplitCircles(root);

        return single || memory || circles;
    }

    /// <summary>
    /// A circle now belongs to the player who has it, keyed in each account's
    /// <c>CircleOf</c>. Main accounts without one are given the host's.
    ///
    /// Every main account that has not left counts toward the host's slots: if
    /// there are more of them than the host has character slots, the slot count
    /// grows to fit them and the surplus becomes story slots. Each player who has
    /// no chapter slots yet gets them from their level.
    /// </summary>
    private static bool SplitCircles(JsonObject root)
    {
        if (root["Players"] is not JsonObject slots)
            return false;

        var host = root["HostId"]?.GetValue<string>();
        var split = false;

        // Main accounts are put in the host's circle and counted unless they left.
        var circles = 0;
        // With no host id, no account is placed in a circle and the count stays 0, so no story
        // slots are made.
        if (root["Users"] is JsonObject accounts && host is not null)
            foreach (var (_, account) in accounts)
                if (account is JsonObject a && !a.ContainsKey("CircleOf"))
                    if (a["IsMain"] is JsonValue m && m.TryGetValue<bool>(out var main) && main)
                    {
                        a["CircleOf"] = new JsonArray(JsonValue.Create(host));
                        split = true;
                        // An account counts unless Left is a true boolean; a missing or
                        // non-boolean Left still counts.
                        if (a["Left"] is not JsonValue l || !l.TryGetValue<bool>(out var left) || !left) circles++;
                    }

        foreach (var (pid, node) in slots)
        {
            if (node is not JsonObject o) continue;
            // A player that already has chapter slots is left as is, so a second upgrade changes
            // no counts.
            if (o.ContainsKey("ChapterSlots")) continue;

            int Int(string key, int fallback) =>
                o[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : fallback;

            var slotCount = Math.Max(1, Int("CharacterSlots", 1));
            var level = Int("Level", 1);
            var story = 0;

            // Only the host gains story slots, and only when the counted circle outgrows its
            // slots: 5 counted accounts against 2 slots become 5 slots, 3 of them story.
            if (pid == host && circles > slotCount)
            {
                story = circles - slotCount;
                slotCount = circles;
            }
            o["CharacterSlots"] = slotCount;
            o["StorySlots"] = story;
            // Story slots take none of the chapter budget, and one slot stays free, so the cap is
            // the smaller of 3 and slotCount - story - 1; level 7 with 4 slots and no story gives
            // min(3, 3), so 3. A single slot gives a cap of 0.
            o["ChapterSlots"] = Math.Clamp((level - 1) / 2, 0, Math.Min(3, slotCount - story - 1));
            split = true;
        }

        return split;
    }

    /// <summary>
    /// A memory used to be kept per author — a map from player id to that
    /// player's lines — or, in a single-player save, one flat list. Either is
    /// flattened into one list, with "the player" in each line written as the
    /// author's handle, empty lines dropped and only the latest kept.
    /// </summary>
    private static bool FlattenCharacterMemory(JsonObject root, bool legacy)
    {
        if (root["Users"] is not JsonObject users) return false;

        // Each player's handle, by player id.
        var handles = new Dictionary<string, string>();
        if (root["Players"] is JsonObject slots)
            foreach (var (pid, slot) in slots)
            {
                var handle = slot?["Handle"]?.GetValue<string>();
                // Empty handles are left out so no line ever becomes a bare "@".
                if (handle is { Length: > 0 }) handles[pid] = handle;
            }

        // A flat list predates more than one player, so its lines are the host's.
        var host = root["HostId"]?.GetValue<string>() is { } h ? handles.GetValueOrDefault(h) : null;

        var changed = false;
        foreach (var (_, user) in users)
        {
            if (user is not JsonObject o) continue;

            foreach (var (key, cap) in new[] { ("Memories", 24), ("PublicExchanges", 20) })
            {
                var node = o[key];
                List<string> lines;

                // A per-author map is flattened in any save, but a flat list only in a legacy one;
                // in a current save a flat list is taken as already upgraded.
                if (node is JsonObject byId)
                    lines = byId
                        .SelectMany(kv => (kv.Value is JsonArray arr ? arr : new JsonArray())
                            .Select(x => HumanizeMemory(x?.GetValue<string>() ?? "", handles.GetValueOrDefault(kv.Key))))
                        .ToList();
                else if (node is JsonArray flat && legacy)
                    lines = flat.Select(x => HumanizeMemory(x?.GetValue<string>() ?? "", host)).ToList();
                else
                    continue;

                // Empty lines go before the cap, so they never use up room; TakeLast keeps the
                // last lines in order, so a map's players come out in key order and the last
                // authors' lines survive.
                var trimmed = lines.Where(e => e.Length > 0).TakeLast(cap)
                    .Select(e => (JsonNode?)JsonValue.Create(e)).ToArray();
                o[key] = new JsonArray(trimmed);
                changed = true;
            }
        }
        return changed;
    }

    private static void UpgradeSinglePlayer(JsonObject root)
    {
        // One player, its id pinned, put back under the key the map reads.
        var player = Take(root, "Player") as JsonObject ?? new JsonObject();
        // The id is set even when the save had no Player object, so the new entry always matches
        // its key in the map.
        player["Id"] = LegacyPlayerId;
        // Only fields present are moved, so an absent one is not added as null to the player.
        foreach (var f in new[] { "ActionsToday", "EventPending", "Dms", "Notices", "Bookmarks", "Plan", "Events", "DismissedCandidates" })
            if (root.ContainsKey(f))
                player[f] = Take(root, f);
        root["Players"] = new JsonObject { [LegacyPlayerId] = player };
        root["HostId"] = LegacyPlayerId;

        if (root["Users"] is JsonObject users)
            foreach (var (_, node) in users)
                if (node is JsonObject u)
                {
                    var rel = Take(u, "Relationship") as JsonValue;
                    var n = rel is not null && rel.TryGetValue<int>(out var v) ? v : 0;
                    // A relationship of 0, or one missing or not an int, gives an empty map
                    // instead of an entry of 0.
                    u["Relationships"] = n == 0 ? new JsonObject() : new JsonObject { [LegacyPlayerId] = n };
                    // Only a true boolean names the player; false, missing or non-boolean values
                    // give an empty list.
                    u["FollowsPlayers"] = Flag(Take(u, "FollowsPlayer"), LegacyPlayerId);
                }

        if (root["Milestones"] is JsonArray milestones)
            foreach (var node in milestones)
                if (node is JsonObject m)
                    m["AnnouncedTo"] = Flag(Take(m, "Announced"), LegacyPlayerId);

        if (root["Posts"] is JsonArray posts)
            foreach (var node in posts)
                if (node is JsonObject p)
                {
                    p["LikedByPlayers"] = Flag(Take(p, "LikedByPlayer"), LegacyPlayerId);
                    p["RetweetedByPlayers"] = Flag(Take(p, "RetweetedByPlayer"), LegacyPlayerId);
                    p["BoostedByPlayers"] = Flag(Take(p, "PlayerBoosted"), LegacyPlayerId);
                }
    }

    /// <summary>Remove a field and hand it back, to move it up a level.</summary>
    private static JsonNode? Take(JsonObject o, string key)
    {
        if (!o.TryGetPropertyValue(key, out var v)) return null;
        // Removed before being returned, since a node still attached to one parent cannot be added
        // to another.
        o.Remove(key);
        return v;
    }

    /// <summary>Who a boolean said it was about, as the ids it now names.</summary>
    private static JsonArray Flag(JsonNode? value, string pid) =>
        value is JsonValue v && v.TryGetValue<bool>(out var b) && b
            ? new JsonArray(JsonValue.Create(pid))
            : new JsonArray();

    /// <summary>A line that says "the player", with the author's handle written
    /// in its place. A word boundary rather than a plain replace, so a name that
    /// merely contains the phrase is left whole.</summary>
    internal static string HumanizeMemory(string text, string? handle) =>
        handle is null ? text : Regex.Replace(text, @"\bthe player\b", $"@{handle}", RegexOptions.IgnoreCase);
}
