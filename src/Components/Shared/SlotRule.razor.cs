using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

// The player's character slots in the current world. It shows how many are used and whether
// another character fits. It shows how levelling unlocks new slots chapter by chapter, and how
// many of the slots the story gave.
public class SlotRule : ComponentBase
{
    // Null while the world is still loading: print nothing half-formed.
    [Parameter] public GameService.SlotInfo? Slots { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Render nothing at all while Slots is null, not an empty box.
        if (Slots is not { } slots) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "slots");
        builder.AddMarkupContent(2, "\r\n        Slots used: ");
        builder.OpenElement(3, "b");
        builder.AddContent(4, slots.Used);
        builder.AddContent(5, " / ");
        builder.AddContent(6, slots.Total);
        builder.CloseElement();
        if (slots.CanAdd)
            builder.AddMarkupContent(7, "<small class=\"pos\"> · You can add a character!</small>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "slot-rule");
        builder.OpenElement(10, "small");
        builder.AddAttribute(11, "class", "muted");
        // At the level cap the per-chapter progress is replaced by a flat total, so the chapter
        // count and next level are never shown together with it.
        if (slots.AtLevelCap)
        {
            builder.OpenElement(12, "span");
            builder.AddContent(13, "You have all ");
            // The totals here and below are GameService.MaxCharacterSlots and
            // GameService.SlotsPerChapter, not read from Slots.
            builder.AddContent(14, GameService.MaxCharacterSlots);
            builder.AddContent(15, " slots levelling can give.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "span");
            builder.AddContent(17, "This chapter: ");
            builder.OpenElement(18, "b");
            builder.AddContent(19, slots.ChapterUnlocked);
            builder.AddContent(20, " of ");
            builder.AddContent(21, GameService.SlotsPerChapter);
            builder.CloseElement();
            builder.AddContent(22, " new slots unlocked");
            builder.CloseElement();
            // A null NextSlotLevel means this chapter has no more level unlocks left, so the text
            // points to a milestone instead of a level.
            if (slots.NextSlotLevel is { } nextLevel)
            {
                builder.OpenElement(23, "span");
                builder.AddMarkupContent(24, " · next at level ");
                builder.AddContent(25, nextLevel);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(26, "<span> · complete a milestone to start a new chapter and unlock more</span>");
            }
            builder.AddMarkupContent(27, "<span>.</span>");
        }
        // Story slots are mentioned only when there is at least one, with "slot" for exactly 1 and
        // "slots" otherwise.
        if (slots.Story > 0)
        {
            builder.OpenElement(28, "span");
            builder.AddContent(29, " Includes ");
            builder.AddContent(30, slots.Story);
            builder.AddContent(31, " ");
            builder.AddContent(32, slots.Story == 1 ? "slot" : "slots");
            builder.AddContent(33, " the story gave you.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
