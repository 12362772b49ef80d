/*
 * Shows a static mock of a browser's connection-timeout page inside BareLayout, naming the site
 * from the "site" query parameter, with a link back to the feed.
 */
using Brinobex.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/unreachable")]
[Layout(typeof(BareLayout))]
public class Unreachable : ComponentBase
{
    /// <summary>
    /// This is filled from the query string on each navigation and stays null when the parameter is
    /// absent.
    /// </summary>
    [SupplyParameterFromQuery(Name = "site")]
    public string? SiteParam { get; set; }

    /// <summary>
    /// A missing, empty or whitespace-only value falls back to "that site", which then appears in
    /// both the page title and the bold text.
    /// </summary>
    private string Site => string.IsNullOrWhiteSpace(SiteParam) ? "that site" : SiteParam;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // AddContent writes the query value as text, so it is HTML-encoded rather than parsed as
        // markup.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Site)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "unreachable");
        builder.AddMarkupContent(6, "<div class=\"unreachable-icon\">☁</div>\r\n    ");
        builder.AddMarkupContent(7, "<h1>This site can't be reached</h1>\r\n    ");
        builder.OpenElement(8, "p");
        builder.OpenElement(9, "b");
        builder.AddContent(10, Site);
        builder.CloseElement();
        builder.AddContent(11, " took too long to respond.");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    ");
        builder.AddMarkupContent(13, "<ul class=\"muted\"><li>Checking the connection</li>\r\n        <li>Checking the proxy and the firewall</li></ul>\r\n    ");
        builder.AddMarkupContent(14, "<p class=\"muted small-note\">ERR_CONNECTION_TIMED_OUT</p>\r\n    ");
        builder.AddMarkupContent(15, "<a class=\"btn primary\" href=\"/feed\">Back to Brinobex</a>");
        builder.CloseElement();
    }
}
