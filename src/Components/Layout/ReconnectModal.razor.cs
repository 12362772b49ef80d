/*
 * Renders a custom reconnect UI: a module script, then a dialog with the id that Blazor's
 * reconnection handling looks for. Guest and Home reach the script as data attributes on the
 * dialog. The fixed markup holds one message or button for each reconnect state. Each is tagged
 * with a components-…-visible class that decides when it shows. The home note and the home button
 * start hidden.
 */
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Layout;

public class ReconnectModal : ComponentBase
{
    /// <summary>
    /// The dialog gets data-guest="1" only when this is true. False passes null, and a null string
    /// attribute value is left off the element.
    /// </summary>
    [Parameter]
    public bool Guest { get; set; }

    [Parameter]
    public string Home { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 11 stay fixed so the renderer can diff one render against the
        // next. The script path goes through Assets, which maps the logical asset path to the URL
        // actually served.
        __builder.OpenElement(0, "script");
        __builder.AddAttribute(1, "type", "module");
        __builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
        // b-agbp6vsqdr is the CSS isolation scope attribute, so the component's scoped styles
        // match these elements.
        __builder.AddAttribute(3, "b-agbp6vsqdr");
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        __builder.OpenElement(5, "dialog");
        __builder.AddAttribute(6, "id", "components-reconnect-modal");
        __builder.AddAttribute(7, "data-nosnippet", "");
        __builder.AddAttribute(8, "data-guest", Guest ? "1" : null);
        __builder.AddAttribute(9, "data-home", Home);
        __builder.AddAttribute(10, "b-agbp6vsqdr");
        __builder.AddMarkupContent(11, "<div class=\"components-reconnect-container\" b-agbp6vsqdr><p id=\"components-home-note\" hidden b-agbp6vsqdr>Can't reach the host's PC. Going back to your own Brinobex in <span id=\"components-seconds-to-home\" b-agbp6vsqdr></span>s.</p>\r\n        <button id=\"components-home-button\" hidden b-agbp6vsqdr>⏏ Back to my Brinobex</button>\r\n        <div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-agbp6vsqdr><div b-agbp6vsqdr></div>\r\n            <div b-agbp6vsqdr></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\" b-agbp6vsqdr>\r\n            Rejoining the server...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\" b-agbp6vsqdr>\r\n            Rejoin failed... trying again in <span id=\"components-seconds-to-next-attempt\" b-agbp6vsqdr></span> seconds.\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\" b-agbp6vsqdr>\r\n            Failed to rejoin.<br b-agbp6vsqdr>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-agbp6vsqdr>\r\n            Retry\r\n        </button>\r\n        <p class=\"components-pause-visible\" b-agbp6vsqdr>\r\n            The session has been paused by the server.\r\n        </p>\r\n        <p class=\"components-resume-failed-visible\" b-agbp6vsqdr>\r\n            Failed to resume the session.<br b-agbp6vsqdr>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible components-resume-failed-visible\" b-agbp6vsqdr>\r\n            Resume\r\n        </button></div>");
        __builder.CloseElement();
    }
}
