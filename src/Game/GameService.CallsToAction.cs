using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace Brinobex.Game;

public partial class GameService
{
  /// <summary>
  /// Asks a character for help with one of the player's current objectives. The odds come from the world and decide yes or no.
  /// The model only writes how the character says it.
  /// </summary>
  public async Task<HelpAnswer?> AskForHelpAsync(string userId, int objective, string? words = null)
  {
    // State is captured once so every later step, including the post-await check, works on this
    // same game; a new game replacing it makes the answer drop.
    var g = State;
    if (g == null || CurrentPlayer is not { Left: false } me || !CanAct || IsAsking(userId)) return null;
    var gain = 0;
    string system, prompt;
    string name = "", handle = "";
    var accept = false;
    lock (Sync)
    {
      if (g.AskForHelp && g.ActiveMilestoneOf(me.Id) is { } m && objective >= 0 && objective < m.Objectives.Count) { } // the flag is on and the objective exists at all
      else return null; // off, finished, or not this player's
      if (!g.Users.TryGetValue(userId, out var u) || u.Left) return null;
      var dm = Thread(me, userId);
      if (dm.Typing) return null;
      var target = m.Objectives[objective];
      var offer = OfferOf(g, me, u, target);
      if (offer.Blocked != null) return null;
      // The yes or no is settled here, before the model is asked, so the reply is written to fit
      // the outcome rather than decide it. HelpRoll, when set, replaces the random draw; the
      // answer is yes when the draw falls below the odds, so odds of 0.4 accept a draw of 0.39 and
      // refuse 0.4.
      accept = (HelpRoll?.Invoke() ?? _rng.NextDouble()) < offer.Odds;
      name = u.Name;
      handle = u.Handle;
      var words_ = Prompts.Clip((words ?? "").Trim(), 500);
      if (words_.Length == 0) words_ = "Would you help me with this? " + target.Text;
      system = Prompts.SystemNarrator(g.World);
      prompt = Prompts.HelpAnswer(g, me, u, target.Text, words_, accept, SizeUp(g, me, u, null).Words);
      CountAction(me);
      // The player's message and the typing flag go in under the lock before any await, so a
      // second request to the same character sees Typing and returns null.
      dm.Messages.Add(new DirectMessage { Day = CurrentDay, FromPlayer = true, Text = words_ });
      // Typing stays on until the second locked block clears it after the model call, whether that
      // call succeeded or threw.
      dm.Typing = true;
      if (accept)
      {
        // Gain and the opinion shift are applied now, inside the lock, so the outcome stands even
        // if the reply is never written or the game is replaced while waiting.
        gain = offer.Gain;
        HelpWon(g, target, u, me.Handle, gain);
        ChangeOpinion(g, me, u, 5, "agreed to help with my goal");
      }
      else
      {
        // The day of the refusal is recorded per character.
        me.HelpRefusals[u.Id] = g.Day;
        ChangeOpinion(g, me, u, -3, "turned me down when I asked for help");
        Remember(u, $"Day {g.Day}: @{me.Handle} asked for my help with \"{Prompts.Clip(target.Text, MaxLevel)}\". I said no.", 200);
      }
      _log.LogInformation("@{Handle} asked @{Other} for help with an objective: {Answer} ({Odds:P0}, +{Gain}%)",
        me.Handle, u.Handle, accept ? "yes" : "no", offer.Odds, gain);
    }
    // The asking set is only held for the model call; IsAsking at the top checks it so the same
    // character can't be asked twice at once.
    lock (_asking) _asking.Add(userId);
    Notify();
    var reply = "";
    try
    {
      var result = await _llm.ChatJsonAsync<JoinAnswerResult>(system, prompt, default);
      reply = Prompts.CleanGenerated(result.Reply, handle);
    }
    catch (Exception ex)
    {
      _log.LogWarning(ex, "Couldn't write the answer to a request for help");
    }
    finally
    {
      lock (_asking) _asking.Remove(userId);
    }
    // If the game was replaced while the model was writing, nothing is posted into the new one and
    // the caller gets null, though the roll's effects already landed on the old state.
    if (!ReferenceEquals(State, g)) return null;
    // An empty reply, from a failed call or from cleaning removing everything, falls back to a
    // fixed line that matches the rolled answer.
    if (reply.Length == 0) reply = accept ? "All right. I'll help." : "No. Not this time.";
    lock (Sync)
    {
      var dm = Thread(me, userId);
      dm.Typing = false;
      dm.Messages.Add(new DirectMessage { Day = CurrentDay, Text = reply });
      dm.Unread = true;
      me.Notices.Add(new Notice
      {
        Day = CurrentDay,
        Kind = NoticeKind.Dm,
        UserId = userId,
        Text = accept
          ? $"🤝 {name} will help (+{gain}% on your objective): \"{Prompts.Clip(reply, 110)}\""
          : $"{name} won't help: \"{Prompts.Clip(reply, 120)}\"",
      });
      // Progression is granted whether the answer was yes or no.
      GainXp(me, 0, 3); // a little progression regardless of the answer
    }
    AfterAction(me);
    return new HelpAnswer(name, accept, reply, gain);
  }

  /// <summary>Sets the signed-in player's own bio. Empty clears it.</summary>
  public string? SetPlayerBio(string bio)
  {
    lock (Sync)
    {
      if (State is not { } g || CurrentPlayer is not { } me) return "There's no game on.";
      if (me.BioLocked) return "Your bio is fixed by the story for now."; // story-locked
      var text = Prompts.Clip((bio ?? "").Trim(), BioLength);
      // An unchanged bio returns with no chronicle entry, no save and no notify.
      if (text == me.Bio) return null;
      me.Bio = text;
      Chronicle(g, $"@{me.Handle} changed their bio: \"{text}\"");
    }
    SaveQuietly();
    Notify();
    return null;
  }

  /// <summary>A story-driven rewrite of a character's bio, unless it's locked or too short to count.</summary>
  internal static void CharacterNewBio(GameState g, NpcUser u, string? bio)
  {
    if (u.BioLocked || string.IsNullOrWhiteSpace(bio)) return;
    var next = Prompts.Clip(Prompts.CleanGenerated(bio!), BioLength);
    // Anything under three characters after cleaning and clipping is ignored, as is a rewrite
    // identical to the current bio.
    if (next.Length < 3 || next == u.Bio) return;
    u.Bio = next;
    Chronicle(g, $"@{u.Handle} changed their bio: \"{next}\"");
  }

  /// <summary>A world-action bio change: {bio} in the text is the current one.</summary>
  internal static void ScenarioBio(GameState g, string kind, string personId, string text)
  {
    var player = g.PlayerById(personId);
    // A player id takes precedence; the character lookup runs only when no player matches, so a
    // bio change never touches both.
    var user = player == null && g.Users.TryGetValue(personId, out var u) ? u : null;
    if (player == null && user == null) return;
    if (kind is "set_bio")
    {
      var cur = player?.Bio ?? user!.Bio;
      // The text may embed the current bio through {bio}, so "{bio} (on leave)" appends to it; the
      // result is trimmed and clipped to BioLength.
      var next = Prompts.Clip(text.Replace("{bio}", cur).Trim(), BioLength);
      if (next == cur) return;
      if (player != null) player.Bio = next; else user!.Bio = next;
      Chronicle(g, $"@{player?.Handle ?? user!.Handle}'s bio now reads: \"{next}\"");
    }
    else if (kind is "lock_bio" or "unlock_bio")
    {
      // Locking and unlocking set the same flag that SetPlayerBio and CharacterNewBio check before
      // changing a bio.
      if (player != null) player.BioLocked = kind == "lock_bio"; else user!.BioLocked = kind == "lock_bio";
    }
  }

  // --- Dated events: on-calendar entries, for whoever's named ------------------------------------
  /// <summary>A date the story puts on the calendar a few days out: public when it names nobody, otherwise for the people it names.</summary>
  private static void StoryCalendarDate(GameState g, GenCalendarDate? d)
  {
    if (d == null || string.IsNullOrWhiteSpace(d.Title) || !Prompts.StoryMayAddDate(g)) return;
    // Story dates land between two and thirty days out, whatever InDays the model gave, so a date
    // is never placed on today or tomorrow.
    var day = g.Day + Math.Clamp(d.InDays, 2, 30);
    // Handles that resolve to nobody are dropped and repeats are merged.
    var ids = d.For.Select(h => IdForHandle(g, h)).OfType<string>().Distinct().ToList();
    // A date that named people but matched none is dropped rather than made public.
    if (d.For.Count > 0 && ids.Count == 0) return; // it wasn't anyone it named
    var entry = g.AddToCalendar(day, Prompts.CleanGenerated(d.Title), ids, "story");
    if (entry == null) return; // the calendar refused it
    // LastStoryDate is set only once the calendar accepted the entry.
    g.LastStoryDate = g.Day;
    Chronicle(g, $"On the calendar: {entry.Title}, {g.DayLabel(day)}" + (ids.Count > 0 ? " (for " + string.Join(", ", ids.Select(i => "@" + Prompts.HandleOf(g, i))) + ")" : "") + ".");
    if (ids.Count == 0) Broadcast(g, () => new Notice { Day = g.Day, Kind = NoticeKind.System, Text = $"📅 On the calendar: {entry.Title}, {g.DayLabel(day)}." }); // public
    else foreach (var p in ids.Select(g.PlayerById).OfType<Player>()) // private to its named people
      p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = $"📅 On your calendar: {entry.Title}, {g.DayLabel(day)}." });
  }

  /// <summary>A copy of the first usable date among a generated world's dates, if any.</summary>
  internal static GenCalendarDate? PublicDate(IEnumerable<GenCalendarDate>? dates)
  {
    var d = dates?.FirstOrDefault(d => d != null && !string.IsNullOrWhiteSpace(d.Title));
    return d == null ? null : new GenCalendarDate { InDays = d.InDays, Title = d.Title };
  }

  /// <summary>Puts up to two of a generated world's dates on the calendar, if the story may add dates.</summary>
  internal static void WorldGenCalendarDates(GameState g, IEnumerable<GenCalendarDate>? dates)
  {
    if (dates == null || !g.StoryDates) return;
    var added = 0;
    foreach (var d in dates.Where(d => d != null && !string.IsNullOrWhiteSpace(d.Title)))
    {
      if (added >= Prompts.WorldGenDates) break;
      // World-generation dates may sit up to a year out, unlike later story dates. Rejected dates
      // don't count toward the limit of two, so a refused date lets a later one through.
      if (g.AddToCalendar(g.Day + Math.Clamp(d.InDays, 1, 365), Prompts.CleanGenerated(d.Title), null, "story") != null) added++;
    }
    if (added > 0) g.LastStoryDate = g.Day;
  }

  /// <summary>The player's switch for whether the story may put dates of its own on the calendar.</summary>
  internal static void SetStoryDates(GameState g, bool on)
  {
    if (g.StoryDates == on) return;
    g.StoryDates = on;
    // Only turning the switch on is chronicled; turning it off is silent.
    if (on) Chronicle(g, "From now on the story may put dates of its own on the calendar again.");
  }

  /// <summary>Whether the id belongs to a player or character who hasn't left.</summary>
  internal static bool StillInWorld(GameState g, string id)
  {
    var p = g.PlayerById(id);
    if (p is { Left: false }) return true;
    return g.Users.GetValueOrDefault(id) is { Left: false };
  }

  // --- A scene's own follow-up -----------------------------------------------------------
  /// <summary>Files a scene's follow-up for a day within two weeks, for the people of the scene still in the world; <see cref="ScheduledNightfall"/> runs it once its day has come. It can also go on the calendar.</summary>
  internal static void SceneFollowUp(GameState g, DayEvent s, GenFollowUp? f)
  {
    if (f == null || string.IsNullOrWhiteSpace(f.Description) || !Prompts.StoryMayAddDate(g)) return;
    // Only participants still in the world are carried into the filed scene.
    var people = s.ParticipantIds.Where(id => StillInWorld(g, id)).ToList();
    if (people.Count == 0) return; // everyone's gone — nobody to run it on
    // Follow-ups land one to fourteen days out; an InDays of 0 becomes tomorrow.
    var day = g.Day + Math.Clamp(f.InDays, 1, 14);
    var title = Prompts.Clip(Prompts.CleanGenerated(f.Title.Length > 0 ? f.Title : s.Title), 80);
    g.ScheduledScenes.Add(new ScheduledScene
    {
      Day = day,
      Title = title,
      Text = Prompts.Clip(Prompts.CleanGenerated(f.Description), 1200),
      PeopleIds = people,
      PlaceId = s.PlaceId,
      Unseen = s.Unseen,
    });
    g.LastStoryDate = g.Day;
    if (f.OnCalendar) g.AddToCalendar(day, title, people, "scene");
  }

  // --- Scenes filed for a later day, set in motion by the nightly settle
  /// <summary>Runs the filed scenes whose day has come as shared scenes for their cast. A scene whose people are all gone is dropped; one that isn't ready waits, unless nobody's here and scenes don't wait.</summary>
  internal static void ScheduledNightfall(GameState g, ISet<string> sittingOut)
  {
    // The due scenes are copied into a list first because the loop removes from ScheduledScenes;
    // earliest day goes first so overdue scenes run in order.
    foreach (var e in g.ScheduledScenes.Where(e => e.Day <= g.Day).OrderBy(e => e.Day).ToList())
    {
      var cast = CastScripted(g, e.PeopleIds, sittingOut);
      if (cast.People.Count == 0) { g.ScheduledScenes.Remove(e); continue; } // everyone's gone
      // A scene that isn't ready stays filed and is retried next night. It is dropped only when
      // nobody is here and ScenesWait is off.
      if (!cast.Ready) { if (cast.NobodyHere && !g.ScenesWait) g.ScheduledScenes.Remove(e); continue; } // not ready: held, unless nobody's here and scenes don't wait
      var people = cast.People;
      // Removal comes before the scene is added, so each filed scene runs at most once.
      g.ScheduledScenes.Remove(e); // runs once
      var body = e.Text.TrimEnd();
      g.Scenes.Add(new DayEvent
      {
        Shared = true,
        Custom = true,
        Day = g.Day,
        ParticipantIds = people,
        Title = Prompts.Clip(e.Title.Length > 0 ? e.Title : body, 80),
        Description = body.EndsWith('?') ? body : body + " What do you do?",
        PlaceId = g.Map?.Place(e.PlaceId)?.Id ?? "",
        Unseen = e.Unseen && e.PlaceId.Length > 0,
      });
    }
  }

  /// <summary>How many people answer a post's call: a share of the author's followers by appeal and influence, less for each earlier call that day.</summary>
  internal long CallTurnout(GameState g, IProgress who, string authorId, long followers, int rawAppeal, Post post)
  {
    var appeal = AdjustedAppeal(who, rawAppeal, who.Stats.Wit);
    // Each point of appeal adds half a percent to a one percent base; an appeal of 4 gives 0.03.
    // Appeal of -2 or lower gives zero turnout.
    var fraction = Math.Max(0, 0.01 + 0.005 * appeal);
    if (fraction <= 0) return 0;
    // Only calls posted earlier than this one on the same day by the same author count, so the
    // third call that day is divided by 3.
    var recent = g.Posts.TakeWhile(p => !ReferenceEquals(p, post)).Count(p => p.AuthorId == authorId && p.Day == post.Day && p.Call != null);
    // The 40 added to followers lets an author with no followers still draw a few people; for
    // example 100 followers at a fraction of 0.03 gives about 4 before the other multipliers.
    return SafeCount((followers + 40) * fraction * StatMult(who, who.Stats.Influence, 0.2) / (1 + recent) * Jitter() * PushBoost(g, authorId));
  }

  /// <summary>Swing grows with each doubling of turnout, at least one step if anyone answered.</summary>
  internal static int CallSwing(long turnout) => turnout > 0 ? Math.Max(1, (int)Math.Round(1.5 * Math.Log2(1 + turnout / 25.0))) : 0;

  /// <summary>Reads the model's word for a call's kind; a word it doesn't know is no call.</summary>
  internal static CallKind? CallKindNamed(string? said) => (said ?? "").Trim().ToLowerInvariant().Replace("_", " ").Replace("-", " ") switch
  {
    "follow" => CallKind.Follow,
    "defend" or "back" or "support" => CallKind.Back,
    "oppose" or "turn on" or "against" or "pile on" => CallKind.Oppose,
    "spread" or "share" => CallKind.Spread,
    _ => null,
  };

  /// <summary>The call's target resolved against the players and main characters by id or handle; a spread call takes a hashtag.</summary>
  internal static CallToAction? ValidCall(GameState g, string authorId, CallKind? kind, string? target)
  {
    if (!g.CallsToAction || kind is not { } k) return null;
    // A spread call stays valid with an empty target when the tag is shorter than 2 or longer than
    // 40 characters; it then spreads the post without pushing a hashtag.
    if (k == CallKind.Spread) { var tag = NormalizeTag(target ?? ""); return new CallToAction { Kind = k, Target = tag.Length is >= 2 and <= 40 ? tag : "" }; }
    var t = (target ?? "").Trim();
    // Lookup order is player id, main character id, player handle, then main character found by
    // FindUser. Characters that aren't main can never be a target.
    string? targetId = g.PlayerById(t) is { Left: false } tp ? tp.Id
      : g.Users.TryGetValue(t, out var tu) && tu.IsMain && !tu.Left ? tu.Id
      : g.Players.Values.FirstOrDefault(x => !x.Left && SameHandle(x.Handle, t)) is { } tpp ? tpp.Id
      : FindUser(g, t) is { IsMain: true, Left: false } tum ? tum.Id : null;
    // Calling on oneself yields no call.
    return targetId is { } id && id != authorId ? new CallToAction { Kind = k, Target = id } : null;
  }

  /// <summary>Settles a post's call once: the turnout moves the target's followers or name, or spreads the post; the author hears by notice, or into their memory if they're a character.</summary>
  internal void SettleCall(GameState g, Post post, int rawAppeal)
  {
    if (!g.CallsToAction || post.Call is not { Settled: false } call) return;
    // The call is marked settled before any early return, so a gone author or target still uses it
    // up.
    call.Settled = true; // once, win or lose
    var author = g.PlayerById(post.AuthorId);
    var authorUser = author == null && g.Users.TryGetValue(post.AuthorId, out var au) ? au : null; // the caller may be a character
    IProgress? who = author != null ? author : authorUser != null ? StatsFor(authorUser) : null;
    if (who == null || (author?.Left ?? authorUser!.Left)) return;
    var handle = author?.Handle ?? authorUser!.Handle;
    var followers = author?.Followers ?? authorUser!.FollowerCount;
    var turnout = call.Turnout = CallTurnout(g, who, post.AuthorId, followers, rawAppeal, post);
    var tPlayer = call.Kind == CallKind.Spread ? null : g.PlayerById(call.Target);
    var tUser = call.Kind == CallKind.Spread || tPlayer != null ? null : g.Users.GetValueOrDefault(call.Target);
    IProgress? target = tPlayer != null ? tPlayer : tUser != null ? StatsFor(tUser) : null;
    // A follow, back or oppose call whose target has left keeps its turnout figure but changes
    // nothing.
    if (call.Kind is not CallKind.Spread && (target == null || (tPlayer?.Left ?? tUser!.Left))) { call.Result = "they're gone: nobody had anyone to answer for"; return; }
    var targetHandle = tPlayer?.Handle ?? tUser?.Handle ?? "";
    var targetFollowers = tPlayer?.Followers ?? tUser?.FollowerCount ?? 0;
    // What the turnout does to the target: their followers, and their name (reputation).
    void TargetFollowers(long delta)
    {
      if (tPlayer != null) AddFollowers(tPlayer, delta);
      else tUser!.FollowerCount = Math.Clamp(tUser.FollowerCount + delta, 0, CountLimit);
    }
    void TargetName(int delta)
    {
      if (tPlayer != null) tPlayer.Reputation = Math.Clamp(tPlayer.Reputation + delta, -100, MaxLevel);
      else tUser!.Reputation = Math.Clamp(tUser.Reputation + delta, -100, MaxLevel);
    }
    var verb = call.Kind switch
    {
      CallKind.Follow => $"to follow @{targetHandle}",
      CallKind.Back => $"to back @{targetHandle}",
      CallKind.Oppose => $"to turn on @{targetHandle}",
      _ => call.Target.Length > 0 ? "to spread #" + call.Target : "to spread the word",
    };
    string gain;
    string notice;
    if (turnout <= 0) { gain = "nobody answered"; notice = ""; }
    else switch (call.Kind)
      {
        case CallKind.Follow:
          long moved = DampGain(turnout * 0.5 * Jitter(), targetFollowers);
          TargetFollowers(moved);
          gain = $"+{moved:N0} followers for @{targetHandle}";
          notice = $"📣 @{handle} sent their followers your way: +{moved:N0} followers";
          break;
        case CallKind.Back:
          int swing = CallSwing(turnout);
          long lifted = DampGain(turnout * 0.1 * Jitter(), targetFollowers);
          TargetName(swing); TargetFollowers(lifted);
          gain = $"@{targetHandle}'s name +{swing}, +{lifted:N0} followers";
          notice = $"📣 @{handle}'s followers rallied behind you: reputation +{swing}, +{lifted:N0} followers";
          break;
        case CallKind.Oppose:
          // NameChange may apply less than the requested drop, and the notice reports both values.
          int drop = -CallSwing(turnout); int applied = NameChange(g, target!, drop);
          // The follower loss is capped at the target's current count, so it can't go below zero.
          var cost = Math.Min(targetFollowers, SafeCount(turnout * 0.1 * ResilienceMult(target!, target!.Stats.Resilience) * Jitter()));
          TargetName(applied); TargetFollowers(-cost);
          gain = $"@{targetHandle}'s name {applied}, -{cost:N0} followers";
          notice = $"📣 @{handle}'s followers turned on you: {NameNote(drop, applied)}, -{cost:N0} followers{SparedNote(g, target!, -cost)}";
          break;
        default:
          var push = Boost(g, post, turnout * 4, null);
          // The tag moves to the front of trending without duplicates, and the list is trimmed to
          // eight entries.
          if (call.Target.Length > 0) { g.World.Trending.RemoveAll(tag => SameTag(tag, call.Target)); g.World.Trending.Insert(0, call.Target); while (g.World.Trending.Count > 8) g.World.Trending.RemoveAt(g.World.Trending.Count - 1); }
          gain = $"they shared it{(call.Target.Length > 0 ? " and pushed #" + call.Target : "")}: +{push:N0} followers for you";
          notice = "";
          break;
      }
    call.Result = gain;
    var response = $"📣 {turnout:N0} answered your call {verb}: {gain}";
    if (author != null) author.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Follow, PostId = post.Id, Text = response });
    else Remember(authorUser!, $"Day {g.Day}: my call {verb} drew {turnout:N0} people: {gain}", 200);
    // Spread calls and calls nobody answered stop here; no target hears of them.
    if (turnout <= 0 || call.Kind == CallKind.Spread) { if (turnout >= CallNews) Chronicle(g, $"@{handle}'s call {verb} drew {turnout:N0} people"); return; }
    if (tPlayer != null) tPlayer.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Follow, PostId = post.Id, UserId = authorUser?.Id, Text = notice });
    else Remember(tUser!, $"Day {g.Day}: @{handle} called on their followers {verb.Replace("@" + targetHandle, "me")}: {turnout:N0} answered", 200);
    NoteStanding(g, call.Target, $"@{handle} called on their followers {verb}: {turnout:N0} answered");
    if (turnout >= CallNews) Chronicle(g, $"@{handle}'s call {verb} drew {turnout:N0} people: {gain}");
  }

  /// <summary>Queues a character's answer to a DM they were sent: they may look back through their history once, then answer,
  /// and their opinion of the sender moves by at most five either way.</summary>
  internal void QueueCharacterDmReply(GameState g, string fromId, string toId)
  {
    // One in flight per pair at a time.
    var key = fromId + ">" + toId;
    // One reply per sender and recipient pair is in flight at a time; the key is removed both on
    // failure and in the finally block of the reply.
    lock (_dmRepliesQueued) { if (!_dmRepliesQueued.Add(key)) return; }
    Enqueue("@" + Prompts.HandleOf(g, toId) + " is reading a message", () => CharacterDmReplyAsync(g, fromId, toId),
      ex =>
      {
        lock (_dmRepliesQueued) _dmRepliesQueued.Remove(key); // a failed call shouldn't park them with nobody typing at them
        _log.LogWarning(ex, "@{Handle} couldn't answer a message", Prompts.HandleOf(g, toId));
      });
  }

  private async Task CharacterDmReplyAsync(GameState g, string fromId, string toId)
  {
    var key = fromId + ">" + toId;
    try
    {
    string system;
    string prompt;
    CharacterDmReplyResult result;
    lock (Sync)
    {
      // Each locked step checks again that the game is the same and that both people are still
      // here, because either can change during the awaits.
      if (!ReferenceEquals(State, g) || !g.Users.TryGetValue(toId, out var u) || !g.Users.TryGetValue(fromId, out var a)
        || u.Left || a.Left) return;
      system = Prompts.CharacterDmSystem(g, u, a);
      prompt = Prompts.CharacterDmTurn(g, u, a);
    }
    result = await _llm.ChatJsonAsync<CharacterDmReplyResult>(system, prompt, default);
    var query = Prompts.CleanGenerated(result.Lookup);
    // The model can ask once to look back through its history; it then gets a second call with the
    // query, and that call's result replaces the first.
    if (query.Length > 0)
    {
      lock (Sync)
      {
        if (!ReferenceEquals(State, g) || !g.Users.TryGetValue(toId, out var u) || !g.Users.TryGetValue(fromId, out var a)
          || u.Left || a.Left) return;
        prompt = Prompts.CharacterDmTurn(g, u, a, query);
      }
      _log.LogInformation("@{Handle} looks back through their history for \"{Query}\"", Prompts.HandleOf(g, toId), query);
      result = await _llm.ChatJsonAsync<CharacterDmReplyResult>(system, prompt, default);
    }
    lock (Sync)
    {
      if (!ReferenceEquals(State, g) || !g.Users.TryGetValue(toId, out var u) || !g.Users.TryGetValue(fromId, out var a)
        || u.Left || a.Left) return;
      var answer = Prompts.CleanGenerated(result.Reply, u.Handle);
      if (answer.Length > 0)
      {
        CharacterDms.AddCharacterDm(g, toId, fromId, answer);
        var said = Prompts.Clip(answer, 150);
        Remember(a, $"Day {g.Day}: @{u.Handle} answered my DM: {said}", 220);
        Chronicle(g, $"@{u.Handle} answered @{a.Handle} privately: {said}");
      }
      // The opinion change applies even when the cleaned answer is empty.
      ChangeOpinion(g, u, a, Math.Clamp(result.RelationshipDelta, -5, 5), "our private messages");
      var memory = Prompts.CleanGenerated(result.Memory);
      if (memory.Length > 0) Remember(u, $"Day {g.Day}, with @{a.Handle}: {memory}", 200);
      ApplyFactChanges(g, result.FactChanges, u, null);
      ApplyPromises(g, result.Promises, result.PromiseUpdates, u, null, null); // a promise made in this DM either way
    }
    SaveQuietly();
    Notify();
    }
    finally
    {
      lock (_dmRepliesQueued) _dmRepliesQueued.Remove(key);
    }
  }

  /// <summary>A character's own post: it appears at once, then the world judges it a moment later.</summary>
  private Post AddJudgedPost(GameState g, NpcUser u, string text, string? replyToId, Picture? pic)
  {
    var post = new Post { AuthorId = u.Id, Text = text, Day = g.Day, ReplyToId = replyToId, Picture = pic, Pending = true };
    g.Posts.Add(post);
    ScenarioPosted(g, u.Id, post.Text);
    // With no live game or in the lobby the post is settled at once with zero appeal instead of
    // being queued.
    if (!ReferenceEquals(State, g) || g.Lobby) { SettleCharacterPost(g, post, 0, null); return post; }
    var postId = post.Id;
    Enqueue("The timeline reacts to @" + u.Handle, () => JudgeCharacterPostAsync(g, postId), ex =>
    {
      _log.LogWarning(ex, "Couldn't judge @{Handle}'s post", u.Handle);
      // When judging fails the post is still settled at zero appeal, so it doesn't stay pending.
      lock (Sync) { var p = g.Posts.FirstOrDefault(q => q.Id == postId); if (p != null) SettleCharacterPost(g, p, 0, null); }
    });
    return post;
  }

  private async Task JudgeCharacterPostAsync(GameState g, string postId)
  {
    Post post;
    string system;
    string prompt;
    lock (Sync)
    {
      if (!ReferenceEquals(State, g) || g.Posts.FirstOrDefault(p => p.Id == postId) is not { Pending: true } p) return;
      post = p;
      // A post whose author is no longer a character is unmarked as pending without being settled.
      if (!g.Users.TryGetValue(post.AuthorId, out var author)) { post.Pending = false; return; }
      var replyTo = post.ReplyToId == null ? null : g.Posts.FirstOrDefault(q => q.Id == post.ReplyToId);
      system = Prompts.SystemNarrator(g.World);
      prompt = Prompts.PostAppeal(g, author, post, replyTo);
    }
    var result = await _llm.ChatJsonAsync<PostAppealResult>(system, prompt, default);
    if (!ReferenceEquals(State, g)) return;
    lock (Sync)
    {
      if (g.Posts.FirstOrDefault(p => p.Id == postId) is { } p) SettleCharacterPost(g, p, result.Appeal, result.Verdict, result);
    }
    Notify();
  }
}
