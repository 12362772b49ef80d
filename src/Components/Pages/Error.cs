using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Pages;

/// <summary>
/// Fixed page for a request that failed (UseExceptionHandler("/Error")), rendered inside the main
/// layout.
/// </summary>
[LayoutAttribute(typeof(Brinobex.Components.Layout.MainLayout))]
[Route("/Error")]
public class Error : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>Something went wrong</h3>\r\n");
        builder.AddMarkupContent(1, "<p>Sorry, this page couldn't be shown. Go back and try again.</p>");
    }
}
