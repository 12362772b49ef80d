/*
 * Shows the opinion held by Me about the character AboutId: a relationship word, the raw score,
 * and any notes behind it. It renders nothing when Me is null, when Me's Id is AboutId itself, or
 * when there is neither an opinion entry nor a notes entry for that id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

/// <summary>Your own opinion of another character, with the notes behind it.</summary>
public class MyOpinion : GameComponent
{
    [Parameter, EditorRequired] public string AboutId { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var me = Me;
        if (me == null || me.Id == AboutId)
            return;
        // A character with no recorded opinion and no notes gets no block at all, rather than one
        // showing a default score.
        if (!me.Opinions.ContainsKey(AboutId) && !me.OpinionNotes.ContainsKey(AboutId))
            return;

        // The score is shown twice, once as the word from Prompts.RelationshipWord and once as the
        // number in brackets after it.
        var opinion = me.OpinionOf(AboutId);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relationship my-opinion");
        builder.AddAttribute(2, "title", "How you feel about them, moved by what they've done to you. It's yours to play or ignore: nothing in the game reads it.");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rel-label");
        builder.AddContent(5, "Your opinion: ");
        builder.OpenElement(6, "b");
        builder.AddContent(7, Prompts.RelationshipWord(opinion));
        builder.CloseElement();
        builder.AddContent(8, " (");
        builder.AddContent(9, opinion);
        builder.AddContent(10, ")");
        // Notes are added only when a list exists and has at least one entry; they are joined with
        // commas after a separator dot.
        if (me.OpinionNotes.TryGetValue(AboutId, out var notes) && notes.Count > 0)
        {
            builder.OpenElement(11, "small");
            builder.AddAttribute(12, "class", "muted");
            builder.AddMarkupContent(13, " · ");
            builder.AddContent(14, string.Join(", ", notes));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
