/*
 * Shows a spectating host one person's side of the world, keyed by the handle in the address. The
 * cleaned handle is matched against players first, and only when no player matches against
 * characters. The resulting id (key) drives every section. The tab strip switches between goal,
 * who they are, what they know and journal. Tab 2 (plans and scenes) has no button in the strip
 * and is shown when Section is 2. Journal and scene lists are paged by two counters that grow on
 * button clicks and persist across renders of the same instance.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Brinobex.Game;
namespace Brinobex.Components.Pages;

/// <summary>Through someone's eyes, for a spectating host: a player's or character's goal and milestones, the scenarios they're in,
/// their standing and circle, and for a character also who they are, what they know, their journal, their plans and shared scenes.</summary>
[Route("/eyes/{Handle}")]
public class Eyes : GameComponent
{
    /// <summary>
    /// Raw route value, shown as typed in the page title; lookups, links and messages use the
    /// cleaned form computed during rendering.
    /// </summary>
    [Parameter] public string Handle { get; set; } = "";
    /// <summary>
    /// Not part of the route template, so plain navigation to /eyes/{Handle} leaves it null, giving
    /// the full page with header, ride link and tab strip; any number pins the tab and hides those
    /// three.
    /// </summary>
    [Parameter] public int? Section { get; set; }
    private int _tab;
    /// <summary>
    /// Runs on every parameter pass, so a tab picked by clicking falls back to Section, or to Goal
    /// (0) when Section is null, whenever parameters are set again, such as moving from one handle
    /// to another.
    /// </summary>
    protected override void OnParametersSet() => _tab = Section ?? 0;
    /// <summary>
    /// Page sizes: the journal starts at its 40 newest entries and grows by 30 per "Earlier" click;
    /// shared scenes start at 10 and grow by 10. Nothing here resets them, so a grown count carries
    /// over while this instance lives.
    /// </summary>
    private int _journalShown = 40, _scenesShown = 10;

    /// <summary>
    /// The integer passed with each builder call is a fixed sequence number the renderer uses to
    /// match frames between renders; a new element or attribute needs its own number, distinct from
    /// every other one in this method.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The title is set before any check, so it appears even when no game is loaded or the
        // viewer is not spectating.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
    __builder2.AddMarkupContent(2, "Through @");
    __builder2.AddContent(3, 
    Handle
    );
    __builder2.AddMarkupContent(4, "\'s eyes · Brinobex");
}));
        __builder.CloseComponent();
        // Without a loaded game only the NoGame component renders after the title.
        if (G == null)
        {
            __builder.OpenComponent<Brinobex.Components.Shared.NoGame>(5);
            __builder.CloseComponent();
        }
        else
        {
        // Players and hosts who are playing get the raw handle in the header and an explanation
        // instead of anyone's details.
        if (!Game.Spectating)
        {
            __builder.OpenElement(6, "header");
            __builder.AddAttribute(7, "class", "page-head");
            __builder.AddMarkupContent(8, "<a class=\"back\" href=\"javascript:history.back()\">←</a>");
            __builder.OpenElement(9, "h1");
            __builder.AddContent(10, "@");
            __builder.AddContent(11, 
    Handle
    );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n    ");
            __builder.AddMarkupContent(13, "<div class=\"pad\"><p class=\"muted\">Only a host who is watching the world (not playing in it) can see through other people\'s eyes.</p></div>");
        }
        else
        {
        // Taken once so the whole render reads from a single game object.
        var g = G;
        // The cleaned handle is what gets compared with stored handles and placed in links, so odd
        // input such as a leading "@" is reduced to whatever form CleanHandle gives before
        // matching.
        var handle = GameService.CleanHandle(Handle);
        // Players are checked first and the first handle match wins.
        var p = g.Players.Values.FirstOrDefault(x => x.Handle == handle);
        // Characters are searched only when no player matched, so a player and a character sharing
        // a handle resolve to the player, and p and c are never both set.
        var c = p == null ? Game.FindByHandle(handle) : null;
        // Null only when neither lookup found anyone, which selects the "Nobody ... goes by"
        // message below.
        var key = p?.Id ?? c?.Id;
        // Falls back to "@" plus the cleaned handle; for an unknown handle "zed" the header reads
        // "👁 @zed".
        var name = p?.Name ?? c?.Name ?? ("@" + handle);
        if (Section == null)
        {
            __builder.OpenElement(14, "header");
            __builder.AddAttribute(15, "class", "page-head");
            __builder.AddMarkupContent(16, "<a class=\"back\" href=\"javascript:history.back()\">←</a>\r\n    ");
            __builder.OpenElement(17, "h1");
            __builder.AddMarkupContent(18, "👁 ");
            __builder.AddContent(19, 
            name
            );
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (key == null)
        {
            __builder.OpenElement(20, "p");
            __builder.AddAttribute(21, "class", "muted pad");
            __builder.AddContent(22, "Nobody in ");
            __builder.AddContent(23, 
            g.World.Name
            );
            __builder.AddMarkupContent(24, " goes by @");
            __builder.AddContent(25, 
            handle
            );
            __builder.AddContent(26, ".");
            __builder.CloseElement();
        }
        else
        {
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "pad eyes");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "eyes-head");
        __builder.OpenComponent<Brinobex.Components.Shared.Avatar>(31);
        // Key is non-null here and came from p or c, so when p is null c must be set; the same
        // reasoning covers the other c! uses below.
        __builder.AddComponentParameter(32, "Seed", (object?)(p?.AvatarSeed ?? c!.AvatarSeed));
        __builder.AddComponentParameter(33, "Name", (object?)(name));
        __builder.AddComponentParameter(34, "Size", (object?)(64));
        __builder.CloseComponent();
        __builder.AddMarkupContent(35, "\r\n        ");
        __builder.OpenElement(36, "div");
        __builder.OpenElement(37, "b");
        __builder.AddContent(38, 
        name
        );
        __builder.CloseElement();
        __builder.AddContent(39, " ");
        __builder.OpenElement(40, "small");
        __builder.AddAttribute(41, "class", "muted");
        __builder.AddContent(42, "@");
        __builder.AddContent(43, 
        handle
        );
        // Order matters: a player is labelled first, then Left is tested before IsMain, so a main
        // character who left shows "left Brinobex". A Free main character gets the longer label;
        // any other character gets no suffix.
        __builder.AddContent(44, p != null ? " · player" : c!.Left ? " · left Brinobex" : c.IsMain ? c.Free ? " · one of the world\'s own main characters" : " · main character" : "");
        __builder.CloseElement();
        __builder.AddMarkupContent(45, "\r\n            ");
        __builder.OpenElement(46, "div");
        __builder.OpenElement(47, "a");
        __builder.AddAttribute(48, "href", "/u/" + handle);
        __builder.AddMarkupContent(49, "Public profile →");
        __builder.CloseElement();
        // Offered only on the full page and not when the host is already riding along as this same
        // id.
        if (Section == null && Game.RideId != key)
        {
        __builder.AddMarkupContent(50, "<span> · </span>");
        __builder.OpenElement(51, "a");
        __builder.AddAttribute(52, "href", "/ride/" + handle);
        __builder.AddMarkupContent(53, "👁 Ride along as them");
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Goal is always offered; the three other buttons appear only for characters, since their
        // sections read character-only data.
        if (Section == null)
        {
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "tabs under");
        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "class", _tab == 0 ? "on" : "");
        __builder.AddAttribute(58, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = 0));
        __builder.AddContent(59, "Goal");
        __builder.CloseElement();
        if (c != null)
        {
        __builder.OpenElement(60, "button");
        __builder.AddAttribute(61, "class", _tab == 4 ? "on" : "");
        __builder.AddAttribute(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = 4));
        __builder.AddContent(63, "Who they are");
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n            ");
        __builder.OpenElement(65, "button");
        __builder.AddAttribute(66, "class", _tab == 5 ? "on" : "");
        __builder.AddAttribute(67, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = 5));
        __builder.AddContent(68, "What they know");
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n            ");
        __builder.OpenElement(70, "button");
        __builder.AddAttribute(71, "class", _tab == 3 ? "on" : "");
        __builder.AddAttribute(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = 3));
        __builder.AddContent(73, "Journal");
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        // Tabs are an else-if chain on _tab; tabs 4 and 5 also require a character, so with a
        // player and those numbers the content area stays empty.
        if (_tab == 0)
        {
        // what they're after: the active milestone, its objectives and the evidence behind each
        var myMilestone = g.ActiveMilestoneOf(key);
        // Null when they have no active milestone, which shows the short notice instead of the
        // card.
        if (myMilestone != null)
        {
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "card char-goal");
        __builder.AddMarkupContent(76, "<h4>🏁 What they\'re after</h4>\r\n                ");
        __builder.OpenElement(77, "p");
        __builder.OpenElement(78, "b");
        __builder.AddContent(79, 
        myMilestone.Title
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(80, " · ");
        __builder.AddContent(81, 
        myMilestone.Description
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(82, "\r\n                ");
        __builder.OpenElement(83, "div");
        __builder.AddAttribute(84, "class", "meter");
        __builder.OpenElement(85, "div");
        // Progress is used directly as the CSS width percentage and again as the label, so 65
        // gives a bar 65% wide and "65% · since day N".
        __builder.AddAttribute(86, "style", "width:" + 
        myMilestone.Progress
        + "%");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(87, "\r\n                ");
        __builder.OpenElement(88, "small");
        __builder.AddAttribute(89, "class", "muted");
        __builder.AddContent(90, 
        myMilestone.Progress
        );
        __builder.AddMarkupContent(91, "% · since day ");
        __builder.AddContent(92, 
        myMilestone.CreatedDay
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\r\n                ");
        __builder.OpenElement(94, "ol");
        __builder.AddAttribute(95, "class", "objectives");
        foreach (var obj in myMilestone.Objectives)
        {
        __builder.OpenElement(96, "li");
        // An objective counts as done at 100 or more, which adds the "done" class.
        __builder.AddAttribute(97, "class", obj.Progress >= 100 ? "done" : "");
        __builder.OpenElement(98, "div");
        __builder.AddAttribute(99, "class", "row");
        __builder.OpenElement(100, "span");
        __builder.AddContent(101, 
        obj.Text
        );
        __builder.CloseElement();
        __builder.OpenElement(102, "b");
        __builder.AddContent(103, 
        obj.Progress
        );
        __builder.AddContent(104, "%");
        __builder.CloseElement();
        __builder.CloseElement();
        if (obj.Note.Length > 0)
        {
        __builder.OpenElement(105, "small");
        __builder.AddAttribute(106, "class", "muted");
        __builder.AddContent(107, 
        obj.Note
        );
        __builder.CloseElement();
        }
        __builder.OpenComponent<Brinobex.Components.Shared.EvidenceList>(108);
        __builder.AddComponentParameter(109, "Items", (object?)(obj.Evidence));
        // Gains are shown only for the active milestone's evidence; past milestones pass no
        // ShowGains value.
        __builder.AddComponentParameter(110, "ShowGains", (object?)(true));
        __builder.CloseComponent();
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        else
        {
        __builder.AddMarkupContent(111, "<p class=\"muted\">No milestone right now.</p>");
        }
        // their finished milestones, newest first, dated, with the reason and the evidence behind each outcome
        var myPast = g.MilestonesOf(key).Where(m => m.Status != MilestoneStatus.Active).Reverse().ToList();
        if (myPast != null && myPast.Count > 0)
        {
        __builder.OpenElement(112, "div");
        __builder.AddAttribute(113, "class", "card");
        __builder.AddMarkupContent(114, "<h4>Past milestones</h4>");
        __builder.OpenElement(115, "ul");
        foreach (var m in myPast)
        {
        __builder.OpenElement(116, "li");
        __builder.OpenElement(117, "b");
        __builder.AddContent(118, 
        m.Status == MilestoneStatus.Completed ? "✓" : "✗"
        );
        __builder.AddContent(119, " ");
        __builder.AddContent(120, 
        m.Title
        );
        __builder.CloseElement();
        __builder.AddContent(121, " ");
        __builder.OpenElement(122, "small");
        __builder.AddAttribute(123, "class", "muted");
        __builder.AddContent(124, "day ");
        __builder.AddContent(125, 
        m.CreatedDay
        );
        __builder.CloseElement();
        // A null or empty Reason adds nothing; "ran out of time" becomes ": ran out of time" after
        // the day.
        __builder.AddContent(126, 
        m.Reason is { Length: > 0 } r ? ": " + r : ""
        );
        __builder.OpenComponent<Brinobex.Components.Shared.EvidenceList>(127);
        __builder.AddComponentParameter(128, "Items", (object?)(m.Evidence));
        __builder.CloseComponent();
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        // the scenarios they're in, and the role they hold
        foreach (var run in g.Scenarios.Where(r => r.Started && r.People.ContainsKey(key)))
        {
        var mine = run.People[key]; var role = run.RoleOf(key);
        // their own stats, then the pair trackers
        var line = run.Spec.Stats.Where(s => !s.Pair).Select(s => $"{s.Name} {mine.Stat(s.Id)}")
            .Concat(ScenarioEngine.PairLines(run, null, mine)).ToList();
        __builder.OpenElement(129, "div");
        __builder.AddAttribute(130, "class", "card");
        __builder.OpenElement(131, "h4");
        // An empty MenuIcon falls back to the theatre masks.
        __builder.AddContent(132, 
        run.Spec.MenuIcon.Length > 0 ? run.Spec.MenuIcon : "🎭"
        );
        __builder.AddContent(133, " ");
        __builder.AddContent(134, 
        run.Spec.Name
        );
        __builder.CloseElement();
        // With no role the role paragraph is skipped entirely, including any "out" reason, while
        // the stats line below still shows.
        if (role != null)
        {
        __builder.OpenElement(135, "p");
        __builder.OpenElement(136, "b");
        __builder.AddContent(137, 
        role.Name
        );
        __builder.CloseElement();
        __builder.AddContent(138, 
        role.Secret ? " (secret)" : ""
        );
        // The same id is passed as viewer and subject, asking whether they know their own role.
        __builder.AddContent(139, 
        ScenarioEngine.KnowsRole(run, key, key) ? "" : " · they don\'t know it yet"
        );
        __builder.AddContent(140, 
        mine.Out ? " · out: " + mine.OutReason : ""
        );
        __builder.CloseElement();
        }
        if (line.Count > 0)
        {
        __builder.OpenElement(141, "p");
        __builder.AddAttribute(142, "class", "muted");
        __builder.AddContent(143, 
        string.Join(" · ", line)
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        // a main character's level, chapter and stats
        if (c is { IsMain: true })
        {
        var pr = c.Progress;
        __builder.OpenElement(144, "div");
        __builder.AddAttribute(145, "class", "card");
        __builder.OpenElement(146, "h4");
        __builder.AddMarkupContent(147, "⬆ Level ");
        // A character with no Progress shows level 1, chapter 1 and the stats of a fresh
        // PlayerStats.
        __builder.AddContent(148, 
        pr?.Level ?? 1
        );
        __builder.OpenElement(149, "small");
        __builder.AddAttribute(150, "class", "muted");
        __builder.AddMarkupContent(151, " · chapter ");
        __builder.AddContent(152, 
        pr?.Chapter ?? 1
        );
        // The unspent points hint is hidden when the level rules manage stats themselves.
        __builder.AddContent(153, 
        pr is { StatPoints: > 0 } && !LevelRules.Of(g).RulesStats ? $" · {pr.StatPoints} stat points to spend" : ""
        );
        __builder.CloseElement();
        __builder.CloseElement();
        if (pr is not null)
        {
        // The bar covers only the current level's span: with start 100, next 250 and Xp 175, width
        // is (175−100)·100/(250−100) = 50%.
        var next = GameService.XpForLevel(pr.Level + 1, pr.XpScale); var start = GameService.XpForLevel(pr.Level, pr.XpScale);
        __builder.OpenElement(154, "div");
        __builder.AddAttribute(155, "class", "meter");
        __builder.OpenElement(156, "div");
        // Clamped to 0–100; when next is not above start the bar is full, which also avoids
        // dividing by zero.
        __builder.AddAttribute(157, "style", "width:" + (next > start ? System.Math.Clamp((pr.Xp - start) * 100 / (next - start), 0, 100) : 100) + "%");
        __builder.CloseElement();
        __builder.CloseElement();
        }
        var rules = LevelRules.Of(g);
        __builder.OpenElement(158, "p");
        __builder.AddAttribute(159, "class", "muted");
        // The separator is skipped only for the kind equal to the first entry, and names come from
        // the level rules so a world can relabel stats.
        foreach (var k in GameService.CharacterStatKinds)
        {
        __builder.OpenElement(160, "span");
        __builder.AddContent(161, 
        k == GameService.CharacterStatKinds[0] ? "" : " · "
        );
        __builder.AddContent(162, 
        rules.Name(k)
        );
        __builder.AddContent(163, " ");
        __builder.OpenElement(164, "b");
        __builder.AddContent(165, 
        (pr?.Stats ?? new PlayerStats()).Get(k)
        );
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        // a character's circle, and whose circle they're in
        if (c is not null && !g.NoCircles && (c.Free || c.CircleOf.Count > 0))
        {
        var circle = g.CircleOf(c.Id).ToList();
        __builder.OpenElement(166, "div");
        __builder.AddAttribute(167, "class", "card");
        __builder.AddMarkupContent(168, "<h4>★ Circle</h4>");
        // Only Free characters have their own circle; the count is compared with their
        // CharacterSlots, or 1 when they have no Progress.
        if (c.Free)
        {
        __builder.OpenElement(169, "p");
        __builder.AddContent(170, circle.Count > 0 ? "Their circle: " : "Nobody in their circle yet.");
        foreach (var x in circle)
        {
        __builder.OpenElement(171, "a");
        __builder.AddAttribute(172, "href", "/u/" + x.Handle);
        __builder.AddContent(173, "@");
        __builder.AddContent(174, 
        x.Handle
        );
        __builder.CloseElement();
        // The empty span sits between handle links as a spacer.
        __builder.AddMarkupContent(175, "<span></span>");
        }
        __builder.OpenElement(176, "small");
        __builder.AddAttribute(177, "class", "muted");
        __builder.AddMarkupContent(178, "· ");
        __builder.AddContent(179, 
        circle.Count
        );
        __builder.AddContent(180, " of ");
        __builder.AddContent(181, 
        c.Progress?.CharacterSlots ?? 1
        );
        __builder.AddContent(182, " places used");
        __builder.CloseElement();
        __builder.CloseElement();
        }
        if (c.CircleOf.Count > 0)
        {
        __builder.OpenElement(183, "p");
        __builder.AddContent(184, "In the circle of ");
        foreach (var holderId in c.CircleOf)
        {
        // Each holder id is turned into a handle for both the link and the text.
        var holderHandle = Prompts.HandleOf(g, holderId);
        __builder.OpenElement(185, "a");
        __builder.AddAttribute(186, "href", "/u/" + holderHandle);
        __builder.AddContent(187, "@");
        __builder.AddContent(188, 
        holderHandle
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(189, "<span></span>");
        }
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        // a player's public counts and their circle
        if (p != null)
        {
        __builder.OpenElement(190, "div");
        __builder.AddAttribute(191, "class", "card");
        __builder.OpenElement(192, "div");
        __builder.AddAttribute(193, "class", "counts");
        __builder.OpenElement(194, "span");
        __builder.OpenElement(195, "b");
        __builder.AddContent(196, 
        p.Followers.ToString("N0")
        );
        __builder.CloseElement();
        __builder.AddContent(197, " Followers");
        __builder.CloseElement();
        __builder.OpenElement(198, "span");
        __builder.OpenElement(199, "b");
        __builder.AddContent(200, "Lv ");
        __builder.AddContent(201, 
        p.Level
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(202, "span");
        __builder.AddContent(203, "Reputation ");
        __builder.OpenElement(204, "b");
        __builder.AddContent(205, 
        p.Reputation
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // A player's circle is listed as plain comma-joined handles, without links, and only when
        // non-empty.
        var circle = g.CircleOf(p.Id).ToList();
        if (circle != null && circle.Count > 0)
        {
        __builder.OpenElement(206, "p");
        __builder.AddContent(207, "Their circle: ");
        __builder.AddContent(208, 
        string.Join(", ", circle.Select(x => "@" + x.Handle))
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        }
        // who a character is — personality, their story, appearance
        else if (_tab == 4 && c is not null)
        {
        __builder.OpenElement(209, "div");
        __builder.AddAttribute(210, "class", "card profile-sections");
        __builder.OpenElement(211, "div");
        __builder.AddMarkupContent(212, "<h4>Personality</h4>");
        __builder.OpenElement(213, "p");
        __builder.AddContent(214, 
        c.Personality
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(215, "\r\n            ");
        __builder.OpenElement(216, "div");
        __builder.AddMarkupContent(217, "<h4>Their story</h4>");
        __builder.OpenElement(218, "p");
        __builder.AddContent(219, 
        c.Storyline
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(220, "\r\n            ");
        __builder.OpenElement(221, "div");
        __builder.AddMarkupContent(222, "<h4>Appearance</h4>");
        __builder.OpenElement(223, "p");
        __builder.AddContent(224, 
        c.Appearance
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        }
        // what a character knows — facts held as true, promises, memories, how they feel about the players and the other characters
        else if (_tab == 5 && c is not null)
        {
        // Each section appears only when its list has entries.
        if (c.Facts.Count > 0)
        {
        __builder.OpenElement(225, "div");
        __builder.AddAttribute(226, "class", "card facts");
        __builder.AddMarkupContent(227, "<h4>📌 What they hold to be true</h4>");
        __builder.OpenElement(228, "ul");
        foreach (var f in c.Facts)
        {
        __builder.OpenElement(229, "li");
        __builder.AddContent(230, 
        f
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        if (c.Promises.Count > 0)
        {
        __builder.OpenElement(231, "div");
        __builder.AddAttribute(232, "class", "card");
        __builder.AddMarkupContent(233, "<h4>🤝 Promises</h4>");
        __builder.OpenElement(234, "ul");
        // Promises and memories are shown in reverse of stored order, so the last added comes
        // first.
        foreach (var pm in c.Promises.AsEnumerable().Reverse())
        {
        __builder.OpenElement(235, "li");
        __builder.OpenElement(236, "small");
        __builder.AddAttribute(237, "class", "muted");
        __builder.AddContent(238, "day ");
        __builder.AddContent(239, 
        pm.Day
        );
        __builder.AddMarkupContent(240, " · ");
        __builder.AddContent(241, 
        pm.Status
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(242, " @");
        __builder.AddContent(243, 
        pm.By
        );
        __builder.AddMarkupContent(244, " → @");
        __builder.AddContent(245, 
        pm.To
        );
        __builder.AddContent(246, ": ");
        __builder.AddContent(247, 
        pm.Text
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        if (c.Memories.Count > 0)
        {
        __builder.OpenElement(248, "div");
        __builder.AddAttribute(249, "class", "card");
        __builder.AddMarkupContent(250, "<h4>What they remember</h4>");
        __builder.OpenElement(251, "ul");
        foreach (var m in c.Memories.AsEnumerable().Reverse())
        {
        __builder.OpenElement(252, "li");
        __builder.AddContent(253, 
        m
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        if (c.Relationships.Count > 0)
        {
        // Relationship keys can be player or character ids, so each is checked: the player section
        // appears only if at least one key is a player, and its loop skips the rest, keeping
        // dictionary order.
        if (c.Relationships.Keys.Any(x => g.PlayerById(x) != null))
        {
        __builder.OpenElement(254, "div");
        __builder.AddAttribute(255, "class", "card");
        __builder.AddMarkupContent(256, "<h4>How they feel about the players</h4>");
        __builder.OpenElement(257, "ul");
        foreach (var (pid, val) in c.Relationships)
        {
        var pl = g.PlayerById(pid);
        if (pl != null)
        {
        __builder.OpenElement(258, "li");
        __builder.AddContent(259, "@");
        __builder.AddContent(260, 
        pl.Handle
        );
        __builder.AddContent(261, ": ");
        __builder.OpenElement(262, "b");
        __builder.AddContent(263, 
        Prompts.RelationshipWord(val)
        );
        __builder.CloseElement();
        __builder.AddContent(264, " (");
        __builder.AddContent(265, 
        val
        );
        __builder.AddContent(266, ")");
        __builder.CloseElement();
        }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        // Character relationships are ordered by strength regardless of sign, so −80 comes before
        // 50; opinion notes for the same id are appended when present.
        if (c.Relationships.Keys.Any(id => g.Users.ContainsKey(id)))
        {
        __builder.OpenElement(267, "div");
        __builder.AddAttribute(268, "class", "card");
        __builder.AddMarkupContent(269, "<h4>How they feel about other characters</h4>");
        __builder.OpenElement(270, "ul");
        foreach (var (uid, val) in c.Relationships.OrderByDescending(x => System.Math.Abs(x.Value)))
        {
        if (g.Users.TryGetValue(uid, out var other))
        {
        __builder.OpenElement(271, "li");
        __builder.AddContent(272, "@");
        __builder.AddContent(273, 
        other.Handle
        );
        __builder.AddContent(274, ": ");
        __builder.OpenElement(275, "b");
        __builder.AddContent(276, 
        Prompts.RelationshipWord(val)
        );
        __builder.CloseElement();
        __builder.AddContent(277, " (");
        __builder.AddContent(278, 
        val
        );
        __builder.AddContent(279, ")");
        if (c.OpinionNotes.TryGetValue(uid, out var notes) && notes.Count > 0)
        {
        __builder.OpenElement(280, "small");
        __builder.AddAttribute(281, "class", "muted");
        __builder.AddMarkupContent(282, " · ");
        __builder.AddContent(283, 
        string.Join(", ", notes)
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        }
        // Relationships are not counted here, so a character with only feelings still gets this
        // line beneath them.
        if (c.Facts.Count == 0 && c.Promises.Count == 0 && c.Memories.Count == 0)
        {
        __builder.AddMarkupContent(284, "<p class=\"muted\">Nothing they hold on to yet.</p>");
        }
        }
        // what they did each day and what they were thinking about it, newest first, paged
        else if (_tab == 3)
        {
        // A null Journal counts as empty through the null-conditional comparison, as does a
        // player, who has no journal.
        if (c is not null && c.Journal?.Count > 0)
        {
        __builder.OpenElement(285, "div");
        __builder.AddAttribute(286, "class", "card journal");
        __builder.AddMarkupContent(287, "<h4>📓 What they did, and what they were thinking</h4>\r\n                ");
        __builder.OpenElement(288, "ul");
        // Newest first, limited to the current page size.
        foreach (var j in c.Journal.AsEnumerable().Reverse().Take(_journalShown))
        {
        __builder.OpenElement(289, "li");
        __builder.OpenElement(290, "small");
        __builder.AddAttribute(291, "class", "muted");
        __builder.AddContent(292, 
        g.DayLabel(j.Day)
        );
        __builder.CloseElement();
        __builder.AddContent(293, " ");
        __builder.AddContent(294, 
        j.Text
        );
        if (j.Thought.Length > 0)
        {
        __builder.OpenElement(295, "div");
        __builder.AddAttribute(296, "class", "thought");
        __builder.AddMarkupContent(297, "💭 ");
        __builder.AddContent(298, 
        j.Thought
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        __builder.CloseElement();
        // With 100 entries the button shows at 40 and 70 shown and disappears once the count
        // reaches 100.
        if (c.Journal.Count > _journalShown)
        {
        __builder.OpenElement(299, "button");
        __builder.AddAttribute(300, "class", "btn ghost small ride-ok");
        __builder.AddAttribute(301, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _journalShown += 30));
        __builder.AddContent(302, "Earlier");
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        else
        {
        __builder.AddMarkupContent(303, "<p class=\"muted\">Nothing they\'ve done yet.</p>");
        }
        }
        // the plans they organised or were invited to, and the shared scenes they've been in
        else if (_tab == 2)
        {
        // Current and past plans are reversed as one sequence, so the tail of PastPlans leads,
        // then at most 20 where they organised or were invited are kept.
        var plans = g.CharacterPlans.Concat(g.PastPlans).Where(p => p.OrganizerId == key || p.Invites.Any(i => i.UserId == key))
            .Reverse().Take(20).ToList();
        if (plans.Count > 0)
        {
        __builder.OpenElement(304, "div");
        __builder.AddAttribute(305, "class", "card");
        __builder.AddMarkupContent(306, "<h4>📅 Plans</h4>");
        __builder.OpenElement(307, "ul");
        foreach (var plan in plans)
        {
        __builder.OpenElement(308, "li");
        __builder.OpenElement(309, "small");
        __builder.AddAttribute(310, "class", "muted");
        __builder.AddContent(311, "day ");
        __builder.AddContent(312, 
        plan.Day
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(313, " @");
        // A plan with no organiser id looks up an empty id.
        __builder.AddContent(314, 
        Prompts.HandleOf(g, plan.OrganizerId ?? "")
        );
        __builder.AddMarkupContent(315, "\'s “");
        __builder.AddContent(316, 
        plan.Topic
        );
        __builder.AddMarkupContent(317, "”\r\n");
        if (plan.Invites.Count > 0)
        {
        __builder.OpenElement(318, "small");
        __builder.AddMarkupContent(319, " · ");
        // Each invite reads like "@ana yes", "@bo no" or "@cy ?" for an unanswered one, with any
        // reply clipped to 80 characters in quotes.
        __builder.AddContent(320, 
        string.Join(", ", plan.Invites.Select(i => "@" + Prompts.HandleOf(g, i.UserId) + " " + (i.Accepted == true ? "yes" : i.Accepted == false ? "no" : "?") + (i.Reply.Length > 0 ? " (\"" + Prompts.Clip(i.Reply, 80) + "\")" : "")))
        );
        __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        }
        // their shared scenes, newest first, paged
        var scenes = g.ScenesOf(key).Where(s => s.Shared).Reverse().Take(_scenesShown).ToList();
        foreach (var s in scenes)
        {
        __builder.OpenComponent<Brinobex.Components.Shared.SceneDetail>(321);
        __builder.AddComponentParameter(322, "Scene", (object?)(s));
        __builder.AddComponentParameter(323, "Focus", (object?)(key));
        // Keying by scene id lets each SceneDetail keep its own state when "Earlier nights"
        // inserts more scenes.
        __builder.SetKey((object)((s.Id)));
        __builder.CloseComponent();
        }
        // Shown only when there are neither plans nor shared scenes.
        if (scenes.Count == 0 && plans.Count == 0)
        {
        __builder.AddMarkupContent(324, "<p class=\"muted\">No nights yet.</p>");
        }
        // Counted over all shared scenes, not the page, so the button stays until every one is
        // shown.
        if (g.ScenesOf(key).Count(s => s.Shared) > _scenesShown)
        {
        __builder.OpenElement(325, "button");
        __builder.AddAttribute(326, "class", "btn ghost small ride-ok");
        __builder.AddAttribute(327, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _scenesShown += 10));
        __builder.AddContent(328, "Earlier nights");
        __builder.CloseElement();
        }
        }
        // Closes the "pad eyes" container that wraps the header block, tab strip and every tab's
        // content.
        __builder.CloseElement();
        }
        }
        }
    }
}
