using System.Text.RegularExpressions;

namespace Brinobex.Game;

// Keeps the world's people from sharing names. Surnames may repeat within a
// family: "Liam Chen" and "Ava Chen" can both exist when the newcomer's bio
// speaks of kin. A name's first word, though, must not be held by anyone.
public static class Names
{
    // Titles and particles must never serve as the name a clash check hangs
    // on, so "Mrs Kind" and "Mrs Bourne" can never count as clashes.
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "of", "and", "von", "van", "der", "del", "de", "la", "le", "du",
        "mr", "mrs", "ms", "miss", "dr", "sir", "lady", "lord", "madam", "dame",
        "master", "officer", "captain", "sergeant", "general", "guard",
        "old", "young", "little", "big", "father", "mother", "brother", "sister",
        "saint", "aunt", "uncle", "auntie", "granny", "grandpa", "prof", "professor",
        "chef", "doc", "official", "real", "fan", "club"
    };

    // A bio that speaks of a family: such a person may share a surname with
    // someone already in the world.
    private static readonly Regex Family = new(
        @"\b(brother|sister|sibling|twin|mother|mom|mum|father|dad|son|daughter|" +
        @"cousin|aunt|uncle|niece|nephew|grand\w*|wife|husband|spouse|widow\w*|" +
        @"family|kin|kinsman|kinswoman|heir|relative|in-law|clan)\b",
        RegexOptions.IgnoreCase);

    // The words of a name that a clash check hangs on.
    public static List<string> Parts(string name)
    {
        // Splits on anything but letters, digits and apostrophes, then drops words under three
        // letters, filler and pure numbers; "Dr. Jo O'Neil 3rd" gives only "o'neil" and "3rd".
        return Regex.Split(name ?? "", @"[^\p{L}\p{N}']+")
            .Select(t => t.Trim('\'').ToLowerInvariant())
            .Where(t => t.Length >= 3 && !Filler.Contains(t) && !t.All(char.IsDigit))
            .Distinct().ToList();
    }

    /// <summary>
    /// A word is recorded by position: the first kept word of each name goes in First, the rest in
    /// Other.
    /// </summary>
    public sealed class InUse
    {
        // In the first-name sense.
        public HashSet<string> First { get; } = new();
        // Every later word of a name; they are what a FAMILY member's name
        // may rightly duplicate.
        public HashSet<string> Other { get; } = new();

        public void Add(string name)
        {
            var p = Parts(name);
            // A name made only of filler or short words reserves nothing.
            if (p.Count == 0) return;
            First.Add(p[0]);
            foreach (var w in p.Skip(1)) Other.Add(w);
        }
    }

    // Every name already in this game: the users, candidates, players,
    // and the pack's reserves and queues.
    public static InUse Taken(GameState g)
    {
        var u = new InUse();
        // The lambda parameter u shadows nothing useful here; the outer u is the set being filled.
        foreach (var n in g.Users.Values.Select(u => u.Name)
            .Concat(g.AllCandidates.Select(c => c.Name))
            .Concat(g.Players.Values.Select(p => p.Name)))
            u.Add(n);
        // A game without a pack contributes only its live people.
        if (g.Pack is { } p)
            foreach (var c in p.Reserved.Concat(p.ReservedSide).Concat(p.MainQueue)
                .Concat(p.Arrivals).Concat(p.SideArrivals))
                u.Add(c.Name);
        return u;
    }

    // Whether a bio speaks of a family.
    public static bool IsFamily(string bio) => bio != null && Family.IsMatch(bio);

    // Whether a name's words are held by someone else in the world.
    public static bool Clashes(string name, string bio, InUse taken)
    {
        var parts = Parts(name);
        if (parts.Count == 0) return false;
        // A first word may match no one's word at all, first or later, regardless of family.
        if (taken.First.Contains(parts[0]) || taken.Other.Contains(parts[0])) return true;
        foreach (var w in parts.Skip(1))
        {
            if (taken.First.Contains(w)) return true;
            // Only a later word that repeats someone's later word is forgiven, and only for family
            // bios; a later word equal to someone's first word always clashes.
            if (taken.Other.Contains(w) && !IsFamily(bio)) return true;
        }
        return false;
    }

    // The name a handle spells, its words capitalised.
    public static string FromHandle(string handle) =>
        string.Join(" ", Regex.Split(handle ?? "", @"[_\-.\d]+")
            .Where(w => w.Length > 0).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    // The name a person will carry. A clashing name is replaced by the next
    // usable spare; with none left, the clashing words are dropped, and the
    // flag says the name could not be made cleanly distinct.
    public static (string name, bool borrowed) Distinct(string wanted, string bio,
        string handle, InUse taken, List<string> spare)
    {
        // A blank wanted name falls back to the handle's spelling, e.g. "liam_chen99" gives "Liam
        // Chen".
        var want = string.IsNullOrWhiteSpace(wanted) ? FromHandle(handle) : wanted.Trim();
        if (!Clashes(want, bio, taken)) return (want, false);
        // This consumes spares from the caller's list even when they are rejected.
        var spared = TakeSpare(spare, bio, taken);
        if (spared != null) return (spared, false);
        // As close to the wanted name as the world allows: only the words
        // nobody holds yet, or the wanted name itself when too little is left.
        var softer = string.Join(" ", Words(want).Where(w => !IsTaken(w, taken)));
        // The trimmed name must keep at least four characters and one counting word and not clash;
        // otherwise the wanted name is returned unchanged with the flag set.
        return (softer.Length >= 4 && Parts(softer).Count > 0 && !Clashes(softer, bio, taken)
            ? softer : want, true);
    }

    // The next spare still usable; a taken name is dropped from the list as
    // it is passed, so it is not tried again for every newcomer.
    public static string TakeSpare(List<string> spare, string bio, InUse taken)
    {
        while (spare.Count > 0)
        {
            var n = spare[0];
            spare.RemoveAt(0);
            // Nameless spares are dropped too, since a name with no counting words can never
            // clash.
            if (Parts(n).Count > 0 && !Clashes(n, bio, taken)) return n;
        }
        return null;
    }

    // Adds spares to the list, refusing anything that clashes with the world
    // or with the list itself; returns how many were taken.
    public static int AddSpare(List<string> spare, IEnumerable<string> names, InUse taken)
    {
        // Checking against the list itself keeps two spares from sharing a first word or one's
        // first word matching another's surname.
        var everything = new InUse();
        foreach (var n in spare) everything.Add(n);
        var added = 0;
        foreach (var n in names ?? Enumerable.Empty<string>())
        {
            // Collapses whitespace and strips quotes and trailing punctuation the model tends to
            // wrap names in.
            var clean = Regex.Replace(n ?? "", @"\s+", " ").Trim().Trim('"', '.', ',');
            if (clean.Length < 4 || clean.Length > 40 || clean.Any(char.IsDigit) || clean.Contains('@') ||
                Parts(clean).Count == 0) continue;
            // An empty bio means no family exception: spares never share surnames with anyone.
            if (Clashes(clean, "", taken) || Clashes(clean, "", everything)) continue;
            spare.Add(clean);
            everything.Add(clean);
            added++;
        }
        return added;
    }

    // Whether the name a handle spells clashes with someone already here.
    public static bool HandleClashes(string handle, string bio, InUse taken) =>
        Clashes(FromHandle(handle), bio, taken);

    // Rewrites every whole-word mention of a renamed person's full name in a
    // text, and a bare first name with it, unless the new name still holds it.
    public static string Renamed(string text, string from, string to)
    {
        text ??= "";
        from = (from ?? "").Trim(); to = (to ?? "").Trim();
        if (text.Length == 0 || from.Length == 0 || to.Length == 0 ||
            from.Equals(to, StringComparison.OrdinalIgnoreCase)) return text;
        // The lookarounds stand in for \b so names ending in apostrophes or non-ASCII letters
        // still match whole; "$" is doubled so the new name is not read as a substitution group.
        text = Regex.Replace(text,
            @"(?<![\p{L}\p{N}])" + Regex.Escape(from) + @"(?![\p{L}\p{N}])",
            to.Replace("$", "$$"), RegexOptions.IgnoreCase);
        var was = Regex.Split(from, @"\s+")[0];
        var now = Regex.Split(to, @"\s+")[0];
        // The bare first name is swapped only when the old name had more than one word and the new
        // name no longer contains it, so "Liam Chen" to "Liam Park" leaves "Liam" alone. This pass
        // is case-sensitive.
        if (was.Length >= 3 && !Filler.Contains(was.Trim('.', ',', '\'')) &&
            !was.Equals(from, StringComparison.OrdinalIgnoreCase) &&
            !Parts(to).Contains(was.ToLowerInvariant()))
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(was) + @"(?![\p{L}\p{N}])",
                now.Replace("$", "$$"));
        return text;
    }

    // Wanted handle for a name: words joined with underscores.
    public static string HandleFor(string name) =>
        Regex.Replace(name.Trim().ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');

    /// <summary>
    /// Keeps the original casing and punctuation of each word so the softened name reads like the
    /// wanted one.
    /// </summary>
    private static IEnumerable<string> Words(string s) =>
        Regex.Split(s ?? "", @"\s+").Select(w => w.Trim()).Where(w =>
            w.Length > 0 && !Filler.Contains(w.Trim('.', ',', '\'')));

    private static bool IsTaken(string word, InUse taken)
    {
        var p = Parts(word);
        // A word with no counting parts is treated as taken, so filler-like fragments are dropped
        // from a softened name.
        return p.Count == 0 || p.Any(x => taken.First.Contains(x) || taken.Other.Contains(x));
    }
}
