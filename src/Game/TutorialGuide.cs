/*
 * Runs the guided first tour and builds the small world it is played in. TutorialGuide keeps an
 * ordered table of steps, and StepsFor drops the steps whose condition fails for the game; every
 * other method works on that filtered list. The tour's state lives on the game as a stored step Id
 * and a Finished flag. Current and Shows only read that state, to pick the step on screen and
 * decide which menu and card keys the host may see, while Advance, Back and Finish change it.
 * TutorialWorld returns a setting pack with the town's characters, opening posts, opinions, goals,
 * a calendar entry, a scenario and a map, the material the steps' text describes.
 */
namespace Brinobex.Game;

using Brinobex.Game.Packs;

// <summary>What the guide says at each menu the tour opens.</summary>
// <remarks>The tour is shown only to the host player, and each step reveals the menus and cards it is about.</remarks>
public static class TutorialGuide
{
    /// <summary>
    /// Each key is matched against the steps' Reveals lists and the Always list with an ordinal,
    /// case-sensitive comparison. The string a page passes to Shows must equal the constant's value
    /// exactly, so changing a value here without changing the caller hides that menu for the whole
    /// tour.
    /// </summary>
    public const string Feed = "feed";

    public const string Search = "search";

    public const string Trending = "trending";

    public const string Notifications = "notifications";

    public const string Messages = "messages";

    public const string Plans = "plans";

    public const string Goals = "goals";

    /// <summary>
    /// Map, Calendar and Scenario are revealed only by steps that carry a condition. In a game
    /// where that step is filtered out, no step reveals the key, so Shows keeps it hidden until the
    /// tour ends.
    /// </summary>
    public const string Map = "map";

    public const string Scenario = "scenario";

    public const string Characters = "characters";

    public const string Progress = "progress";

    public const string World = "world";

    public const string Calendar = "calendar";

    /// <summary>
    /// Leaderboard is revealed together with Settings at the second-last step, so it is among the
    /// last keys to appear.
    /// </summary>
    public const string Leaderboard = "leaderboard";

    public const string Profile = "profile";

    public const string Settings = "settings";

    /// <summary>
    /// No step reveals MainMenu; like Feed it is listed in Always, so Shows returns true for it at
    /// every point of the tour.
    /// </summary>
    public const string MainMenu = "mainmenu";

    public const string Following = "following";

    /// <summary>
    /// Cards are keyed here alongside menus: DayCard appears from the post step on, the first step
    /// that has the player spend an action.
    /// </summary>
    public const string DayCard = "day";

    /// <summary>
    /// Stats and Status are cards revealed by the progress step together with the Progress menu.
    /// </summary>
    public const string Stats = "stats";

    public const string Status = "status";

    /// <summary>
    /// GoalCard is revealed by the goals step together with the Goals menu.
    /// </summary>
    public const string GoalCard = "goal";

    /// <summary>
    /// Happening and Ranking are cards, both revealed by the trending step along with the Trending
    /// menu.
    /// </summary>
    public const string Happening = "happening";

    public const string Ranking = "ranking";

    /// <summary>
    /// People is revealed by the circle step alongside Characters, whose step address is "/circle".
    /// </summary>
    public const string People = "people";

    /// <summary>
    /// Order here is the tour's order: Shows reveals keys cumulatively along it, and Advance and
    /// Back step through it. Each entry gives an Id, icon, title, text, an address and the keys it
    /// reveals, and optionally a task line, a check on the game and player, and a condition on the
    /// game that StepsFor tests. Tour state keeps only the Id, so Ids must be unique. A stored Id
    /// that matches no applicable step makes Current show the first step and Advance go to the
    /// second. The first step passes no condition, which Current relies on when it falls back to
    /// steps[0].
    /// </summary>
    public static readonly IReadOnlyList<TutorialStep> All = new[]
    {
        new TutorialStep("welcome", "✦", "Welcome to Brinobex",
            "This is Thistledown, a small town five days before its Lantern Fair. Everyone here is played by the AI except you. Brinobex is the town's social network, and this is Home, your timeline: what people are posting right now. Each menu appears on the left as we get to it. Read a few posts, then press Next.",
            "/feed", new[] { Feed }),
        new TutorialStep("post", "✍", "Make your first post",
            "Introduce yourself: write a post in the box at the top of Home. The crowd judges every post; the game turns that verdict and your stats into likes, reposts, followers and reputation. A post is one of your actions for the day: the card on the right counts how many you have left. When they run out, the day ends and the night begins. The 🔔 under the box adds a call to action: ask your followers to follow someone, back them, turn on them or spread a hashtag. The game works out how many answer from your following, your Influence and how the post landed.",
            "/feed", new[] { DayCard }, "Write a post.", (g, me) => g.Posts.Any(p => p.AuthorId == me.Id && p.ReplyToId == null)),
        new TutorialStep("reply", "💬", "Join a conversation",
            "Open someone's post and reply to it. You can also like a post (free) or repost it (that uses an action), with a comment of your own if you like, judged like a post. Replies are how you get noticed by people you haven't met: the town replies back, and the main characters remember what you said.",
            "/feed", Array.Empty<string>(), "Reply to a post.", (g, me) => g.Posts.Any(p => p.AuthorId == me.Id && p.ReplyToId != null)),
        new TutorialStep("profile", "👤", "Your profile",
            "This is you as the town sees you: your bio, your posts and your followers. Clicking anyone's name opens their profile the same way, with their posts and what's public about them. On someone else's you also see your own opinion of them and why it moved (yours to play or to ignore), and, for anyone chasing a goal, a rough reading of how far along they are, never what the goal is. More Empathy reads it more finely.",
            "/u/{handle}", new[] { Profile }),
        new TutorialStep("notifications", "🔔", "Notifications",
            "Replies, mentions, new followers, invitations and news from the game arrive here. The number on the menu counts what you haven't read.",
            "/notifications", new[] { Notifications }),
        new TutorialStep("search", "🔍", "Search",
            "Find people, posts and hashtags (try @handle or #tag). Useful for tracking down someone you heard about.",
            "/search", new[] { Search }),
        new TutorialStep("trending", "📈", "Trending",
            "What the town is talking about, and who is rising. The cards on the right now show what's happening and who is most followed; they change as the story moves on.",
            "/trending", new[] { Trending, Happening, Ranking }),
        new TutorialStep("web", "🌐", "Other websites",
            "Posts sometimes link to other websites, like the Bugle's story about the lanterns on Home. Click one and a site made up for this world opens, written from what the town knows and says; and kept, so everyone reads the same page. The characters share links and read pages too. 🏠 Back to Brinobex at the foot of the page brings you home.",
            "/feed", Array.Empty<string>(), "", null, g => g.OtherWebsites),
        new TutorialStep("messages", "✉️", "Messages",
            "Message anyone privately: the main characters, or ordinary people from the timeline. Main characters have their own personality, secrets and goals, they remember what you tell them, and each has an opinion of you that your words move. Group chats live here too. Try messaging Juniper, the baker: she's already glad you're here.",
            "/messages", new[] { Messages }, "Send someone a message.", (g, me) => me.Dms.Values.Any(t => t.Messages.Any(m => m.FromPlayer))),
        new TutorialStep("following", "👥", "Following",
            "Press ＋ Follow on anyone's profile to keep track of them: they're listed here, and their posts show in Home's Following tab with your circle's. Nobody is told who you follow.",
            "/following", new[] { Following }),
        new TutorialStep("characters", "★", "Your circle",
            "Your circle is the people on your side. Juniper starts in it. Here you meet new people, ask them to join (they decide for themselves, by how they feel about you and how known you are), and see who's with you. Two of the town, Oswin and Marisol, are the world's own main characters: rivals with goals of their own, playing to win. You get to know them by dealing with them.",
            "/circle", new[] { Characters, People }),
        new TutorialStep("schemes", "🕵", "Positions and schemes",
            "At the top of the Circle page, give people in your circle a position: a Schemer, a Promoter and a Watcher, one each. Each position has missions (click an icon to set someone on one). You can also run one secret scheme at a time: smear a rival, turn people against them, poach someone, uncover part of a goal and more. The game shows the chance first; private scenes at night move its bar. Others scheme too, and you may only learn who if you find them out.",
            "/circle", Array.Empty<string>(), "", null, g => g.SchemesNow && !g.NoCircles),
        new TutorialStep("goals", "🏁", "Goals and the race",
            "You always have a milestone: a goal with a few objectives. Each night the game judges your progress from what you actually did that day, and shows under each objective what counted and how much it added. The judge never takes progress away. The first to finish three goals wins, though you can play on after. Here you can discuss your goal, ask your circle to help, and ask others for help with an objective, with the odds shown first. Rivals' goals stay secret: you only see what they achieve.",
            "/goals", new[] { Goals, GoalCard }),
        new TutorialStep("progress", "⬆", "Levels and stats",
            "Posts, nights and what people say about you earn XP. Each level gives stat points to spend. Charisma brings more likes and followers; Wit makes people judge your words kindly; Empathy wins people over faster and reads them better; Influence widens your reach, makes your calls to action draw and your words about others carry; Resilience shrugs off near misses at night and softens losses. You have points to spend already. Finishing a goal brings followers and starts a new chapter: your level starts again, and you keep your stats and followers. Anything lastingly true about you (an injury, something you carry) shows as Status on the right.",
            "/progress", new[] { Progress, Stats, Status }),
        new TutorialStep("map", "🗺️", "The map",
            "Thistledown has places to be. You wake up at home each morning. Moving around town is free; going out to Fern Hill costs an action. Who is where isn't shown: you find out by being there. Things that happen at a place are seen by whoever is there.",
            "/map", new[] { Map }, "", null, g => g.Map is not null),
        new TutorialStep("calendar", "📅", "The calendar",
            "Dates that matter. The Lantern Fair is on day 5. Plans you or others make for later nights show here too. When the news promises something (a dance next week, a trial on Friday), the game puts it on the calendar for everyone, and that night's events are set around it.",
            "/calendar", new[] { Calendar }, "", null, g => g.StartDate.HasValue || g.Calendar.Count > 0),
        new TutorialStep("scenario", "💌", "Extra rules",
            "Some worlds have extra rules of their own, called scenarios, with their own moves and scores. This one has a small one: once a day you can send someone a public thank-you note. Others can be games of their own, like a murder mystery.",
            "/scenario", new[] { Scenario }, "", null, g => g.Scenarios.Count > 0),
        new TutorialStep("world", "🌍", "The world",
            "The setting, what's happening today, and everyone who lives here (the main characters are marked ★).",
            "/world", new[] { World }),
        new TutorialStep("plans", "📅", "Plans for tonight",
            "When the day ends, the night begins. You can plan an evening (a dinner, a stake-out) and invite people; whoever comes is in the scene with you. Others will invite you too, and you answer here. If you make no plans, the night finds you anyway.",
            "/plan", new[] { Plans }),
        new TutorialStep("night", "🌙", "Nights",
            "Once your actions are used up, the night comes as a scene: you write what you try, and the game rolls for it. You see your chance for each stat before you write; the game master decides which stat it turned on and the dice decide how it goes. Then your goal is judged and a new day starts. Use the rest of your actions whenever you like (if they ran out earlier in the tour, you've had your first night already).",
            "/feed", Array.Empty<string>()),
        new TutorialStep("settings", "⚙", "Settings and more",
            "Settings has the AI engine, pictures, music, how the game looks and this world's pace. From the main menu you can make your own worlds with any theme, use setting packs, add scenarios, play with friends (the leaderboard shows then), find a game to join under Public servers, or just watch the characters play.",
            "/settings", new[] { Settings, Leaderboard }),
        new TutorialStep("done", "🎉", "That's everything",
            "Every menu is on the left now. Thistledown is yours to keep playing: it is an ordinary saved world, and it plays on exactly like one you made yourself. Or go back to the main menu and make a world of your own.",
            "/feed", Array.Empty<string>()),
    };

    /// <summary>The steps that apply to this game.</summary>
    /// <param name="g">The game.</param>
    /// <returns>The steps, in order.</returns>
    public static List<TutorialStep> StepsFor(GameState g) =>
        All.Where(s => s.Applies?.Invoke(g) ?? true).ToList();

    /// <summary>Is the tour showing its words to this browser's player?</summary>
    /// <param name="g">The game.</param>
    /// <param name="viewerId">The current player's id.</param>
    /// <returns>True while they have an open tour of this game.</returns>
    public static bool Active(GameState g, string viewerId) =>
        g is { Tutorial: { Finished: false }, Spectated: false } && viewerId is not null && viewerId == g.HostId;

    /// <summary>The step showing right now, if any.</summary>
    /// <param name="g">The game.</param>
    /// <param name="viewerId">The current player's id.</param>
    /// <returns>The step, or null when the tour is not on screen.</returns>
    public static TutorialStep? Current(GameState g, string viewerId)
    {
        // Active needs a tour that exists and is not finished, a game that is not spectated, and a
        // viewer who is the host. Every other viewer gets null, and Shows takes null to mean show
        // everything.
        if (!Active(g, viewerId))
        {
            return null;
        }
        // The list is filtered again on each call, so if a condition such as a map being present
        // changes mid-tour, the step count and the neighbouring steps change with it.
        var steps = StepsFor(g);
        // The stored Id is looked up among the applicable steps only. If it was filtered out or is
        // unknown, the first step is shown, though the stored Id is left as it is. Tutorial is
        // non-null here because Active's pattern matched it.
        return steps.FirstOrDefault(s => s.Id == g.Tutorial!.Step) ?? steps[0];
    }

    /// <summary>Where a step stands among the steps of this game.</summary>
    /// <param name="g">The game.</param>
    /// <param name="step">The step.</param>
    /// <returns>1-based place out of the count.</returns>
    public static (int Number, int Of) Position(GameState g, TutorialStep step)
    {
        // Uses the same filtered list as Current, so the numbers shift if a step's condition
        // changes during the tour.
        var steps = StepsFor(g);
        // FindIndex gives -1 for a step not in this game's list, so Number comes out 0. Example:
        // with all 22 steps applying, "post" is (2, 22); in a game without a map, calendar or
        // scenario, "done" is (19, 19).
        return (steps.FindIndex(s => s.Id == step.Id) + 1, steps.Count);
    }

    /// <summary>Should the menu or card with this key be shown to the player?</summary>
    /// <param name="g">The game.</param>
    /// <param name="viewerId">The current player's id.</param>
    /// <param name="key">The menu or card about to show.</param>
    /// <returns>True when it is shown.</returns>
    public static bool Shows(GameState g, string viewerId, string key)
    {
        // Some keys are always shown, and everything is shown when no tour is on screen.
        var wholeWorld = Array.Exists(Always, k => string.Equals(k, key, StringComparison.Ordinal));
        // Current is null for every viewer but the host, for spectated games, and when the tour is
        // finished or absent, so those viewers see every key.
        var current = Current(g, viewerId);
        if (wholeWorld || current is null)
        {
            return true;
        }
        // Walks the steps in order, up to and including the one on screen, and shows a key when
        // any of them reveals it. Example: on the trending step, Profile (revealed three steps
        // earlier) and Happening are shown, while Messages is not.
        foreach (var step in StepsFor(g))
        {
            if (Array.Exists(step.Reveals, k => string.Equals(k, key, StringComparison.Ordinal)))
            {
                return true;
            }
            // What later steps reveal stays hidden until the tour gets there.
            if (step.Id == current.Id)
            {
                // The check sits after the Reveals test, so the current step's own keys count
                // before the loop stops.
                break;
            }
        }
        // Reached for keys that no step up to the current one reveals. Keys that no step reveals
        // at all, and that are not in Always, stay hidden until the tour finishes.
        return false;
    }

    /// <summary>The address a step points at, with the player's own handle in it.</summary>
    /// <param name="step">The step.</param>
    /// <param name="me">The player.</param>
    /// <returns>The address.</returns>
    public static string HrefFor(TutorialStep step, Player me) => step.Href.Replace("{handle}", Uri.EscapeDataString(me.Handle));

    /// <summary>Shows the next step. After the last one the tour is finished.</summary>
    /// <param name="g">The game.</param>
    /// <returns>The step now showing; null after the last one.</returns>
    public static TutorialStep? Advance(GameState g)
    {
        // With no tour, or a finished one, nothing moves, and null is returned just as after the
        // last step.
        var tour = g.Tutorial;
        if (tour is null || tour.Finished)
        {
            return null;
        }
        var steps = StepsFor(g);
        var index = steps.FindIndex(s => s.Id == tour.Step);
        // An Id that matches no applicable step counts as the first, so the next step shown is the
        // second.
        if (index < 0)
        {
            index = 0;
        }
        // On the last applicable step the tour is finished instead of moved, and Step keeps the
        // last Id. Example: with 22 steps, "done" is index 21, and 21 + 1 >= 22 finishes the tour.
        if (index + 1 >= steps.Count)
        {
            tour.Finished = true;
            return null;
        }
        // Only the Id is stored, so the next call finds the position again from it, even if the
        // filtered list has changed in between.
        tour.Step = steps[index + 1].Id;
        return steps[index + 1];
    }

    /// <summary>Shows the step before the one on screen. On the first one the same step is shown again.</summary>
    /// <param name="g">The game.</param>
    /// <returns>The step now showing; null when the tour has already ended.</returns>
    public static TutorialStep? Back(GameState g)
    {
        // Back never reopens a finished tour; it returns null then, as it does when there is no
        // tour.
        var tour = g.Tutorial;
        if (tour is null || tour.Finished)
        {
            return null;
        }
        var steps = StepsFor(g);
        // Math.Max turns the -1 for an unknown Id into 0, which then stores and shows the first
        // step.
        var index = Math.Max(0, steps.FindIndex(s => s.Id == tour.Step));
        // The previous index is clamped at 0, so on the first step the same step is stored and
        // returned again. Example: from "reply" (index 2) it goes to "post"; from "welcome" it
        // stays on "welcome".
        tour.Step = steps[Math.Max(0, index - 1)].Id;
        return steps[Math.Max(0, index - 1)];
    }

    /// <summary>Ends the tour.</summary>
    /// <param name="g">The game.</param>
    public static void Finish(GameState g)
    {
        // Only sets the flag: Step is left as it was, and calling Finish twice or with no tour
        // changes nothing more.
        var tour = g.Tutorial;
        if (tour is not null)
        {
            tour.Finished = true;
        }
    }

    /// <summary>
    /// Keys shown whatever step is on screen. Shows reads this only at call time, after the class's
    /// static fields are set, so its place after All does not matter.
    /// </summary>
    private static readonly string[] Always = [Feed, MainMenu];
}

/// <summary>Thistledown, the world the first tour plays in.</summary>
/// <remarks>It is an ordinary setting pack, built in code.</remarks>
public static class TutorialWorld
{
    /// <summary>Its pack id.</summary>
    public const string PackId = "built-in:tutorial";

    /// <summary>Who the tour introduces early, so the first minutes have someone to talk to.</summary>
    public const string Friend = "juniper";

    /// <summary>Someone with shape.</summary>
    /// <param name="handle">The id.</param>
    /// <param name="name">The name.</param>
    /// <param name="bio">The bio.</param>
    /// <param name="personality">How they behave.</param>
    /// <param name="storyline">What is on their mind.</param>
    /// <param name="appearance">What they look like.</param>
    /// <param name="firstPost">A post already waiting in Home.</param>
    /// <param name="milestones">What they are working toward.</param>
    /// <returns>The character.</returns>
    private static PackCharacter Person(string handle, string name, string bio, string personality, string storyline, string appearance,
        string firstPost = "", params PackMilestone[] milestones) =>
        new()
        {
            Handle = handle,
            Name = name,
            Bio = bio,
            Personality = personality,
            Storyline = storyline,
            Appearance = appearance,
            FirstPost = firstPost,
            Milestones = [.. milestones],
        };

    /// <summary>One thing to work toward.</summary>
    /// <param name="title">What it is called.</param>
    /// <param name="description">What it is about.</param>
    /// <param name="objectives">What getting there looks like.</param>
    /// <returns>The goal.</returns>
    private static PackMilestone Goal(string title, string description, params string[] objectives) =>
        new()
        {
            Title = title,
            Description = description,
            Objectives = [.. objectives],
        };

    /// <summary>The pack.</summary>
    /// <returns>Ready to load, like one made by hand.</returns>
    public static SettingPack Pack()
    {
        // A new pack object is built on each call, so each caller gets its own to load or change.
        var pack = new SettingPack
        {
            Id = PackId,
            Name = "Tutorial: Thistledown",
            Description = "A small hill town five days before its Lantern Fair, made for learning the game.",
            Author = "Brinobex",
            World = new PackWorld
            {
                Theme = "A cosy small town in the modern day",
                Name = "Thistledown",
                Setting = "Thistledown is a hill town of crooked lanes, a river with three bridges and one of everything: one bakery, one café, one library, one town hall and one opinion about everybody. Everyone is on Brinobex, and everyone reads everyone.\nOut past the last bridge is Fern Hill, where the farms are and where the Lantern Fair is held every summer. The fair committee runs the town in all but name, and its chair would like to keep it that way.",
                Tone = "warm, gossipy, gently funny",
                Situation = "The Lantern Fair is five days away, and the fair's hundred paper lanterns have gone missing from the town hall storeroom. The committee says it has everything under control. Nobody believes the committee.",
                Trending = { "LanternFair", "WhereAreTheLanterns", "Thistledown", "BakeOff", "FernHill" },
                Lore = "The Lantern Fair has been held on Fern Hill for a hundred and twelve years. The committee chair is chosen by a show of hands at the fair itself. The Thistle Bugle is the town's only newspaper, run from a back room of the library.",
            },
            // The first to finish three goals wins; recruits need no scouting and asking for help needs no position.
            Options = new PackOptions { Victory = VictoryMode.FirstTo, FirstToTarget = 3, ScoutRecruits = false, HelpNeedsPosition = false },
        };

        // Juniper's handle is the Friend constant, which the opinions below also use. Like every
        // main character except Oswin and Marisol, she is given no milestone, so her Milestones
        // list is empty.
        pack.MainCharacters.Add(Person(Friend, "Juniper Vale", "Baker at Vale's on the square. Up at four, in bed by nine, knows everyone's order.",
            personality: "Warm, chatty and quick to take a newcomer under her wing. Loyal to a fault, and hates being made a fool of.",
            storyline: "Her bakery is losing customers to the new café across the square. She wants to win the fair's bake-off to prove it still matters.",
            appearance: "A round-faced woman in her thirties with flour on her apron and her hair tied up in a scarf.",
            firstPost: "Fresh cinnamon knots on the counter. Come and say hello if you're new in town!"));
        // Oswin and Marisol are the only characters built with milestones, and they are the two
        // handles in Rivals; each gets one goal with three objectives.
        pack.MainCharacters.Add(Person("oswin", "Oswin Pike", "Chair of the Lantern Fair Committee for eleven years and counting.",
            personality: "Pompous, proud and a stickler for procedure, but he genuinely loves the fair. Treats any question as a challenge.",
            storyline: "The missing lanterns make him look careless just before the vote for chair. He'll do almost anything to keep his seat.",
            appearance: "A tall man in his sixties in a tweed waistcoat, with a clipboard he never puts down.",
            firstPost: "The committee has the lantern situation fully in hand. Please stop asking.",
            milestones: Goal("Keep the chair", "Come through the lantern trouble with the town still behind him.",
                "Find the lanterns before anyone else does", "Win the town's support for the fair", "Be chosen as chair again")));
        pack.MainCharacters.Add(Person("marisol", "Marisol Reyes", "Editor, reporter and only staff of The Thistle Bugle.",
            personality: "Sharp, curious and relentless; charming when she wants something. Believes every small town hides a big story.",
            storyline: "She thinks the missing lanterns are a cover for something bigger, and that this story could get her a job in the city.",
            appearance: "A young woman with a notebook in her back pocket, a camera round her neck and ink on her fingers.",
            firstPost: "Sources tell the Bugle the lanterns were NOT simply misplaced. More soon.",
            milestones: Goal("Land the scoop of the summer", "Get to the bottom of the missing lanterns and publish it first.",
                "Find someone who saw something", "Prove who took the lanterns", "Publish the story before the fair")));
        // Teddy has no first post, so FirstPost keeps Person's default empty string. His hinting
        // post is added to the pack's Posts below instead.
        pack.MainCharacters.Add(Person("teddy", "Teddy Brannock", "Retired postman. Forty years of knowing what's in everyone's letters.",
            personality: "Friendly, nosy and the fastest gossip in town; never malicious, but can't keep a secret to save his life.",
            storyline: "He saw someone at the town hall the night the lanterns vanished and hasn't decided who to tell.",
            appearance: "A cheerful old man in a flat cap, walking a very small dog."));
        pack.MainCharacters.Add(Person("priya", "Priya Lal", "The town vet. Ask about my three-legged cat.",
            personality: "Kind, practical and always busy; impatient with drama, endlessly patient with animals.",
            storyline: "She is quietly thinking of leaving Thistledown for a bigger practice, and hasn't told anyone.",
            appearance: "A woman in her forties in green scrubs and wellington boots."));
        pack.MainCharacters.Add(Person("caspian", "Caspian Rook", "Renting the old mill. Just passing through.",
            personality: "Polite, guarded and hard to read; answers questions with questions.",
            storyline: "He came to Thistledown looking for a family he never knew, and the town records may hold the answer.",
            appearance: "A thin man in a long dark coat, with sharp features and tired eyes."));
        pack.MainCharacters.Add(Person("hattie", "Hattie Fenwick", "17. Skates. Streams. Thinks the fair is cringe (is going anyway).",
            personality: "Sarcastic, bold and secretly soft-hearted; loves to stir things up online.",
            storyline: "She wants to film something at the fair that finally gets her channel noticed.",
            appearance: "A teenager with a skateboard under one arm, bleached hair and a hoodie covered in patches.",
            firstPost: "if the lanterns don't turn up i'm doing the fair with glow sticks and nobody can stop me"));
        pack.MainCharacters.Add(Person("bram", "Bram Okafor", "Owner of The Copper Kettle. Oat milk, sourdough, Wi-Fi.",
            personality: "Ambitious and friendly in an eager way; wants to belong but keeps stepping on toes.",
            storyline: "He opened his café without knowing it would put Juniper's bakery in trouble, and feels worse about it than he lets on.",
            appearance: "A broad-shouldered man in his thirties with rolled-up sleeves and a neat beard.",
            firstPost: "Lantern Fair special at the Copper Kettle: lavender lattes all week."));
        pack.MainCharacters.Add(Person("dot", "Dorothy Mills", "Town librarian. If it happened in Thistledown, it's on file.",
            personality: "Precise, dry-witted and fiercely protective of the library; trusts facts over people.",
            storyline: "The town records show the fair committee's accounts don't add up, and she's deciding whether to say so.",
            appearance: "A small elderly woman with silver hair in a bun and glasses on a chain."));
        pack.MainCharacters.Add(Person("felix", "Felix Hartley", "Assistant to the mayor. Please direct complaints to the mayor.",
            personality: "Nervous, eager to please and terrible at lying; everyone's second choice for a secret.",
            storyline: "He knows the storeroom key went missing a week before the lanterns did.",
            appearance: "A young man in a slightly too-big suit, always carrying three folders."));
        pack.MainCharacters.Add(Person("nell", "Nell Garrow", "Fern Hill Farm. Marrows, sheep, opinions.",
            personality: "Blunt, hard-working and very funny when she forgets to be grumpy.",
            storyline: "Her farm hosts the fair, and she's been offered money to sell the field. She hasn't said no.",
            appearance: "A weathered woman in her fifties in a waxed jacket, usually with mud on her boots."));
        pack.MainCharacters.Add(Person("lucian", "Lucian Ash", "Plays guitar on the bridge for coins and compliments.",
            personality: "Dreamy, charming and unreliable; makes friends easily and forgets plans just as easily.",
            storyline: "He wants to play the fair's main stage, and Oswin has said no three years running.",
            appearance: "A lanky young man with a battered guitar case and a friendly grin."));

        // Side characters set only Handle, Name and Bio. Their handles are the authors of the
        // first three opening posts.
        pack.SideCharacters.Add(new PackCharacter { Handle = "thistlebugle", Name = "The Thistle Bugle", Bio = "Thistledown's newspaper since 1911." });
        pack.SideCharacters.Add(new PackCharacter { Handle = "fernhillfolk", Name = "Fern Hill Folk", Bio = "News and gossip from the farms past the last bridge." });
        pack.SideCharacters.Add(new PackCharacter { Handle = "tdtownhall", Name = "Thistledown Town Hall", Bio = "Official account. Bins go out on Tuesdays." });

        // The feed starts with a few posts, so the town is already talking on day one.
        pack.Posts.Add(new PackPost { Handle = "tdtownhall", Text = "The town hall storeroom will be closed while the committee looks into the matter of the lanterns." });
        // The Bugle's post holds the link that the "web" step tells the player to click on Home.
        pack.Posts.Add(new PackPost { Handle = "thistlebugle", Text = "LANTERNS GONE: one hundred fair lanterns missing five days before the fair. Do you know anything? thistlebugle.news/lanterns-gone #WhereAreTheLanterns" });
        pack.Posts.Add(new PackPost { Handle = "fernhillfolk", Text = "Field's mown, stalls are going up. Fair's on whatever happens. #FernHill #LanternFair" });
        // These opening posts give Teddy, Dot and Lucian, who have no first post, something in
        // Home from the start; each is keyed by the character's handle.
        pack.Posts.Add(new PackPost { Handle = "teddy", Text = "Lovely evening for a walk past the town hall last Thursday. Lovely. Very interesting evening." });
        pack.Posts.Add(new PackPost { Handle = "dot", Text = "Reminder: the library's local history room is open to everyone. Some of you might find it very educational right now." });
        pack.Posts.Add(new PackPost { Handle = "lucian", Text = "Playing the bridge all week. Requests welcome, especially from fair committee chairs." });

        // Starting opinions.
        pack.Relationships.Add(new PackRelationship { From = Friend, To = "player", Value = 30, Note = "glad of a friendly new face" });
        // Each entry is one-way: From holds an opinion of To, with a signed value and a note
        // giving the reason. Oswin starts wary of the player at -10, while Juniper starts at +30.
        pack.Relationships.Add(new PackRelationship { From = "oswin", To = "player", Value = -10, Note = "wary of newcomers asking questions" });
        // Bram's +20 toward Juniper and her -20 toward him are separate entries, so the two can
        // feel differently about each other.
        pack.Relationships.Add(new PackRelationship { From = "bram", To = Friend, Value = 20, Note = "admires her, feels guilty about the café" });
        pack.Relationships.Add(new PackRelationship { From = Friend, To = "bram", Value = -20, Note = "his café is taking her customers" });
        pack.Relationships.Add(new PackRelationship { From = "marisol", To = "oswin", Value = -30, Note = "thinks he is hiding something" });

        // Something a night can open a scene with.
        pack.NightEvents.Add(new PackEvent
        {
            Title = "A light on Fern Hill",
            Description = "Walking home late, {name} sees a lantern glowing in the dark up on Fern Hill, where no lantern should be yet.",
            Goal = "Find out who is on Fern Hill at night, and why.",
        });
        // Milestones with For set to "player" are the player's own; the main characters' goals
        // come from the milestones passed to Person instead. This one and the next are added in
        // order.
        pack.Milestones.Add(new PackMilestone
        {
            Title = "Find your feet in Thistledown",
            For = "player",
            Description = "You've just arrived. Get to know the town and get the town to know you.",
            Objectives = { "Introduce yourself to the town", "Make a friend among the locals", "Get people talking about you" },
        });
        // The second player milestone follows the lantern plot set up in the world's Situation and
        // the opening posts.
        pack.Milestones.Add(new PackMilestone
        {
            Title = "Light the Lantern Fair",
            For = "player",
            Description = "The fair can't happen without its lanterns. Help bring them back.",
            Objectives = { "Find out who took the lanterns", "Get the lanterns back", "Make sure the fair goes ahead" },
        });
        // Day 5 agrees with the Situation's "five days away" and with the calendar step's text.
        pack.Calendar.Add(new PackCalendarEntry { Day = 5, Title = "The Lantern Fair", Icon = "🏮", Note = "On Fern Hill, from dusk." });

        // A small scenario, so the tour can show the extra rules menu.
        pack.Scenarios.Add(ScenarioEngine.Normalize(new ScenarioSpec
        {
            Id = "goodwill",
            Name = "Goodwill",
            Summary = "Anyone can send someone a public thank-you note, which adds to their goodwill. It's a small, friendly extra rule.",
            Rules = "Once a day you can send one person a public thank-you note (never yourself). It raises their goodwill by 1, and everyone sees who thanked whom.",
            MenuLabel = "Goodwill",
            MenuIcon = "💌",
            Stats = { new ScenarioStat { Id = "goodwill", Name = "Goodwill", Initial = 0, Min = 0, Max = 1000000, Visibility = "public" } },
            Actions =
            {
                new ScenarioAction
                {
                    // The effect names the stat by its Id "goodwill", so renaming the stat means
                    // changing Stat in the effect too. Target "other", PerDay 1 and
                    // PerTargetPerDay 1 are set to agree with the Rules text.
                    Id = "thank",
                    Label = "Send a thank-you note",
                    Icon = "💌",
                    Description = "Publicly thank someone: their goodwill goes up by 1.",
                    Target = "other",
                    PerDay = 1,
                    PerTargetPerDay = 1,
                    Announce = "{actor} sent {target} a thank-you note.",
                    Effects = { new ScenarioEffect { Kind = "add", Who = "target", Stat = "goodwill", Value = 1 } },
                },
            },
        }));

        // Two areas joined by one link of cost 1, in line with the map step's text that going out
        // to Fern Hill costs an action. The places with Home set are the two town housing places,
        // the farm and the mill.
        pack.Map = new WorldMap
        {
            Maps =
            {
                new MapArea
                {
                    // "town" and "fernhill" are referred to by the link and by Start, so an area
                    // Id must be changed in all three places.
                    Id = "town",
                    Name = "Thistledown",
                    Description = "The town: the square, the river and the lanes around them.",
                    Places =
                    {
                        new Place { Id = "square", Name = "Market Square", Kind = "square", Description = "Cobbles, a fountain and a noticeboard everyone reads." },
                        new Place { Id = "bakery", Name = "Vale's Bakery", Kind = "bakery", Description = "Juniper's bakery, warm and smelling of cinnamon." },
                        new Place { Id = "kettle", Name = "The Copper Kettle", Kind = "café", Description = "Bram's new café, all plants and fairy lights." },
                        new Place { Id = "library", Name = "The Library", Kind = "library", Description = "Quiet rooms, old records and the Bugle's back office." },
                        new Place { Id = "townhall", Name = "Town Hall", Kind = "civic", Description = "The mayor's office and the famous storeroom." },
                        new Place { Id = "riverside", Name = "Riverside Cottages", Kind = "homes", Home = true, Description = "Little stone houses along the river." },
                        new Place { Id = "terraces", Name = "Hilltop Terraces", Kind = "homes", Home = true, Description = "Narrow houses up the steep lanes." },
                    },
                },
                new MapArea
                {
                    Id = "fernhill",
                    Name = "Fern Hill",
                    Description = "Farms and fields past the last bridge, where the fair is held.",
                    Places =
                    {
                        new Place { Id = "farm", Name = "Fern Hill Farm", Kind = "farm", Home = true, Description = "Nell's farmhouse, sheep and marrow beds." },
                        new Place { Id = "fairfield", Name = "The Fair Field", Kind = "field", Description = "Where the stalls are going up for the Lantern Fair." },
                        new Place { Id = "oldmill", Name = "The Old Mill", Kind = "mill", Home = true, Description = "A creaking mill by the stream, rented by a stranger." },
                    },
                },
            },
            Links = { new MapLink { From = "town", To = "fernhill", Cost = 1 } },
            Start = "town",
        };
        return pack;
    }

    /// <summary>The two main characters the Goals page shows as the world's own race.</summary>
    public static readonly string[] Rivals = ["oswin", "marisol"];
}
