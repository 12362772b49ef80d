using Brinobex.Game;

namespace Brinobex.Game
{
    public partial class GameService
    {
        // one opinion change, on whichever shape holds opinions — a character's progress or the
        // player themselves; a positive delta is a fondness up
        internal static int ChangeOpinion(GameState g, IOpinions of, string aboutId, int delta, string reason)
        {
            // A zero change, an opinion of oneself, or an opinion held by someone who has left
            // does nothing and reports 0.
            if (delta == 0 || of.Id == aboutId || of.Left) return 0;
            // the standing of whoever it's about can shape how far the change goes
            var about = RollerOf(g, aboutId);
            if (about != null) delta = StandingChange(about, delta);
            int before = of.OpinionOf(aboutId);
            of.SetOpinion(aboutId, before + delta);
            // The change applied is read back after SetOpinion rather than taken from delta, so a
            // clamped or unchanged opinion yields the real difference (for example 95 + 10 stored
            // as 100 gives 5), and a zero difference writes no note or notice.
            int applied = of.OpinionOf(aboutId) - before;
            string why = Prompts.Clip(Prompts.CleanGenerated(reason), 90);
            if (applied != 0 && why.Length > 0)
            {
                if (!of.OpinionNotes.TryGetValue(aboutId, out var notes)) of.OpinionNotes[aboutId] = notes = new();
                notes.Add($"day {g.Day}: {(applied > 0 ? "+" : "")}{applied} {why}");
                // Only the three newest notes per person are kept; older ones are dropped from the
                // front.
                if (notes.Count > OpinionNotesKept) notes.RemoveRange(0, notes.Count - OpinionNotesKept);
            }
            if (applied != 0 && of is Player p)
                p.Notices.Add(new() { Day = g.Day, Kind = NoticeKind.Relationship,
                    UserId = g.Users.ContainsKey(aboutId) ? aboutId : null,
                    Text = $"💭 You think {(applied > 0 ? "better" : "worse")} of {Prompts.NameOf(g, aboutId)} ({applied:+0;-0}" +
                        $"{(why.Length > 0 ? ": " + why : "")}). Your opinion: {Prompts.RelationshipWord(p.OpinionOf(aboutId))} ({p.OpinionOf(aboutId)})." });
            return applied;
        }

        // put a setting pack into the setup form, so a finished pack opens looking like a story that
        // was just written: its world, its options, its scenes, and its heroes handed out the usual way
        public static void FillSetup(WorldSetup setup, Packs.SettingPack pack)
        {
            setup.PackId = pack.Id;
            // Clearing PlayAs keeps a choice from an earlier pack out of this one.
            setup.PlayAs = null;
            if (pack.World.Theme.Length > 0) setup.Theme = pack.World.Theme;
            else if (pack.World.Name.Length > 0) setup.Theme = pack.World.Name;
            setup.Details = pack.World.Details;
            if (pack.Options.ActionsPerDay is { } actions) setup.ActionsPerDay = actions;
            if (pack.Options.Victory is { } victory) setup.Victory = victory;
            if (pack.Options.FirstToTarget is { } race) setup.FirstToTarget = race;
            if (pack.Options.MostOfTarget is { } quota) setup.MostOfTarget = quota;
            // The pack states whether circles are on, while the setup stores the opposite flag, so
            // the value is negated.
            if (pack.Options.Circles is { } circles) setup.NoCircles = !circles;
            if (pack.Options.FullCircles is { } fullc) setup.FullCircles = fullc;
            // Recruiting is stored the other way round as well: recruiting on means story circles
            // off.
            if (pack.Options.Recruiting is { } recruiting) setup.StoryCircles = !recruiting;
            if (pack.Options.StoryDates is { } storyDates) setup.StoryDates = storyDates;
            // A start date that does not parse leaves the setup's current date as it is.
            if (Packs.PackStore.ParseDate(pack.World.StartDate) is { } start) setup.StartDate = start;
            if (pack.Options.AskToJoin is { } ask) setup.AskToJoin = ask;
            if (pack.Options.CircleLoyalty is { } loyalty) setup.CircleLoyalty = loyalty;
            if (pack.Options.Schemes is { } schemes) setup.Schemes = schemes;
            if (pack.Options.SchemesDriveOut is { } driveOut) setup.SchemesDriveOut = driveOut;
            if (pack.Options.HelpNeedsPosition is { } phrase) setup.HelpNeedsPosition = phrase;
            if (pack.Options.ScoutRecruits is { } scout) setup.ScoutRecruits = scout;
            if (pack.Options.Rumours is { } rumours) setup.Rumours = rumours;
            if (pack.Options.OtherWebsites is { } others) setup.OtherWebsites = others;
            if (pack.Options.EvidenceJudging is { } judge) setup.EvidenceJudging = judge;
            if (pack.Options.RivalFocus is { } focus) setup.RivalFocus = focus;
            if (pack.Options.NightPushback is { } push) setup.NightPushback = push;
            if (pack.Options.Properties is { } props) setup.TrackProperties = props;
            if (pack.Options.GoalTalk is { } talk) setup.GoalTalk = talk;
            if (pack.Options.GoalTalkDaily is { } daily) setup.GoalTalkDaily = daily;
            if (pack.Options.AskForHelp is { } ask2) setup.AskForHelp = ask2;
            if (pack.Options.ReadProgress is { } read) setup.ReadProgress = read;
            if (pack.Options.CharacterPostsJudged is { } cj) setup.CharacterPostsJudged = cj;
            if (pack.Options.NightRolls is { } nr) setup.NightRolls = nr;
            if (pack.Options.CallsToAction is { } cr) setup.CallsToAction = cr;
            if (pack.Options.InfluenceSways is { } inf) setup.InfluenceSways = inf;
            if (pack.Options.ResilienceCushions is { } res) setup.ResilienceCushions = res;
            if (pack.Options.Places is { } places) setup.Places = places;
            if (pack.Options.DistantWitnessesSeeWho is { } distW) setup.DistantWitnessesSeeWho = distW;
            if (pack.Options.ScenesWait is { } wait) setup.ScenesWait = wait;
            if (pack.Options.MovesElsewhere is { } moves) setup.MovesElsewhere = moves;
            if (pack.Options.SideCharactersMove is { } sidem) setup.SideCharactersMove = sidem;
            if (pack.Options.WaitForAll is { } wa) setup.WaitForAll = wa;
            if (pack.Options.WaitForCharacters is { } wc) setup.WaitForCharacters = wc;
            // the pack's avatar style, when it names one
            if (pack.Avatars.Style.Length > 0) setup.AvatarStyle = pack.Avatars.Style;
            if (pack.Avatars.CustomStyle.Length > 0) setup.CustomAvatarStyle = pack.Avatars.CustomStyle;
            if (pack.Avatars.AllowAbstract is { } ab) setup.AbstractAvatars = ab;
            // At most the first three of the pack's scenarios are used, each cloned so that edits
            // in the form do not change the pack.
            setup.Scenarios = [.. pack.Scenarios.Select(ScenarioEngine.Clone).Take(MaxScenarios)];
        }

        private static World? PackWorld(Packs.SettingPack pack, WorldSetup setup)
        {
            // A pack whose world is not written out gets no World of its own; StartPack later
            // copies its situation, trends and lore into the existing world instead.
            if (!pack.World.Written) return null;
            // the pack's own world, under the theme picked in the setup
            return new World
            {
                Name = Fallback(pack.World.Name, "Somewhere"), Theme = setup.Theme,
                Setting = pack.World.Setting, Tone = Fallback(pack.World.Tone, "lively"),
                Situation = pack.World.Situation, Trending = CleanTags(pack.World.Trending), Lore = pack.World.Lore
            };
        }

        // pin the pack's dates to the story: the calendar entries and anything that arrives on a named
        // day become real days — day 1 being the story's own start date, whatever weekday that falls on
        private static void PackDates(GameState g, Packs.SettingPack pack)
        {
            // A date that fails to parse gives null, so the beat or entry keeps its own day.
            int? On(string date) => Packs.PackStore.ParseDate(date) is { } d ? g.DayOn(d) : null;
            foreach (var beat in pack.Beats)
            {
                // A beat dated before the story starts is pulled onto day 1.
                if (On(beat.Date) is { } d) beat.Day = Math.Max(1, d);
                if (beat.Calendar.Length > 0) g.AddToCalendar(beat.Day, beat.Calendar, null, "pack", beat.CalendarIcon, "");
                // The beat's calendar text is cleared once it has been added, so running this
                // again does not add the same entry twice.
                beat.Calendar = "";
            }
            foreach (var c in pack.MainCharacters.Concat(pack.SideCharacters))
                if (On(c.ArrivesDate) is { } d) c.ArrivesDay = d >= 2 ? d : 0;
            foreach (var entry in pack.Calendar)
            {
                // A parsed date wins over the entry's own day number; a day number below 1 with no
                // usable date leaves the entry off the calendar.
                int? day = On(entry.Date) ?? (entry.Day < 1 ? null : (int?)entry.Day);
                if (day is { } d && d >= 1) g.AddToCalendar(d, entry.Title, null, "pack", entry.Icon, entry.Note);
            }
            // Entries were added in pack order, so the whole calendar is re-sorted by day.
            g.Calendar = g.Calendar.OrderBy(e => e.Day).ToList();
        }

        // everything in the pack that needs the running game: the calendar, who arrives, the cast itself
        private static Packs.PackProgress StartPack(GameState g, Packs.SettingPack pack)
        {
            PackDates(g, pack);
            var dir = Packs.PackStore.Dir(pack.Id);
            var progress = new Packs.PackProgress
            {
                Id = pack.Id, Name = pack.Name, Look = pack.Look, Music = pack.Music,
                LookCss = pack.Look == "custom" && dir is not null && File.Exists(Path.Combine(dir, "look.css"))
                    ? File.ReadAllText(Path.Combine(dir, "look.css")) : "",
                // the plain events the night's extra posts are picked from — the reserved ones are held back
                Events = [.. pack.NightEvents.Where(e => !e.Reserved)],
                ReservedEvents = [.. pack.NightEvents.Where(e => e.Reserved)],
                Milestones = [.. pack.Milestones],
                Beats = [.. pack.Beats.OrderBy(b => b.Day)], Relationships = [.. pack.Relationships]
            };
            var (music, reserved) = Packs.PackStore.MusicOf(pack);
            progress.ReservedTracks = reserved;
            progress.MusicTracks = pack.Music == "custom" ? music : [];
            // The title track is looked up among both the normal and the reserved tracks, and
            // stays empty unless the pack's music is custom.
            progress.TitleMusic = pack.Music == "custom" ? Packs.PackStore.TitleTrack(pack.TitleMusic, [.. progress.MusicTracks, .. progress.ReservedTracks])?.File ?? "" : "";
            progress.Playable = [.. pack.MainCharacters.Concat(pack.SideCharacters).Where(c => c.Playable)];
            // storylines go in under the pack's handle; NotePackHandle moves them once the world's
            // handle for the character is known
            foreach (var c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => c.Milestones.Count > 0))
                progress.Storylines[c.Handle] = [.. c.Milestones];
            // each character's own scenario preset
            foreach (var c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => !c.Scenario.Empty))
                progress.ScenarioPresets[c.Handle] = c.Scenario;
            foreach (var c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => c.Home.Trim().Length > 0))
                progress.Homes[c.Handle] = c.Home.Trim();
            // each character's starting stats, keyed by the catalogue's name for them and kept within 1–40
            var named = ScenarioEngine.StatNames(pack.Scenarios);
            foreach (var c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => c.Stats is { Count: > 0 }))
                progress.StartingStats[c.Handle] = c.Stats!.Select(kv => (Key: StartingStatKey(kv.Key, named), kv.Value))
                    .Where(x => x.Key is not null).GroupBy(x => x.Key!).ToDictionary(x => x.Key,
                        x => Math.Clamp(x.Last().Value, 1, 40));
            // haunts are kept for side characters only
            foreach (var c in pack.SideCharacters.Where(c => c.Haunts.Any(h => !string.IsNullOrWhiteSpace(h))))
                progress.Haunts[c.Handle] = [.. c.Haunts.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim())];
            foreach (var c in pack.SideCharacters.Where(c => c.StaysHome)) progress.StaysHome.Add(c.Handle);
            // the pack's own pictures are copied out of the pack into the story's avatar folder
            if (dir is not null)
            {
                var avatars = Path.Combine(DataPaths.Avatars, g.Id);
                // The trailing separator stops a sibling folder whose name merely begins with the
                // pack's folder name from passing the StartsWith check.
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
                foreach (var c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => c.Picture.Length > 0))
                {
                    // Forward slashes in the pack's picture path become the platform separator,
                    // and GetFullPath folds any ".." away, so the StartsWith check below sees the
                    // real location.
                    var src = Path.GetFullPath(Path.Combine(root, c.Picture.Replace('/', Path.DirectorySeparatorChar)));
                    // a missing file, or one outside the pack's folder, is dropped
                    if (!src.StartsWith(root, StringComparison.Ordinal) || !File.Exists(src)) { c.Picture = ""; continue; }
                    Directory.CreateDirectory(avatars);
                    // Copied pictures are named after the source file, lowercased and prefixed
                    // "pack-"; two characters using the same file name share one copy, and the
                    // last copy overwrites the earlier one.
                    var file = "pack-" + Path.GetFileName(src).ToLowerInvariant();
                    File.Copy(src, Path.Combine(avatars, file), true);
                    c.Picture = "/avatars/" + g.Id + "/" + file;
                }
            }
            // the world without a write-up of its own gets the pack's idea of where it is and what's on
            if (!pack.World.Written)
            {
                if (pack.World.Situation.Length > 0) g.World.Situation = pack.World.Situation;
                if (pack.World.Trending.Count > 0) g.World.Trending = CleanTags(pack.World.Trending);
                g.World.Lore = pack.World.Lore;
            }
            return progress;
        }

        // a pack character as a world character candidate. The handle is the one they will be known by:
        // the pack's own, unless that is taken already.
        private static CharacterCandidate PackCandidate(GameState g, Packs.PackCharacter c, string? handle = null)
        {
            var cand = new CharacterCandidate
            {
                Handle = handle ?? UniqueHandle(g, c.Handle), Name = c.Name, Bio = c.Bio,
                Personality = c.Personality, Storyline = c.Storyline, Appearance = c.Appearance,
                CircleMode = c.CircleMode
            };
            // the pack's name for them → the handle they are known by
            NotePackHandle(g, c.Handle, cand.Handle);
            g.Candidates.Add(cand);
            // The picture is keyed by the candidate's Id, while a side character's picture is
            // keyed by its avatar seed.
            if (c.Picture.Length > 0) g.AvatarImages[cand.Id] = c.Picture;
            return cand;
        }

        // a pack side character as a named user of the world
        private NpcUser PackSideCharacter(GameState g, Packs.PackCharacter c)
        {
            var u = NamedUser(g, c.Handle, c.Name, c.Bio);
            // The handle is recorded before the other fields are copied so that the pack data
            // keyed by the pack handle follows the user.
            NotePackHandle(g, c.Handle, u.Handle);
            u.Personality = c.Personality;
            u.Storyline = c.Storyline;
            u.Appearance = c.Appearance;
            if (c.Picture.Length > 0) g.AvatarImages[u.AvatarSeed] = c.Picture;
            return u;
        }

        // remember what a pack file called someone, by the word the world knows them by — their storyline,
        // scenario preset and starting stats key on that word. Nothing to do when the two are the same.
        private static void NotePackHandle(GameState g, string packHandle, string worldHandle)
        {
            var pack = g.Pack;
            // With no pack in the game, or an unchanged handle, the existing keys are already
            // right.
            if (pack is null || packHandle == worldHandle) return;
            pack.Handles[packHandle] = worldHandle;
            // Storyline, preset and starting stats were keyed by the pack handle in StartPack, and
            // here they move to the world handle so later lookups by the world handle find them.
            if (pack.Storylines.Remove(packHandle, out var line)) pack.Storylines[worldHandle] = line;
            if (pack.ScenarioPresets.Remove(packHandle, out var preset)) pack.ScenarioPresets[worldHandle] = preset;
            if (pack.StartingStats.Remove(packHandle, out var st)) pack.StartingStats[worldHandle] = st;
        }

        // the catalogue key a starting-stat name asks for: its own word (game.gold → gold), else the
        // scenarios' name for it; null when neither is something this world tracks
        public static string? StartingStatKey(string name, Func<string, string>? named = null)
        {
            // Both "game." and "game_" prefixes are stripped before slugging, so "Game.Gold" and
            // "game_gold" both come out as "gold".
            var key = ScenarioEngine.Slug((name ?? "").Trim().ToLowerInvariant().Replace("game.", "").Replace("game_", ""));
            if (LevelRules.KindOf(key) is not null) return key;  // its own word: game.gold
            var word = named?.Invoke(key);  // the scenarios' name for the same thing
            // A name from the scenarios counts only when it is itself a tracked stat kind.
            return word is not null && LevelRules.KindOf(word) is not null ? word : null;
        }

        // the pack's starting stats, put onto each player playing that character and onto each main
        // character still in the story
        internal static void PackStartingStats(GameState g)
        {
            var pack = g.Pack;
            // Nothing happens without a pack or when it has no starting stats.
            if (pack is not { StartingStats.Count: > 0 }) return;
            foreach (var (handle, stats) in pack.StartingStats)
            {
                void Apply(IProgress p, string key)
                {
                    foreach (var (stat, value) in stats) LevelRules.SetStat(g, p, key, stat, value);
                }
                // Every player cast as this handle gets the stats under a "p:" key, so more than
                // one player can share a character.
                foreach (var p in g.Players.Values.Where(p => PlayerKey(g, p.Id) == handle)) Apply(p, "p:" + p.Id);
                var user = FindUser(g, handle);
                // A main character gets the same stats under a "c:" key, but only while still in
                // the story.
                if (user is { IsMain: true, Left: false }) Apply(ProgressOf(user), "c:" + user.Id);
            }
        }
    }
}
