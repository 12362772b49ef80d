/*
 * Calls search and circle management through PlayerGame on a freshly made world. An @handle search
 * must return that circle member, while an empty query returns no people, posts or tags. Adding
 * one candidate must make them a circle member, and afterwards neither the added nor the dismissed
 * candidate remains on offer.
 */
using Brinobex.Game;

namespace Brinobex.Tests;

/// <summary>The /search and /circle pages' calls, through PlayerGame as the pages make them.</summary>
[Collection("Runtime")]
public class SearchAndCircleTests
{
    [Fact]
    public async Task SearchingAnAtHandleFindsThatPersonAndAnEmptyQueryFindsNothing()
    {
        await using var w = await World.StartAsync();
        await w.MakeAsync();
        var someone = w.Game.MyCircle()[0];

        var found = w.Game.Search("@" + someone.Handle);
        var none = w.Game.Search("");

        Assert.Contains(someone, found.People);
        Assert.Empty(none.People);
        Assert.Empty(none.Posts);
        Assert.Empty(none.Tags);
    }

    [Fact]
    public async Task ACandidateAddedJoinsTheCircleAndOneDismissedIsNotOfferedAgain()
    {
        await using var w = await World.StartAsync();
        var g = await w.MakeAsync(firstCharacter: false);
        // This needs at least two candidates; the first is added and the second dismissed.
        var (meet, pass) = (g.Candidates[0], g.Candidates[1]);

        var joined = w.Game.AddMainCharacter(meet.Id);
        w.Game.DismissCandidate(pass.Id);

        Assert.NotNull(joined);
        Assert.Equal(meet.Handle, joined.Handle);
        Assert.Contains(joined, w.Game.MyCircle());
        // Both candidates must leave the list, one by joining and one by being dismissed.
        Assert.DoesNotContain(g.Candidates, c => c.Id == meet.Id || c.Id == pass.Id);
    }
}
