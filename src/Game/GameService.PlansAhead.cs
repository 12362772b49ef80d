using System.Collections;
using Brinobex.Game.Packs;
using System.Text.Json;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Every resolved scene the current player witnessed, newest first, optionally for one day only,
    /// each paired with that player's witness flag.
    /// </summary>
   public List<(DayEvent Scene, bool Seen)> SeenScenes(int? day = null)
   {
      lock (Sync)
      {
         if (State is not { } s || PlayerId is not { } id) return [];
         // Past and current scenes are searched together, and only resolved ones this player
         // witnessed are kept. A null day means every day, and results are ordered newest day
         // first.
         return [.. s.PastScenes.Concat(s.Scenes).Where(x =>
               x.Resolved && x.Witnesses.ContainsKey(id) && (day == null || x.Day == day))
            .OrderByDescending(x => x.Day).Select(x => (x, x.Witnesses[id]))];
      }
   }

   /// <summary>A scene's place as " at ...", or empty when it has none on the map.</summary>
   internal static string AtPlace(GameState g, DayEvent s) =>
        g.Map?.Place(s.PlaceId) is { } p ? $" at {p.Name}" : "";

    /// <summary>
    /// Everyone in a planned scene whose place is on the map is moved to that place.
    /// </summary>
   internal static void GoToPlans(GameState g)
   {
      if (g.Map is not { } map) return;
      // Only planned scenes whose place is on the map move anyone.
      foreach (var s in g.Scenes.Where(s => s.Planned && map.Place(s.PlaceId) is not null))
         foreach (var id in s.ParticipantIds) MoveTo(g, id, map.Place(s.PlaceId)!, s.Title);
   }

   /// <summary>
   /// The id of the place named in a scene setup, but only when everyone in the scene knows it;
   /// otherwise empty.
   /// </summary>
   private static string ScenePlace(GameState g, string named, IReadOnlyList<string> people)
   {
      var place = g.Map?.FindPlace(named);
      // If any participant doesn't know the place, the scene gets no place. With no participants
      // the place is kept.
      return place is not null && people.All(id => Knows(g, id, place)) ? place.Id : "";
   }

    /// <summary>The map for a new run: none without places; a pack's own map when it ships one; otherwise one drawn by the model, or a plain one if that fails.</summary>
    private async Task<WorldMap?> DrawMapAsync(GameState g, WorldSetup setup, SettingPack? pack,
    IProgress<string> progress, CancellationToken ct)
    {
        // Without places the run has no map at all, and callers check for a null map.
        if (!setup.Places) return null;
        // a pack ships its own map, so a run built on that pack lives there
        if (pack?.Map is { Maps.Count: > 0 } given)
            return CopyMap(given).Tidy() is { Maps.Count: > 0 } settled ? settled : FallbackMap(g);
        try
        {
            progress.Report("Drawing the map...");
            if (FromModel(await _llm.ChatJsonAsync<MapGenResult>(
                    "You are a creative game designer. Respond with ONLY a single JSON object matching the requested shape. No markdown, no commentary. Handles are short, lowercase, no spaces, no @ symbol.",
                    Prompts.MapGen(g, setup.Scenarios.Select(s => $"{s.Name}: {s.Summary}")), ct)) is { Maps.Count: > 0 } map)
                return map;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log.LogWarning(ex, "Couldn't draw the map; using a plain one"); }
        return FallbackMap(g);
    }

    /// <summary>
    /// A model's map, made sane: at most 10 districts of at most 12 places each,
    /// and at least one of them somewhere people live.
    /// </summary>
    internal static WorldMap FromModel(MapGenResult r)
    {
        // Null districts and places from the model are dropped. Districts are capped at 10, and
        // places per district at StartingCast.
        var map = new WorldMap
        {
            Maps = [.. r.Maps.Where(m => m is not null).Take(10).Select(m => new MapArea
            {
                Name = Prompts.CleanGenerated(m.Name),
                Description = Prompts.CleanGenerated(m.Description),
                NoHomes = m.NobodyLivesHere,
                Places = [.. m.Places.Where(p => p is not null).Take(StartingCast).Select(p => new Place
                {
                    Name = Prompts.CleanGenerated(p.Name), Kind = Prompts.CleanGenerated(p.Kind),
                    Description = Prompts.CleanGenerated(p.Description), Home = p.Home,
                })],
            })],
            Links = [.. r.Maps.Where(m => m is not null).SelectMany(m => m.LinkedTo.Select(to => new MapLink
            { From = Prompts.CleanGenerated(m.Name), To = Prompts.CleanGenerated(to), Cost = 1 }))],
        }.Tidy();
        // At least one home is needed, so one is added to the first district that allows homes, or
        // to the first district, which is then allowed homes. The map is tidied again after the
        // addition.
        if (map.Maps.Count > 0 && map.Homes.Count == 0)
        {
            // ensure there is at least one "Homes" place
            var home = map.Maps.FirstOrDefault(m => !m.NoHomes) ?? map.Maps[0];
            home.NoHomes = false;
            home.Places.Add(new Place { Name = "Homes", Kind = "homes", Description = "Where people live.", Home = true });
            map.Tidy();
        }
        return map;
    }

    /// <summary>
    /// A plain one-district town, used when no map could be taken from a pack or drawn by the model.
    /// </summary>
    internal static WorldMap FallbackMap(GameState g) => new WorldMap()
    {
        Maps = [new()
        {
            // An empty world name falls back to "Town".
            Name = g.World.Name.Length > 0 ? g.World.Name : "Town",
            Description = "Where everyone lives and meets.",
            Places =
            [
           new() { Name = "Homes", Kind = "homes", Description = "Where people live.", Home = true },
           new() { Name = "The square", Kind = "square", Description = "The busy heart of things." },
           new() { Name = "The market", Kind = "market", Description = "Stalls, shops and gossip." },
           new() { Name = "The meeting hall", Kind = "hall", Description = "Where people gather." },
           new() { Name = "The outskirts", Kind = "outskirts", Description = "Quiet, out of the way." }]}]}.Tidy();

   /// <summary>A fresh copy of a map - packs are immutable and shared, and a game tidies and edits its map as it goes.</summary>
   internal static WorldMap CopyMap(WorldMap m) => new()
   {
      Start = m.Start,
      Maps = [.. m.Maps.Where(a => a is not null).Select(a => new MapArea
      {
         Id = a.Id ?? "", Name = a.Name ?? "", Description = a.Description ?? "", NoHomes = a.NoHomes, Locked = a.Locked,
         OpenTo = [.. (a.OpenTo ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).Distinct()],
         Places = [.. (a.Places ?? []).Where(p => p is not null).Select(p => new Place
         {
            Id = p!.Id ?? "", Name = p.Name ?? "", Kind = p.Kind ?? "", Description = p.Description ?? "",
            Home = p.Home, Private = p.Private, Locked = p.Locked,
            OpenTo = [.. (p.OpenTo ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).Distinct()],
         })],
      })],
      Links = [.. (m.Links ?? []).Where(l => l is not null).Select(l => new MapLink { From = l!.From ?? "", To = l.To ?? "", Cost = l.Cost })],
   };

   /// <summary>Each scenario's places merged into a matching place already on the map, or added to the district they name (or the start district).</summary>
   internal static void EnsureScenarioPlaces(GameState g)
   {
      if (g.Map is not { } map) return;
      foreach (var place in g.Scenarios.SelectMany(r => r.Spec.Places))
      {
         if (map.FindPlace(place.Id) is not { } already)
         {
            already = map.FindPlace(place.Name);
         }
         // A scenario place that matches one already on the map is merged rather than added.
         // Private and Locked can only be switched on, never off, and OpenTo gains the scenario's
         // entries without losing its own.
         if (already is not null) { already.Private |= place.Private; already.Locked |= place.Locked; already.OpenTo = [.. already.OpenTo.Union(place.OpenTo ?? [])]; continue; }
         var district = place.Map.Length > 0 ? map.FindMap(place.Map) : map.StartMap;
         if (district is null)
         {
            district = new MapArea { Id = ScenarioEngine.Slug(place.Map), Name = place.Map };
            // A new district is added only when its name gives a non-empty slug that no district
            // already uses. It is linked from the start district at cost 1 so it can be reached.
            // Otherwise the place goes to the start district.
            if (district.Id.Length > 0 && map.Area(district.Id) is null) { map.Maps.Add(district); { if (map.StartMap is { } s && !ReferenceEquals(s, district)) map.Links.Add(new() { From = s.Id, To = district.Id, Cost = 1 }); } }
            else { district = map.StartMap; }
         }
         // Reached when the map has no start district, so the place is skipped.
         if (district is null) continue;
         var id = ScenarioEngine.Slug(place.Id.Length > 0 ? place.Id : place.Name);
         // A place whose id and name both slug to nothing cannot be given an id and is skipped.
         if (id.Length == 0) continue;
         // Slugs are tried with rising suffixes until one is free, so if "cellar" is taken the
         // place becomes "cellar_2", then "cellar_3", and so on. The suffix always goes on the
         // base slug, never on the previous try.
         for (var n = 2; map.Place(id) is not null; n++) id = ScenarioEngine.Slug(place.Id.Length > 0 ? place.Id : place.Name) + "_" + n;
         district.Places.Add(new Place { Id = id, Name = place.Name.Length > 0 ? place.Name : place.Id, Description = place.Description, Home = place.Home, Private = place.Private, Locked = place.Locked, OpenTo = [.. place.OpenTo ?? []] });
      }
   }

   /// <summary>The one event a player has made for today, if they have.</summary>
   private static DayEvent? OwnPlanToday(GameState g, Player p) =>
       p.Plan is { } plan && plan.Day == g.Day ? plan : p.Events.FirstOrDefault(e => e.Planned && e.OrganizerId is null && e.Day == g.Day);

   /// <summary>Tonight's plans: each player's own, then the characters' plans dated today.</summary>
   private static IEnumerable<DayEvent> PlansTonight(GameState g) =>
      g.Players.Values.Select(p => OwnPlanToday(g, p)).Where(p => p is not null).Select(p => p!).Concat(g.CharacterPlans.Where(p => p.Day == g.Day));

   /// <summary>The plan someone fills tonight, if any: their own, one they organize, or one whose invite they accepted.</summary>
   internal static DayEvent? PlanTonightOf(GameState g, string id) =>
       g.PlayerById(id) is { } pl && OwnPlanToday(g, pl) is { } own ? own
       : PlansTonight(g).FirstOrDefault(p => p.OrganizerId == id ||
           p.Invites.Any(i => i.UserId == id && i.Accepted == true));

   /// <summary>Whether someone already has a plan for tonight.</summary>
   internal static bool HasPlansTonight(GameState g, string id) => PlanTonightOf(g, id) is not null;

   /// <summary>Unanswered invitees who already have other plans that night decline; the rest are returned.</summary>
   private static List<EventInvite> TurnDownIfBusy(GameState g, DayEvent plan)
   {
      var left = new List<EventInvite>();
      foreach (var inv in plan.Invites.Where(i => !i.Accepted.HasValue))
      {
         // The plan itself is skipped by reference, so an invitee already counted as filling it is
         // not made to turn it down.
         if (PlanOn(g, inv.UserId, plan.Day) is { } already && !ReferenceEquals(already, plan))
         { inv.Accepted = false; inv.Reply = plan.Day == g.Day ? "I've already got plans tonight." : "I've already got plans that night."; }
         else left.Add(inv);
      }
      return left;
   }

   /// <summary>How many moves a character still has today.</summary>
   private static int MovesLeftToday(GameState g, NpcUser u) =>
      Math.Max(0, (g.InRace(u) ? g.ActionsPerDay : AllyTurns(Math.Max(1, g.ActionsPerDay))) - (u.TurnsDay == g.Day ? u.TurnsUsed : 0));

   /// <summary>Whether the current player may make another plan ahead: they can act, haven't left, and have fewer than three.</summary>
   public bool CanPlanAhead =>
      State is not null && CanAct && CurrentPlayer is { Left: false } p && p.PlansAhead.Count < MaxPlansAhead;

   /// <summary>The plan someone organizes or has accepted on a given day, tonight's included.</summary>
   internal static DayEvent? PlanOn(GameState g, string id, int day)
   {
      // Today's plans are looked up the same way as tonight's. Other days check players' plans
      // first, then characters' plans, and the first match wins.
      if (day == g.Day) return PlanTonightOf(g, id);
      foreach (var p in g.Players.Values)
         foreach (var q in p.PlansAhead.Where(x => x.Day == day))
            if (p.Id == id || q.Invites.Any(i => i.UserId == id && i.Accepted == true)) return q;
      foreach (var p in g.CharacterPlans.Where(x => x.Day == day))
         if (p.OrganizerId == id || p.Invites.Any(i => i.UserId == id && i.Accepted == true)) return p;
      return null;
   }

   /// <summary>Everything a character has organized for later days, soonest first.</summary>
   internal static List<DayEvent> CharacterPlansAheadOf(GameState g, string id) =>
       [.. g.CharacterPlans.Where(p => p.OrganizerId == id && p.Day > g.Day).OrderBy(p => p.Day)];

   /// <summary>Only a main character who hasn't left may plan ahead, never while an event is pending, and with fewer than three plans ahead.</summary>
   internal static bool CanCharacterPlanAhead(GameState g, NpcUser u) =>
       u.IsMain && !u.Left && !AnyEventPending(g) && CharacterPlansAheadOf(g, u.Id).Count < MaxPlansAhead;

   /// <summary>Up to <paramref name="count"/> days in the next 30, counted from today, that someone has no plan for.</summary>
   internal static List<int> FreeNightsAhead(GameState g, string id, int count) =>
       [.. Enumerable.Range(1, PlanAheadDays).Where(n => PlanOn(g, id, g.Day + n) is null).Take(count)];

   /// <summary>A character makes a plan for a later day and invites people. False if it can't be - they may not plan ahead, the day is out of range, the topic is empty, or they already have plans that night.</summary>
   internal bool CreateCharacterPlanAhead(GameState g, NpcUser organizer, string topic, IEnumerable<string> inviteHandles, int inDays, bool extended = false, string? place = null)
   {
      var day = g.Day + inDays;
      // inDays must run from 1 to 30, and the organizer must be free that night.
      if (!CanCharacterPlanAhead(g, organizer) || inDays is < 1 or > PlanAheadDays || string.IsNullOrWhiteSpace(topic) || PlanOn(g, organizer.Id, day) is not null)
         return false;
      var plan = new DayEvent
      {
         Planned = true, Day = day, OrganizerId = organizer.Id, Rounds = extended ? DayEvent.MaxRounds : 1,
         Topic = Prompts.CleanGenerated(topic), Title = Prompts.Clip(Prompts.CleanGenerated(topic), 60),
         PlaceId = g.Map?.FindPlace(place) is { } pl && CanEnter(g, organizer.Id, pl) ? pl.Id : ""
      };
      plan.Invites.AddRange(CharacterInvites(g, organizer, inviteHandles));
      // Answered already when only players were invited; characters' replies come in the background.
      plan.InvitesAnswered = plan.Invites.All(i => g.IsPlayer(i.UserId));
      g.CharacterPlans.Add(plan);
      var when = g.DayLabel(day);
      Remember(organizer, $"Day {g.Day}: planned \"{Prompts.Clip(plan.Topic ?? "", 80)}\" for {when}", BioLength);
      // Places marked secret are left out of the public chronicle line.
      Chronicle(g, $"@{organizer.Handle} made plans for {when}{(g.Map?.Place(plan.PlaceId) is { } cp && Secret(g, cp) ? "" : AtPlace(g, plan))}: \"{plan.Topic}\" (invited {(plan.Invites.Count == 0 ? "nobody" : string.Join(", ", plan.Invites.Select(i => "@" + Prompts.HandleOf(g, i.UserId))))})");
      foreach (var who in plan.Invites.Select(i => g.PlayerById(i.UserId)).OfType<Player>())
      {
         var t = Thread(who, organizer.Id);
         t.Messages.Add(new DirectMessage { Day = g.Day, Text = $"📅 Invite for {when}{AtPlace(g, plan)}: {plan.Topic}  (Accept or decline on the Plans page.)" });
         t.Unread = true;
         who.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, UserId = organizer.Id, Text = $"📅 {organizer.Name} invited you for {when}: {plan.Title} — answer on the Plans page" });
      }
      // Onto the organizer's calendar.
      SyncPlanCalendar(g, plan, organizer.Id);
      if (!plan.InvitesAnswered) Enqueue($"{organizer.Name}'s invitations are being answered",
         () => CharacterInviteResponsesAsync(plan), _ => { });
      return true;
   }

   public DayEvent? PlanAhead(string topic, IEnumerable<string> inviteeIds, int day, bool extended = false, string? placeId = null)
   {
      if (!CanPlanAhead || string.IsNullOrWhiteSpace(topic)) return null;
      string? pid;
      DayEvent plan;
      string when;
      var me = CurrentPlayer;
      lock (Sync)
      {
         var g = State!;
         // Plans ahead must fall from tomorrow to 30 days out, on a night the player has nothing
         // else.
         if (day <= g.Day || day > g.Day + PlanAheadDays || PlanOn(g, me.Id, day) is not null) return null;
         plan = new DayEvent { Planned = true, Day = day, Topic = topic.Trim(), Title = Prompts.Clip(topic.Trim(), 60), Rounds = extended ? DayEvent.MaxRounds : 1,
            PlaceId = g.Map?.Place(placeId) is { } pl && CanEnter(g, me.Id, pl) ? pl.Id : "" };
         when = g.DayLabel(day);
         // A known character counts only if they haven't left. Any other id must be a different
         // player who hasn't left, which keeps the organizer off their own list. Duplicates are
         // removed before at most four are taken.
         var asked = inviteeIds.Distinct().Where(id => g.Users.TryGetValue(id, out var u) ? !u.Left : id != me.Id && g.PlayerById(id) is { Left: false }).Take(MaxInvites);
         foreach (var id in asked)
         {
            plan.Invites.Add(new EventInvite { UserId = id });
            var line = $"📅 Invite for {when}{AtPlace(g, plan)}: {plan.Topic}";
            if (g.PlayerById(id) is { } other)
            {
               // a player invitee gets the invite in their own thread as well
               var now = DateTime.UtcNow;
               Thread(me, id).Messages.Add(new DirectMessage { Day = g.Day, FromPlayer = true, Text = line, At = now });
               var him = Thread(other, me.Id);
               him.Messages.Add(new DirectMessage { Day = g.Day, Text = line + "  (Accept or decline on the Plans page.)", At = now });
               him.Unread = true;
               other.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, UserId = me.Id, Text = $"📅 {me.Name} invited you for {when}: {plan.Title} — answer on the Plans page" });
            }
            else { Thread(me, id).Messages.Add(new DirectMessage { Day = CurrentDay, FromPlayer = true, Text = line }); Thread(me, id).Typing = true; }
         }
         // Answered already when only players were invited; characters reply in the background,
         // their threads showing typing until then.
         plan.InvitesAnswered = plan.Invites.All(i => g.IsPlayer(i.UserId));
         me.PlansAhead.Add(plan);
         // PlansAhead stays ordered by day after each addition.
         me.PlansAhead.Sort((a, b) => a.Day.CompareTo(b.Day));
         SyncPlanCalendar(g, plan, me.Id);
         CountAction(me);
         me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Event, Text = "You made plans for " + when + ": " + plan.Title });
         Chronicle(g, $"{Who(g, me)} made plans for {when}: \"{plan.Topic}\" (invited {(plan.Invites.Count == 0 ? "nobody" : string.Join(", ", plan.Invites.Select(i => "@" + Prompts.HandleOf(g, i.UserId))))})");
         pid = me.Id;
      }
      // This runs outside the lock. When the background replies finish, the plan is marked
      // answered and the typing shown in each invitee's thread is cleared.
      if (!plan.InvitesAnswered)
         EnqueueFor(pid, "Invitations are being answered", () => InviteResponsesAsync(pid, plan), _ =>
         { plan.InvitesAnswered = true; foreach (var i in plan.Invites) if (me.Dms.TryGetValue(i.UserId, out var t)) t.Typing = false; });
      AfterAction(me);
      return plan;
   }

   /// <summary>Calls off one of the current player's future plans.</summary>
   public bool CancelPlanAhead(string planId)
   {
      lock (Sync)
      {
         if (State is not { } g || CurrentPlayer is not { } p) return false;
         if (p.PlansAhead.FirstOrDefault(x => x.Id == planId) is not { } plan) return false;
         CallOffPlanAhead(g, p.Id, plan);
      }
      // Saving and notifying happen outside the lock.
      SaveQuietly();
      Notify();
      return true;
   }

   /// <summary>
   /// A character calls off their own future plans, picked by their 1-based numbers in the list shown to them.
   /// Returns how many were called off.
   /// </summary>
   internal static int CharacterCallsOffPlans(GameState g, NpcUser u, IEnumerable<int> numbers, List<DayEvent>? shown = null)
   {
      if (numbers is null || u.Left) return 0;
      var mine = shown ?? CharacterPlansAheadOf(g, u.Id);
      // The numbers are 1-based, and out-of-range or repeated ones are ignored. Each pick is
      // checked again: the character must still organize it, it must be in the future, and it must
      // still be listed. This is needed because a list shown earlier may be out of date.
      var dropped = numbers.Distinct().Where(n => n >= 1 && n <= mine.Count).Select(n => mine[n - 1])
         .Where(p => p.OrganizerId == u.Id && p.Day > g.Day && g.CharacterPlans.Contains(p)).ToList();
      foreach (var p in dropped) CallOffPlanAhead(g, u.Id, p);
      return dropped.Count;
   }
}
