/*
 * Shows the host a banner for the built-in AI while it is not ready: a download offer, a failure
 * notice, or a loading line with an optional meter. Nothing renders for non-hosts, for other
 * engines, when the state is Ready, or when it equals default(EngineState). The component
 * subscribes to Runtime.Changed in OnInitialized and unsubscribes in Dispose. OnChanged repaints
 * through InvokeAsync, and during Downloading it limits repaints to one every 400 ms.
 */
using Brinobex.Game;
using Brinobex.Game.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

/// <summary>Tells the host about the built-in AI - first-run download and its progress - once, not on every page.</summary>
public class EngineBanner : ComponentBase, IDisposable
{
    [Inject] private PlayerGame Game { get; set; } = default!;
    [Inject] private RuntimeManager Runtime { get; set; } = default!;
    /// <summary>
    /// Time of the last repaint; it starts at DateTime's minimum, so the first change event always
    /// repaints.
    /// </summary>
    private DateTime _last;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var state = Runtime.LlmState;
        if (!Game.IsHost || !Runtime.UsesBuiltInAi || state == EngineState.Ready || state == default) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "engine-banner " + (state == EngineState.Failed ? "failed" : ""));
        if (state == EngineState.NeedsDownload)
        {
            builder.AddMarkupContent(2, "<b>⬇ The built-in AI needs a one-time download</b>\r\n            ");
            builder.OpenElement(3, "span");
            builder.AddContent(4, Runtime.LlmStatus);
            builder.AddContent(5, " ");
            builder.AddContent(6, AppPlatform.IsPhone
                ? "Best over Wi-Fi. It stays on this phone; nothing you write leaves it."
                : "Models already downloaded by LM Studio or ComfyUI are reused.");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n            ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "row");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn primary");
            // The click calls Runtime.ApproveDownloads directly; this component does nothing else
            // in response.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Runtime.ApproveDownloads));
            builder.AddContent(13, "Download now");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n                ");
            builder.AddMarkupContent(15, "<a href=\"/settings#engine\">Choose a smaller tier or another engine</a>");
            builder.CloseElement();
        }
        else if (state == EngineState.Failed)
        {
            builder.AddMarkupContent(16, "<b>⚠ The built-in AI couldn't start.</b>\r\n            ");
            builder.OpenElement(17, "span");
            builder.AddContent(18, Runtime.LlmError);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            ");
            builder.AddMarkupContent(20, "<a href=\"/settings#engine\">Settings</a>");
        }
        else
        {
            builder.OpenElement(21, "b");
            builder.AddContent(22, state == EngineState.Downloading ? "⬇ Setting up the built-in AI (first run only)" : "⏳ Loading the AI…");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");
            builder.OpenElement(24, "span");
            builder.AddContent(25, Runtime.LlmStatus);
            builder.CloseElement();
            if (Runtime.LlmProgress is double progress)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "meter");
                builder.OpenElement(28, "div");
                // The progress is read as a fraction and the cast truncates, so 0.427 gives
                // (int)42.7 = 42 and "width:42%".
                builder.AddAttribute(29, "style", "width:" + ((int)(progress * 100)).ToString() + "%");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    protected override void OnInitialized() => Runtime.Changed += OnChanged;
    private void OnChanged()
    {
        // The build-up shows as a percentage in the message, which changes no more than a percent, so there
        // is no need to repaint every time it does.
        if ((DateTime.UtcNow - _last).TotalMilliseconds < 400 && Runtime.LlmState == EngineState.Downloading) return;
        // _last moves only when a repaint is queued; with events at 0, 150 and 450 ms during a
        // download, the first and third repaint. Any other state repaints every time.
        _last = DateTime.UtcNow; InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Detaches the handler, so later Changed events no longer call StateHasChanged on a disposed
    /// component.
    /// </summary>
    public void Dispose() => Runtime.Changed -= OnChanged;
}
