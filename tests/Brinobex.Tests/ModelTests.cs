/*
 * Exercises the scenario engine's checks, map travel costs, place locks and pack storage with
 * built-in data and no AI. It joins the Runtime collection because pack saving uses the shared
 * data folder.
 */
using System.Text.Json;
using Brinobex.Game;
using Brinobex.Game.Packs;

namespace Brinobex.Tests;

/// <summary>The model layer through its own entry points: the scenario engine's test play, the map,
/// and setting packs on disk.</summary>
[Collection("Runtime")]
public class ModelTests
{
    [Fact]
    public void EveryBuiltInScenarioPassesTestPlay()
    {
        foreach (var spec in BuiltInScenarios.All())
        {
            var report = ScenarioEngine.Test(spec);
            Assert.True(report.Passed, spec.Name + ": " + string.Join("; ", report.Problems));
        }
    }

    [Fact]
    public void AConditionOnAStatThatDoesNotExistIsAProblem()
    {
        var spec = BuiltInScenarios.Reputation();
        // Reputation has no stat named suspicion, so the test play must report it by name.
        spec.Actions[0].Requires.Add(new ScenarioCondition { Who = "target", Stat = "suspicion", Op = ">=", Value = 2 });

        var report = ScenarioEngine.Test(spec);

        Assert.False(report.Passed);
        Assert.Contains(report.Problems, p => p.Contains("suspicion"));
    }

    [Fact]
    public void TravelCostsWhatTheLinksSay()
    {
        var map = WorldMap.Chirpington();
        // An area with no links to the others, so travel into it has no cost at all, which is
        // null.
        map.Maps.Add(new MapArea { Id = "island", Name = "Island" });

        Assert.Equal(0, map.TravelCost("harbour", "harbour"));
        Assert.Equal(1, map.TravelCost("old_town", "harbour"));
        Assert.Equal(2, map.TravelCost("hilltop", "old_town"));
        // 3 matches old_town to harbour (1) plus hilltop to old_town (2), added along the way.
        Assert.Equal(3, map.TravelCost("harbour", "hilltop"));
        Assert.Null(map.TravelCost("harbour", "island"));
    }

    [Fact]
    public void ALockedPlaceKeepsOutWhoeverItIsNotOpenTo()
    {
        var spec = BuiltInScenarios.MurderMystery();
        spec.Places.Add(new ScenarioPlace { Id = "vault", Name = "The Vault", Locked = true, OpenTo = ["role:detective"] });
        var run = ScenarioRun.Begin(spec);
        run.People["d"] = new ScenarioPerson { Id = "d", Handle = "dana", Role = "detective" };
        run.People["t"] = new ScenarioPerson { Id = "t", Handle = "tom", Role = "townsperson" };
        var places = TestPlaces.Of(spec, WorldMap.Chirpington())!;
        // CanEnter reads each person's role through this run, so d, a detective, matches
        // role:detective and t does not.
        places.Run = run;

        Assert.True(places.CanEnter("d", "vault"));
        Assert.False(places.CanEnter("t", "vault"));
        Assert.True(places.CanEnter("t", "the_square"));
    }

    [Fact]
    public void APackWithAMapSavesAndLoadsBackUnchanged()
    {
        // Reading Local.Data runs its static constructor, which points CHIRP_DATA_DIR at the
        // shared folder before PackStore writes.
        _ = Local.Data;
        var pack = PackStore.Save(new SettingPack { Name = "Harbour days", Map = WorldMap.Chirpington() });
        var saved = JsonSerializer.Serialize(pack, PackStore.Json);

        var loaded = PackStore.Load(pack.Id);

        // Comparing the serialized JSON makes any field that is lost or changed in the round trip
        // fail.
        Assert.Equal(saved, JsonSerializer.Serialize(loaded, PackStore.Json));
        Assert.Equal(3, loaded!.Map!.Maps.Count);
    }
}
