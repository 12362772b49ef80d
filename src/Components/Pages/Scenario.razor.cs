/*
 * Renders the scenario pages by building the render tree by hand. The /scenario route shows a card
 * for each run the viewer takes part in, and a panel route shows only the run whose id matches
 * ScenarioId. Each card can show the run's status, the viewer's role and stats, moves available
 * here, moves at other places, a standings table and a recent log. Stats, actions and log entries
 * are filtered by their Panel against the open panel's id, which is the empty string on the list
 * page. Button clicks go through Do or GoThere, which call Game and keep any returned error with
 * the scenario it concerns until the next call. A null ViewerId turns the page into a watcher's
 * view, which sees every table stat and every log entry but gets no moves.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>
/// The world's scenarios as the viewer sees them: their roles, stats, moves, who's
/// playing and what has happened.
///
/// /scenario lists every scenario the viewer is in; /scenario/{ScenarioId}/{PanelId}
/// shows a single page of a single scenario.
/// </summary>
[Route("/scenario")]
[Route("/scenario/{ScenarioId}/{PanelId}")]
public class Scenario : GameComponent
{
    /// <summary>
    /// _error holds the message the last Do or GoThere call returned, or null on success, and
    /// _errorFor holds that call's scenario id. The card loop shows the message only in the card
    /// whose Spec.Id matches, and it stays there until another call overwrites both fields.
    /// </summary>
    private string? _error, _errorFor;
    /// <summary>
    /// Holds the target picked in each action's dropdown across renders. The key is scenario id
    /// plus "/" plus action id, so the same action id in two runs keeps separate picks. An empty
    /// value means "Choose someone…" is selected.
    /// </summary>
    private readonly Dictionary<string, string> _targets = new();

    /// <summary>
    /// Sequence numbers are fixed per call site and increase through the method, which lets Blazor
    /// match elements between renders; calls inside loops reuse theirs. Every early return first
    /// closes the elements it has opened.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Scenario · Brinobex")));
        __builder.CloseComponent();
        // The page title is added before this check, so it is set even when the NoGame component
        // is all that is drawn.
        if (G is null)
        {
            __builder.OpenComponent<NoGame>(3);
            __builder.CloseComponent();
            return;
        }

        // The menu entry gives the default heading, and an open panel replaces it with its own
        // icon and label. An empty icon or label falls back to 🎭 or "Scenario" below.
        var (icon, label) = ScenarioEngine.MenuEntry(G.Scenarios);

        // onRun is only looked up when a panel is asked for. If no run matches ScenarioId, onRun
        // and panel both stay null, and the unknown-page notice follows. here is the panel id, or
        // the empty string on the list page, and every per-panel filter below compares against it.
        var onRun   = PanelId is null ? null : G.Scenarios.FirstOrDefault(r => r.Spec.Id == ScenarioId);
        var panel   = onRun?.Spec.Panels.FirstOrDefault(p => p.Id == PanelId);
        var here    = panel?.Id ?? "";
        if (panel is not null) { icon = panel.Icon; label = panel.Label; }

        __builder.OpenElement(4, "header");
        __builder.AddAttribute(5, "class", "page-head");
        __builder.AddMarkupContent(6, "<a class=\"back\" href=\"javascript:history.back()\">←</a>");
        __builder.OpenElement(7, "h1");
        __builder.AddContent(8, icon.Length > 0 ? icon : "🎭");
        __builder.AddContent(9, " ");
        __builder.AddContent(10, label.Length > 0 ? label : "Scenario");
        __builder.CloseElement();
        __builder.CloseElement();

        // Nobody signed in means the page is only being watched.
        var viewer  = ViewerId;                 // the person whose eyes we're seeing this with
        var watching = viewer is null;

        // Every scenario the viewer is playing a part in right now, narrowed to the one
        // whose page this is.
        var mine = Game.MyScenarios()
                    .Where(x => panel is null || ReferenceEquals(x.Item1, onRun))
                    .ToList();
        // Moves that can only be made at another place.
        var elsewhere = Game.MovesElsewhere();
        // Actions left are only fetched when there is somewhere else to go. A null Whereabouts
        // counts as zero, so each travel button's enabled state then rests on WithinReach with
        // nothing left, unless Riding.
        var actionsLeft = elsewhere.Count > 0 ? Game.Whereabouts()?.ActionsLeft ?? 0 : 0;

        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "pad");
        // The surrounding pad div is closed before returning so the tree stays balanced.
        if (PanelId is not null && panel is null)
        {
            __builder.AddMarkupContent(13, "<p class=\"muted\">There's no such page in this world's scenario.</p>");
            __builder.CloseElement();
            return;
        }
        // Signed-in viewers may only open panels that PanelsFor lists for them on G.Day, matched
        // by reference to the same panel object. Watchers skip this check and can open any panel
        // the scenario defines.
        if (panel is not null && !watching && !ScenarioEngine.PanelsFor(onRun!, viewer!, G.Day, new GameScenarioReader(G)).Any(x => ReferenceEquals(x.Item1, panel)))
        {
            __builder.OpenElement(14, "p");
            __builder.AddAttribute(15, "class", "muted");
            __builder.AddContent(16, panel.Label);
            __builder.AddContent(17, " isn't open to you right now.");
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }
        if (mine.Count == 0)
        {
            __builder.AddMarkupContent(18, "<p class=\"muted\">This world has no scenario: it's played by the ordinary rules.</p>");
        }
        foreach (var (run, options) in mine)
        {
            var spec = run.Spec;
            // Only actions whose Panel equals here are offered, so the list page shows just the
            // actions that have no panel of their own.
            var panelOptions = options.Where(c => c.Action.Panel == here).ToList();
            // me stays null when the viewer has no entry in People. A watcher's null id is swapped
            // for the empty string here only because TryGetValue needs a non-null key.
            run.People.TryGetValue(viewer ?? "", out var me);
            var myRole = me is null ? null : ScenarioEngine.SeenRole(run, viewer, me.Id);
            __builder.OpenElement(19, "section");
            __builder.AddAttribute(20, "class", "card scenario");
            // A panel page heads its card with the panel itself. The list page instead shows the
            // run's status, name, summary, rules and the explainer's lines.
            if (panel is not null)
            {
                // The page for one room, so its own thing comes first, not the game's
                // title over and over on every page of it.
                __builder.OpenElement(21, "h2");
                __builder.AddContent(22, panel.Icon.Length > 0 ? panel.Icon + " " : "");
                __builder.AddContent(23, panel.Label);
                __builder.CloseElement();
                if (panel.Description.Length > 0)
                {
                    __builder.OpenElement(24, "p");
                    __builder.AddContent(25, panel.Description);
                    __builder.CloseElement();
                }
            }
            else
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "modal-kicker");
                // An ended run reads, for example, "Over · day 12" from WonDay. Otherwise the card
                // reads "In play" once started and "Not started" before that.
                __builder.AddContent(28, run.Over ? $"Over · day {run.WonDay}" : run.Started ? "In play" : "Not started");
                __builder.CloseElement();
                __builder.OpenElement(30, "h2");
                __builder.AddContent(31, spec.Name);
                __builder.CloseElement();
                __builder.OpenElement(33, "p");
                __builder.AddContent(34, spec.Summary);
                __builder.CloseElement();
                __builder.OpenElement(36, "details");
                __builder.AddMarkupContent(37, "<summary>Rules</summary>");
                __builder.OpenElement(38, "p");
                __builder.AddAttribute(39, "class", "scenario-rules");
                __builder.AddContent(40, spec.Rules);
                __builder.CloseElement();
                __builder.OpenElement(42, "details");
                __builder.AddAttribute(43, "class", "small-note");
                __builder.AddMarkupContent(44, "<summary>Exactly how it plays</summary>");
                __builder.OpenElement(45, "ul");
                __builder.AddAttribute(46, "class", "scenario-explained");
                foreach (var line in ScenarioExplainer.Explain(spec))
                {
                    __builder.OpenElement(47, "li");
                    __builder.AddContent(48, line);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (run.Over)
            {
                __builder.OpenElement(49, "p");
                __builder.AddAttribute(50, "class", "scenario-won");
                __builder.AddMarkupContent(51, "🏆 ");
                // A null WinnerId reads "Nobody won.". Otherwise IsWinner decides between "You won
                // (name)!" for the viewer and "name won." for anyone else, including watchers.
                __builder.AddContent(52, run.WinnerId is null ? "Nobody won." : ScenarioEngine.IsWinner(run, viewer) ? "You won (" + run.WinnerName + ")!" : run.WinnerName + " won.");
                __builder.CloseElement();
            }

            if (me is not null)
            {
                // The role line only appears on the list page, so panel pages don't repeat it.
                if (myRole is not null && panel is null)
                {
                    __builder.OpenElement(53, "p");
                    __builder.AddAttribute(54, "class", "scenario-role");
                    __builder.OpenElement(55, "b");
                    __builder.AddContent(56, "You are the ");
                    __builder.AddContent(57, myRole.Name);
                    __builder.CloseElement();
                    __builder.AddContent(58, myRole.Secret ? " (secret)" : "");
                    __builder.AddContent(59, ". ");
                    __builder.AddContent(60, myRole.Description);
                    __builder.CloseElement();
                }
                if (me.Out)
                {
                    __builder.OpenElement(61, "p");
                    __builder.AddAttribute(62, "class", "alert");
                    __builder.AddContent(63, "You're out: ");
                    __builder.AddContent(64, me.OutReason);
                    __builder.CloseElement();
                }
                // Own stats are every non-hidden, non-pair stat of this panel written as "Name:
                // value", followed by PairLines for the viewer. For example, Gold 3 and Fame 1
                // render as "Gold: 3 · Fame: 1".
                var mineStats = spec.Stats.Where(s => s.Visibility != "hidden" && !s.Pair && s.Panel == here).Select(s => $"{s.Name}: {me.Stat(s.Id)}")
                                          .Concat(ScenarioEngine.PairLines(run, viewer!, me, here)).ToList();
                if (mineStats.Count > 0)
                {
                    __builder.OpenElement(65, "p");
                    __builder.AddAttribute(66, "class", "muted");
                    __builder.AddContent(67, string.Join(" · ", mineStats));
                    __builder.CloseElement();
                }
            }
            else if (!watching) { __builder.AddMarkupContent(68, "<p class=\"muted\">You're not taking part in this one.</p>"); }

            // The section only appears for signed-in viewers who have at least one option on this
            // panel.
            if (!watching && panelOptions.Count > 0)
            {
                __builder.AddMarkupContent(69, "<h3>What you can do</h3>");
                __builder.OpenElement(70, "div");
                __builder.AddAttribute(71, "class", "scenario-actions");
                foreach (var option in panelOptions)
                {
                    var a   = option.Action;
                    var key = run.Spec.Id + "/" + a.Id;
                    __builder.OpenElement(72, "div");
                    __builder.AddAttribute(73, "class", "scenario-action");
                    __builder.OpenElement(74, "div");
                    __builder.OpenElement(75, "b");
                    __builder.AddContent(76, a.Icon.Length > 0 ? a.Icon + " " : "");
                    __builder.AddContent(77, a.Label);
                    __builder.CloseElement();
                    __builder.AddContent(78, " ");
                    __builder.OpenElement(79, "small");
                    __builder.AddAttribute(80, "class", "muted");
                    __builder.AddContent(81, a.Description);
                    __builder.AddContent(82, a.UsesAction ? " Uses one of today's actions." : "");
                    __builder.AddContent(83, a.Timing == "dawn" ? " Happens at dawn." : "");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(85, "div");
                    __builder.AddAttribute(86, "class", "row");
                    if (option.Targets.Count > 0)
                    {
                        __builder.OpenElement(87, "select");
                        // The select shows the stored pick, and onchange writes the new one back.
                        // The first option carries an empty value, so picking it again clears the
                        // choice and disables the button.
                        __builder.AddAttribute(88, "value", _targets.GetValueOrDefault(key));
                        __builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _targets[key] = e.Value?.ToString() ?? string.Empty));
                        __builder.OpenElement(90, "option");
                        __builder.AddAttribute(91, "value");
                        __builder.AddMarkupContent(92, "Choose someone…");
                        __builder.CloseElement();
                        foreach (var t in option.Targets)
                        {
                            __builder.OpenElement(93, "option");
                            __builder.AddAttribute(94, "value", t.Id);
                            __builder.AddContent(95, t.Name);
                            __builder.AddMarkupContent(96, " (@");
                            __builder.AddContent(97, t.Handle);
                            __builder.AddContent(98, ")");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(99, "button");
                    __builder.AddAttribute(100, "class", "btn");
                    // An action that takes targets stays disabled until one is picked. Actions
                    // without targets are always enabled.
                    __builder.AddAttribute(101, "disabled", option.Targets.Count > 0 && string.IsNullOrEmpty(_targets.GetValueOrDefault(key)));
                    // The handler reads _targets when clicked, not when rendered, so it sends the
                    // latest pick. Actions without targets send null.
                    __builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(run.Spec.Id, a.Id, option.Targets.Count > 0 ? _targets.GetValueOrDefault(key) : null)));
                    __builder.AddContent(103, a.Label);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // Watchers get no away moves. Others get this run's moves, narrowed to the open panel
            // when there is one, matching the run by reference.
            var awayMoves = watching ? new List<GameService.ElsewhereMove>() : elsewhere.Where(m => ReferenceEquals(m.Run, run) && (panel is null || m.Action.Panel == here)).ToList();
            if (awayMoves.Count > 0)
            {
                __builder.AddMarkupContent(104, "<h3>At other places</h3>");
                __builder.AddMarkupContent(105, "<p class=\"muted small\">Moves you can't make where you are, only at the place named. Go there first.</p>");
                __builder.OpenElement(106, "div");
                __builder.AddAttribute(107, "class", "scenario-actions elsewhere");
                foreach (var m in awayMoves)
                {
                    var a   = m.Action;
                    // Riding allows every move. Otherwise the move must pass WithinReach with the
                    // actions left today.
                    var ok  = Riding || GameService.WithinReach(m, actionsLeft);
                    __builder.OpenElement(108, "div");
                    __builder.AddAttribute(109, "class", "scenario-action");
                    __builder.OpenElement(110, "div");
                    __builder.OpenElement(111, "b");
                    __builder.AddContent(112, a.Icon.Length > 0 ? a.Icon + " " : "");
                    __builder.AddContent(113, a.Label);
                    __builder.CloseElement();
                    __builder.AddContent(114, " ");
                    __builder.OpenElement(115, "small");
                    __builder.AddAttribute(116, "class", "muted");
                    __builder.AddMarkupContent(117, "📍 ");
                    __builder.AddContent(118, WhereText(m));
                    __builder.AddMarkupContent(119, " · ");
                    // A cost of 0 reads "on this map, free to go to". A cost of 1 reads "Map, 1
                    // action away", and a cost of 3 reads "Map, 3 actions away".
                    __builder.AddContent(120, m.Cost == 0 ? "on this map, free to go to" : $"{m.Map.Name}, {m.Cost} action{(m.Cost == 1 ? "" : "s")} away");
                    __builder.AddContent(121, ok ? "" : " · not enough actions left today");
                    __builder.AddContent(122, ". ");
                    __builder.AddContent(123, a.Description);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(125, "div");
                    __builder.AddAttribute(126, "class", "row");
                    // While Riding the move is listed but no travel button is drawn.
                    if (!Riding)
                    {
                        __builder.OpenElement(127, "button");
                        __builder.AddAttribute(128, "class", "btn");
                        __builder.AddAttribute(129, "disabled", !ok);
                        __builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoThere(run.Spec.Id, m.Place.Id)));
                        __builder.AddContent(131, m.Cost == 0 ? "Go there" : $"Travel ({m.Cost} action{(m.Cost == 1 ? "" : "s")})");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // The error only shows in the card of the scenario whose call produced it.
            if (_error is not null && _errorFor == spec.Id)
            {
                __builder.OpenElement(132, "div");
                __builder.AddAttribute(133, "class", "alert");
                __builder.AddContent(134, _error);
                __builder.CloseElement();
            }

            // One room's own view shows the table only when it has a column of its own to show.
            if (panel is null || spec.Stats.Any(s => s.Panel == here && (watching || s.Visibility == "public" || s.Pair)))
            {
                __builder.OpenElement(135, "h3");
                __builder.AddContent(136, panel is null ? "Who's playing" : "Everyone's standing");
                __builder.CloseElement();
                __builder.OpenElement(138, "div");
                __builder.AddAttribute(139, "class", "table-scroll");
                __builder.OpenElement(140, "table");
                __builder.AddAttribute(141, "class", "leaderboard");
                __builder.OpenElement(142, "thead");
                __builder.OpenElement(143, "tr");
                __builder.AddMarkupContent(144, "<th>Who</th>");
                if (spec.Roles.Count > 0) { __builder.AddMarkupContent(145, "<th>Role</th>"); }
                // Watchers get a column for every non-pair stat of this panel, others only the
                // public ones. The cells below use the same filter so that columns and cells line
                // up.
                foreach (var s in spec.Stats.Where(s => (watching || s.Visibility == "public") && !s.Pair && s.Panel == here))
                {
                    __builder.OpenElement(146, "th");
                    __builder.AddContent(147, s.Name);
                    __builder.CloseElement();
                }
                // A single column gathers all pair stats of this panel, without checking their
                // visibility.
                if (spec.Stats.Any(s => s.Pair && s.Panel == here)) { __builder.AddMarkupContent(148, "<th>With others</th>"); }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(150, "tbody");
                // Rows are the people Listed allows. Those not out come first, since false sorts
                // before true, and then by the run's first non-pair stat, highest first, whatever
                // panel that stat belongs to. For example, in with 5, in with 2 and out with 9
                // sort as 5, 2, 9. Without any non-pair stat every key is 0.
                foreach (var p in run.People.Values.Where(p => ScenarioEngine.Listed(run, viewer, p.Id)).OrderBy(p => p.Out).ThenByDescending(p => spec.Stats.FirstOrDefault(s => !s.Pair) is { } k ? p.Stat(k.Id) : 0))
                {
                    // The avatar seed comes from the player record, then the user record, then the
                    // person id itself.
                    var avatarSeed = G.PlayerById(p.Id)?.AvatarSeed ?? G.Users.GetValueOrDefault(p.Id)?.AvatarSeed ?? p.Id;
                    __builder.OpenElement(151, "tr");
                    __builder.AddAttribute(152, "class", (p.Id == viewer ? "me" : "") + " " + (p.Out ? "out" : ""));
                    __builder.OpenElement(153, "td");
                    __builder.OpenElement(154, "a");
                    __builder.AddAttribute(155, "class", "who");
                    __builder.AddAttribute(156, "href", "/u/" + p.Handle);
                    __builder.OpenComponent<Avatar>(157);
                    __builder.AddComponentParameter(158, "Seed", avatarSeed);
                    __builder.AddComponentParameter(159, "Name", p.Name);
                    __builder.AddComponentParameter(160, "Size", 28);
                    __builder.CloseComponent();
                    __builder.OpenElement(162, "span");
                    __builder.OpenElement(163, "b");
                    __builder.AddContent(164, p.Name);
                    __builder.AddContent(165, p.IsPlayer ? " (player)" : "");
                    __builder.CloseElement();
                    __builder.OpenElement(166, "small");
                    __builder.AddContent(167, "@");
                    __builder.AddContent(168, p.Handle);
                    __builder.AddContent(169, p.Out ? " · out" : "");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (spec.Roles.Count > 0)
                    {
                        __builder.OpenElement(170, "td");
                        // A "?" appears when SeenRole gives no role for this person.
                        __builder.AddContent(171, ScenarioEngine.SeenRole(run, viewer, p.Id)?.Name ?? "?");
                        __builder.CloseElement();
                    }
                    foreach (var s in spec.Stats.Where(s => (watching || s.Visibility == "public") && !s.Pair && s.Panel == here))
                    {
                        __builder.OpenElement(172, "td");
                        __builder.AddContent(173, p.Stat(s.Id));
                        __builder.CloseElement();
                    }
                    if (spec.Stats.Any(s => s.Pair && s.Panel == here))
                    {
                        __builder.OpenElement(174, "td");
                        __builder.OpenElement(175, "small");
                        __builder.AddContent(176, string.Join(", ", ScenarioEngine.PairLines(run, viewer, p, here)));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Watchers see every entry and others only those KnownTo them, filtered to the open
            // panel. The last 40 are kept and reversed so the newest comes first. With 55 entries,
            // entries 16 to 55 are shown, starting from 55.
            var shownLog = run.Log.Where(l => (watching || l.KnownTo(viewer!)) && (panel is null || l.Panel == here)).TakeLast(40).Reverse().ToList();
            if (shownLog.Count > 0)
            {
                __builder.OpenElement(177, "h3");
                __builder.AddContent(178, watching ? "What's happened" : "What you know");
                __builder.CloseElement();
                __builder.OpenElement(180, "ul");
                __builder.AddAttribute(181, "class", "scenario-log");
                foreach (var l in shownLog)
                {
                    __builder.OpenElement(182, "li");
                    __builder.AddAttribute(183, "class", l.Public ? "" : "private");
                    __builder.OpenElement(184, "small");
                    __builder.AddContent(185, G.DayLabel(l.Day));
                    // A private entry names who else knows it. Watchers pass a null reader, so
                    // they get the "to" form.
                    __builder.AddContent(186, l.Public ? "" : " · private" + KnownByText(run, l, watching ? null : viewer));
                    __builder.CloseElement();
                    __builder.AddContent(187, " ");
                    __builder.AddContent(188, l.Text);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Who else a private entry is known to, for somebody reading it: "you and" the others
    /// when there is a reader, "to" them when there isn't, and nothing when nobody else
    /// knows it. More than four names are cut short.
    /// </summary>
    internal static string KnownByText(ScenarioRun run, ScenarioLogEntry l, string? viewer)
    {
        // A null KnownBy counts as an empty list, and the reader's own id is dropped, so an entry
        // only the reader knows adds nothing.
        var others = (l.KnownBy ?? []).Where(id => id != viewer).ToList();
        if (others.Count == 0) { return ""; }
        var names = others.Select(id => run.People.TryGetValue(id, out var p) ? "@" + p.Handle : "someone").ToList();
        // Ids missing from People show as "someone". For example, six others show the first four
        // handles followed by " and 2 more". For reader v with KnownBy [v, a, b], the result is "
        // · you and @a, @b".
        var shown = names.Count > 4 ? string.Join(", ", names.Take(4)) + $" and {names.Count - 4} more" : string.Join(", ", names);
        return viewer is null ? " · to " + shown : " · you and " + shown;
    }

    /// <summary>
    /// Both are null on /scenario and set from the URL on /scenario/{ScenarioId}/{PanelId}.
    /// </summary>
    [Parameter] public string? ScenarioId { get; set; }
    [Parameter] public string? PanelId { get; set; }

    /// <summary>
    /// Where a move is telling people to go: home, anywhere on a map, or a place, and
    /// who's with them if anybody is.
    /// </summary>
    internal static string WhereText(GameService.ElsewhereMove m)
    {
        // A Where of "home" reads "At home (place)", and one starting with "anywhere on " reads
        // "Anywhere on " plus the map's name. Any other value reads the place name. A non-empty
        // With list is appended, as in "Market, with Ann, Bo".
        var head = m.Where == "home" ? "At home (" + m.Place.Name + ")"
                 : m.Where.StartsWith("anywhere on ") ? "Anywhere on " + m.Map.Name
                 : m.Place.Name;
        return head + (m.With is { Count: > 0 } w ? ", with " + string.Join(", ", w) : "");
    }
    /// <summary>
    /// A null result clears any earlier error, and a message is shown in the card of scenarioId.
    /// Blazor re-renders the page after this handler returns, since the callback was created with
    /// this component as receiver.
    /// </summary>
    private void GoThere(string scenarioId, string placeId)
    {
        _error = Game.GoTo(placeId);
        _errorFor = scenarioId;

    }
    /// <summary>
    /// After a successful move the stored target for this action is removed, so its dropdown starts
    /// again at "Choose someone…". On failure the pick stays for another try.
    /// </summary>
    private void Do(string scenarioId, string actionId, string? targetId)
    {
        _error = Game.DoScenarioAction(scenarioId, actionId, targetId);
        _errorFor = scenarioId;
        if (_error is null) { _targets.Remove(scenarioId + "/" + actionId); }
    }
}
