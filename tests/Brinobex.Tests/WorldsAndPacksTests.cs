/*
 * Covers making worlds from setting packs, designing scenarios, exporting and importing packs as
 * zip files, and loading saves in an older one-player format. Harbour builds the small pack
 * several tests reuse. World creation goes through GenerateWorldAsync and then StartGame. The
 * new-world page is rendered with bUnit and clicked like a user would. The zip round trip compares
 * the pack's JSON and every file's bytes. The legacy save test checks that per-player fields are
 * moved onto the legacy player id as host, and that a backup is written.
 */
using System.Text.Json;
using Brinobex.Game;
using Brinobex.Components.Pages;
using Brinobex.Game.Packs;
using Bunit;

namespace Brinobex.Tests;

/// <summary>Making worlds from the host's menus: from a setting pack, with a designed scenario,
/// packs shared as zips, and saves from an older shape of the game.</summary>
[Collection("Runtime")]
public class WorldsAndPacksTests
{
    /// <summary>
    /// The pack has two main characters, with only mara playable, one side character and the
    /// Chirpington map.
    /// </summary>
    internal static SettingPack Harbour() => new()
    {
        Name = "Lantern Quay",
        World = new PackWorld { Theme = "A fishing harbour", Name = "Lantern Quay", Setting = "A fishing harbour under a lighthouse.", Situation = "The keeper has vanished." },
        MainCharacters =
        [
            new PackCharacter { Handle = "mara", Name = "Mara Quill", Bio = "The keeper's niece.", Playable = true },
            new PackCharacter { Handle = "tobin", Name = "Tobin Reed", Bio = "Harbour master." },
        ],
        SideCharacters = [new PackCharacter { Handle = "nell", Name = "Nell Fisher", Bio = "Sells bait on the quay." }],
        Map = WorldMap.Chirpington(),
    };

    [Fact]
    public async Task AWorldFromAPackKeepsItsCharactersAndMapAndTheHostPlaysAsOneOfThem()
    {
        await using var w = await World.StartAsync();
        await w.MakeAsync();   // another world is open, as when the host makes a second one
        var pack = PackStore.Save(Harbour());
        var setup = new WorldSetup();
        // FillSetup copies the pack into the form; the next line then chooses to play as mara.
        GameService.FillSetup(setup, pack);
        (setup.PlayAs, setup.PlayerName, setup.PlayerHandle) = ("mara", "Mara Quill", "mara");

        var draft = await w.Game.GenerateWorldAsync(setup, new Progress<string>(), CancellationToken.None);
        var tobin = draft.Candidates.Single(c => c.Handle == "tobin");
        // tobin's id is passed to StartGame; the final assertion checks that the host then belongs
        // to tobin's CircleOf.
        w.Game.StartGame(draft, tobin.Id);

        var g = w.Engine.State!;
        Assert.Equal("Lantern Quay", g.World.Name);
        Assert.Equal(pack.Map.Maps.Select(m => m.Name), g.Map!.Maps.Select(m => m.Name));
        Assert.Equal("mara", g.Host.Handle);
        // mara is now the host, so she is not offered as a candidate.
        Assert.DoesNotContain(g.Candidates, c => c.Name == "Mara Quill");
        Assert.Contains(g.Users.Values, u => u.Handle == "nell");
        Assert.Contains(g.HostId, g.Users.Values.Single(u => u.Handle == "tobin").CircleOf);
    }

    /// <summary>Picking a pack on /new fills the form from it: a race it names stays although its
    /// scenario, with a way to win of its own, is ticked.</summary>
    [Fact]
    public async Task APacksRaceStaysWhenItsScenarioIsTickedOnTheNewWorldPage()
    {
        await using var w = await World.StartAsync();
        var pack = Harbour();
        // MostOf is the option labelled "Most completed" that the page must keep checked once the
        // pack is chosen.
        pack.Options.Victory = VictoryMode.MostOf;
        pack.Scenarios = [BuiltInScenarios.Reputation()];
        PackStore.Save(pack);
        using var pages = w.Pages();
        var page = pages.Render<NewGame>();

        // The click picks the pack by its name on the theme buttons, as a user would.
        page.FindAll("button.theme").Single(b => b.TextContent.Contains("Lantern Quay")).Click();

        Assert.Contains("Your scenario has its own way to win", page.Markup);
        var race = page.FindAll("label.check").Single(l => l.TextContent.Contains("Most completed"));
        Assert.True(race.QuerySelector("input[name=victory]")!.HasAttribute("checked"));
    }

    [Fact]
    public async Task ADesignedScenarioThatFailsTestPlayIsReportedWithItsProblems()
    {
        await using var w = await World.StartAsync();

        // The stand-in's rules are word salad, so no round of fixing makes them playable.
        var draft = await w.Game.DesignScenarioAsync("A bake-off: bakers enter cakes each night, judges score them, most points after five nights wins.",
            "A harbour town", new Progress<string>(), CancellationToken.None);
        // The result is unusable but still has a spec and a list of problems found in test play.
        Assert.False(draft.Usable);
        Assert.NotNull(draft.Spec);
        Assert.NotEmpty(draft.Report.Problems);

        // Asking to keep fixing with no extra note must run more rounds while still failing.
        var again = await w.Game.KeepFixingScenarioAsync(draft, "", new Progress<string>(), CancellationToken.None);
        Assert.False(again.Usable);
        Assert.True(again.Rounds > draft.Rounds);
    }

    [Fact]
    public void APackExportedAndImportedAgainIsTheSamePack()
    {
        _ = Local.Data;
        var pack = PackStore.Save(Harbour());
        // The picture's bytes begin with the PNG signature and the music's bytes begin with the
        // Ogg page marker, so both pass as their file types.
        pack.MainCharacters[0].Picture = PackStore.SavePicture(pack.Id, "mara", "mara.png", new MemoryStream([137, 80, 78, 71, 1, 2, 3]))!;
        PackStore.SaveMusic(pack.Id, "01 Harbour Waltz.ogg", new MemoryStream([79, 103, 103, 83, 4, 5]));
        pack.Music = "custom";
        PackStore.Save(pack);
        // The look includes an external image reference, which the last assertion expects SafeCss
        // to strip.
        PackStore.SaveLookCss(pack.Id, ":root { --accent: #336699; } body { background: image-set(\"https://example.com/sky.png\" 1x); }");

        using var zip = new MemoryStream();
        PackStore.Export(pack.Id, zip);
        // Export leaves the stream at its end, so it is rewound before being read back.
        zip.Position = 0;
        var imported = PackStore.Import(zip);

        Assert.Null(imported.Error);
        Assert.Empty(imported.Problems!);
        var copy = imported.Pack!;
        Assert.NotEqual(pack.Id, copy.Id);
        // Each pack is reloaded from disk with its Id blanked, because the import is given a new
        // Id and everything else must match.
        string Json(SettingPack p) { var read = PackStore.Load(p.Id)!; read.Id = ""; return JsonSerializer.Serialize(read, PackStore.Json); }
        Assert.Equal(Json(pack), Json(copy));
        // Every file except pack.json becomes its relative path plus base64 content, sorted so
        // enumeration order cannot matter.
        string[] Files(SettingPack p) => [.. Directory.EnumerateFiles(PackStore.Dir(p.Id)!, "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) != "pack.json").Select(f => Path.GetRelativePath(PackStore.Dir(p.Id)!, f) + ":" + Convert.ToBase64String(File.ReadAllBytes(f))).Order()];
        Assert.Equal(Files(pack), Files(copy));
        // On a page the look loads nothing from another site.
        Assert.DoesNotContain("example.com", PackStore.SafeCss(PackStore.LookCss(copy.Id)));
    }

    [Fact]
    public async Task ASaveFromTheOnePlayerDaysLoadsWithThatPlayerAsTheHost()
    {
        await using var w = await World.StartAsync();
        // The save uses the old shape: a single Player, a Relationship number, and the
        // FollowsPlayer and LikedByPlayer flags.
        File.WriteAllText(Path.Combine(DataPaths.Saves, "oldquay.json"), """
            {"Id":"oldquay","World":{"Name":"Old Quay"},"Day":4,
             "Player":{"Handle":"ada","Name":"Ada Lune","Level":2,"ActionsToday":0},
             "Users":{"u1":{"Id":"u1","Handle":"bo","Name":"Bo Hale","Relationship":12,"FollowsPlayer":true}},
             "Posts":[{"Id":"p1","AuthorId":"u1","Text":"Fog on the quay again.","Day":4,"LikedByPlayer":true}]}
            """);

        Assert.True(w.Game.Load("oldquay"));

        var g = w.Engine.State!;
        // After loading, the old single player becomes the host under this fixed id.
        const string id = SaveUpgrade.LegacyPlayerId;
        Assert.Equal(id, g.HostId);
        Assert.Equal("ada", g.Host.Handle);
        Assert.False(g.Spectated);
        Assert.Equal(4, g.Day);
        // The old Relationship of 12 moves into the Relationships map under the host id; the two
        // flags become memberships in FollowsPlayers and LikedByPlayers.
        Assert.Equal(12, g.Users["u1"].Relationships[id]);
        Assert.Contains(id, g.Users["u1"].FollowsPlayers);
        Assert.Contains(id, g.Posts.Single(p => p.Id == "p1").LikedByPlayers);
        // Loading leaves a backup of the old file beside the save.
        Assert.True(File.Exists(Path.Combine(DataPaths.Saves, "oldquay.single-player.bak")));
    }
}
