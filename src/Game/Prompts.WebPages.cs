/*
 * Builds prompt text for a language model and holds shared static members of the Prompts partial
 * class. SchemeLines turns one NPC's running schemes into a short secret block. WebPage assembles
 * a single prompt for a page of an in-world website. It combines the world state, the site
 * identity already recorded, the site's other pages, the posts that shared the page, recent news
 * and well-known handles, then asks for a JSON reply whose kind must come from WebKinds.
 * WebsitesNote and ReadSiteOption produce optional instruction text that is empty-tailed or empty
 * when there is nothing to list. The rest are regexes, difficulty bands, serializer options and a
 * disposable that runs an action.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>One compact line per thing on your plate: what the target is, what part of it you run, and where it stands
    /// (a plot has no progress meter, just its stage). Empty if you're running nothing.</summary>
    public static string SchemeLines(GameState g, NpcUser u)
    {
        // A scheme counts if it is running and the user is either its leader or its agent; all
        // other schemes are ignored.
        var mine = g.SchemeList.Where(s => s.Running && (s.LeaderId == u.Id || s.AgentId == u.Id)).ToList();
        // Returning an empty string, not just a header, lets a caller append the result
        // unconditionally when the NPC runs nothing.
        if (mine.Count == 0) return "";
        var b = new StringBuilder("YOUR SCHEMES (secret):\n");
        foreach (var s in mine)
        {
            // The leader test comes first, so a user who is both leader and agent is described as
            // the owner. For example, a leader of a Solo scheme gets "yours, alone", and an agent
            // gets "you're carrying it out for @" plus the leader's handle.
            string whose = s.LeaderId == u.Id ? (s.Solo ? "yours, alone" : "yours, carried out by @" + HandleOf(g, s.AgentId))
                : "you're carrying it out for @" + HandleOf(g, s.LeaderId);
            b.AppendLine($"- {SchemeAim(g, s)} ({whose}): {SchemeKinds.ProgressWord(s.Progress)}.");
        }
        return b.ToString();
    }

    /// <summary>Prompt for a web page someone opened: not a person writing, a website existing in this world, with real
    /// posts and news behind it so the page can reflect them truthfully. The caller also passes the site's other pages
    /// (so the site stays consistent) and who shared this page (so the page is what they're actually talking about).</summary>
    public static string WebPage(GameState g, string host, string path, IReadOnlyList<WebPage> sitePages,
                                 IReadOnlyList<WebShare> shares, IReadOnlyList<string> news,
                                 IReadOnlyList<(string Handle, string Name, string About)> people)
    {
        var userPrompt = new StringBuilder();
        // The world state goes first so every later block is read against it.
        userPrompt.Append(WorldStateBlock(g));
        // The front page drops its "/" so it shows as the bare host, e.g. "harbourdaily.news",
        // while other pages show host plus path, e.g. "harbourdaily.news/pier-fire".
        userPrompt.AppendLine($"Someone in this world opens a web page in their browser: {host}{(path == "/" ? "" : path)}");
        userPrompt.AppendLine("You write that page: a website that exists in this world (news site, blog, shop, forum, wiki, company, government office, personal page...). Guess what kind of site it is from its address, the world and the posts below.");
        // The first recorded page with a non-empty SiteName fixes the site's identity. With none,
        // the whole site block is skipped and the model names the site itself.
        var known = sitePages.FirstOrDefault(p => p.SiteName.Length > 0);
        if (known != null)
        {
            userPrompt.AppendLine($"THE SITE (keep it the same site): \"{known.SiteName}\", a {known.Kind} site" +
                                  (known.Tagline.Length > 0 ? ": \"" + known.Tagline + "\"" : "") + ".");
            // Excludes the page being written and keeps at most 10 others, in the order the caller
            // supplied.
            var others = sitePages.Where(p => p.Path != path).Take(10).ToList();
            if (others.Count > 0)
            {
                userPrompt.AppendLine("ITS OTHER PAGES SO FAR:");
                foreach (var p in others)
                    userPrompt.AppendLine("- " + (p.Path == "/" ? "/ (front page)" : p.Path) + ": " + Clip(p.Title, 80) +
                                          (p.Summary.Length > 0 ? " - " + Clip(p.Summary, 120) : ""));
            }
        }
        // The front-page hint is given only when nobody shared the page. A non-front page with no
        // shares gets neither block.
        if (shares.Count > 0)
        {
            userPrompt.AppendLine("PEOPLE WHO SHARED THIS PAGE ON BRINOBEX (what they say it is; the page should be the thing they're talking about, though a poster can be wrong, exaggerating or lying, and the page then says what it really says):");
            foreach (var s in shares)
                userPrompt.AppendLine($"- day {s.Day}, @{s.Handle} ({s.Name}, {s.Followers:N0} followers): \"{Clip(s.Text, 240)}\"");
        }
        else if (path == "/")
            userPrompt.AppendLine("Nobody has shared it: it's the site's front page, so show what the site would have on it today.");
        if (news.Count > 0)
        {
            userPrompt.AppendLine("PUBLIC NEWS LATELY (what anyone could know):");
            // Each news item is clipped to 200 characters; the list itself is not capped here.
            foreach (var n in news) userPrompt.AppendLine("- " + Clip(n, 200));
        }
        // All people go on one line joined by "; ", with each About text clipped to 70 characters.
        if (people.Count > 0)
            userPrompt.AppendLine("WELL-KNOWN PEOPLE ON BRINOBEX (a page may mention them by @handle, only for what's public about them): " +
                                  string.Join("; ", people.Select(p => $"@{p.Handle} ({p.Name}: {Clip(p.About, 70)})")));
        userPrompt.AppendLine("Rules: write it as the real site would, in its own voice. Use only the news and posts above for facts about real people in this world; don't invent secrets, crimes or private dealings for them. Made-up ordinary detail (quotes from bystanders, prices, opening hours, weather) is fine. No HTML or markdown.");
        // The allowed kinds are built from WebKinds, so the prompt always lists the same set the
        // array holds.
        userPrompt.AppendLine("Return JSON with: siteName (the site's name), tagline (its short slogan, or empty), kind (one of: " +
                              string.Join(", ", WebKinds) + "), title (this page's headline or title), byline (author and date line, or empty), paragraphs (the page's text: 2-6 paragraphs, each under 90 words), links (2-6 links the page shows: text, and url: a path on this site like \"/sport\", or another site's address like \"example.news/story\"), pictures (0-3 photos or images the page shows, as a real site of its kind would: a news photo, a product shot, a portrait, a chart; each with picture: what it shows in one plain visual sentence, and caption: the line printed under it), summary (one sentence on what the page says, as a reader would remember it).");
        return userPrompt.ToString();
    }

    /// <summary>
    /// The closed set of site kinds offered to the model in WebPage, with "other" as the catch-all.
    /// </summary>
    public static readonly string[] WebKinds = ["news", "blog", "shop", "forum", "wiki", "company", "government", "personal", "other"];

    public static string WebsitesNote(IReadOnlyList<(string Address, string Name)> known)
    {
        // The list of known sites is appended only when there is at least one; each entry prints
        // as "address (name)".
        return "LINKS: people on Brinobex also share links to websites in this world (news sites, blogs, shops, forums...), like on any real social network. To share one, write its address in the text of the post or message, e.g. \"harbourdaily.news/pier-fire\" (a site name, a common ending like .com .news .org .net .blog .shop .gov, and a short page name): the page exists once someone shares it. Share one whenever a real person would: news they're reacting to, an article backing up a claim, a shop or a place, a blog post, receipts. Make up sites that fit this world; never write brinobex.app." +
               (known.Count > 0 ? " Sites people here already know: " + string.Join(", ", known.Select(k => k.Address + " (" + k.Name + ")")) + "." : "");
    }

    /// <summary>The link a scene may open for itself, or nothing if there are no page links to open.</summary>
    internal static string ReadSiteOption(IReadOnlyList<string> addresses) => addresses.Count == 0 ? ""
        : "Also free: open a link shared in the RECENT POSTS and read the page (readSite: its address, one of " +
          string.Join(", ", addresses.Take(4)) + "). You'll remember what it says. Do it when a link catches your interest, about as often as people share one; otherwise leave readSite empty.\n";

    /// <summary>
    /// One post that shared a page, carrying exactly the fields WebPage prints for it.
    /// </summary>
    public record WebShare(string Handle, string Name, long Followers, int Day, string Text);

    /// <summary>
    /// Starts at 1.0.
    /// </summary>
    private static double _room = 1.0;
    /// <summary>
    /// An AsyncLocal value belongs to the current async flow and is null until that flow sets it.
    /// </summary>
    private static readonly AsyncLocal<double?> _roomHere = new();

    /// <summary>
    /// Matches a quote, optionally escaped, followed by a comma and a digit or bracket, a closing
    /// bracket, or another quoted key and colon. It also matches an escaped quote at the end of the
    /// text.
    /// </summary>
    private static readonly Regex JsonLeak = new("\\\\?\"\\s*(,\\s*[\\d\\{\\}\\[\\]]|[\\}\\]]|,\\s*\\\\?\"\\w+\\\\?\"\\s*:)|\\\\\"\\s*,?\\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches text that opens with "[" or "{", optionally preceded by a key and colon such as
    /// text: or "text":.
    /// </summary>
    private static readonly Regex StructureStart = new("^(\"?\\w+\"?\\s*:\\s*)?[\\[\\{]", RegexOptions.Compiled);
    /// <summary>
    /// Captures an optional handle value as "who" and the value of a text, reply, message or
    /// content key as "said". The "said" group accepts backslash-escaped characters and needs no
    /// closing quote, so it also matches a cut-off value.
    /// </summary>
    private static readonly Regex SpokenLine = new("(\"?handle\"?\\s*:\\s*\"(?<who>[^\"]*)\"\\s*,\\s*)?\"?(?:text|reply|message|content)\"?\\s*:\\s*\"(?<said>(?:[^\"\\\\]|\\\\.)*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Bands cover 1 to 20 with inclusive bounds and no gaps; for example, a difficulty of 14 falls
    /// in "hard" (13 to 15).
    /// </summary>
    internal static readonly (int From, int To, string Name, string Means, string Covers)[] DifficultyBands =
    {
        (1, 4, "trivial", "nothing much in the way", "chatting to a friend, finding the right door"),
        (5, 8, "routine", "a small snag", "getting past a bored doorman, a white lie to a stranger"),
        (9, 12, "fair", "a real test that could go either way", "winning over a sceptic, a bluff, keeping up in a chase"),
        (13, 15, "hard", "someone capable is against them, or the stakes are high", "lying to a suspicious rival, a fight with someone tougher, a secret about to come out"),
        (16, 18, "desperate", "the odds are stacked; most people fail", "turning a crowd that wants them gone, escaping a trap as it closes"),
        (19, 20, "near impossible", "only luck saves them", "talking down an enemy sworn to ruin them"),
    };

    /// <summary>
    /// Web defaults give camelCase property names; WriteIndented false keeps the JSON on one line.
    /// </summary>
    private static readonly JsonSerializerOptions ExampleOpts = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>
    /// Runs the supplied action on every Dispose call, so a using block can revert a change when it
    /// exits.
    /// </summary>
    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    internal static bool MentionsHandle(Post p, string handle) => p.Text.Contains("@" + handle, StringComparison.OrdinalIgnoreCase);
}
