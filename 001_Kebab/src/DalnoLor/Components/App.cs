/*
 * Renders the whole HTML page shell: a head with fixed meta tags, the head outlet and a base href
 * of "/", then a body holding the router and the Blazor web script. Both the head outlet and the
 * router run in interactive server render mode, so page content and head changes are rendered over
 * the server connection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Kebab.DalnoLor.Components;

/// <summary>
/// Root component of the ASP.NET port's pages: the html document, the head outlet, the
/// interactive (server) router and the Blazor client script.
/// </summary>
public sealed class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4,
            "<meta charset=\"utf-8\" /><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" /><base href=\"/\" />");
        // Interactive too, so head content set by interactive pages can update after the first
        // render.
        builder.OpenComponent<HeadOutlet>(5);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(6, "body");
        builder.OpenComponent<Routes>(7);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        // Placed after the router inside the body, so the markup the script attaches to is already
        // present.
        builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
