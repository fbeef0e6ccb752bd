/*
 * Routes each URL to the routable component found in the assembly that holds App, rendering the
 * match through RouteView with its route data. Only the Found fragment is set here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Kebab.DalnoLor.Components;

/// <summary>Routes to the pages of this assembly (the [Route] components under Components/Pages).</summary>
public sealed class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        // The router scans this assembly for components carrying a route attribute.
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(App).Assembly);
        builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => page =>
        {
            // RouteView creates the matched page component and passes it the parameters taken from
            // the URL.
            page.OpenComponent<RouteView>(0);
            page.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
