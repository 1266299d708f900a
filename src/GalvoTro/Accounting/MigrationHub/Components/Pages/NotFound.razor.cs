/*
 * Renders a centered "page not found" screen with the brand mark at size 72 and one button that
 * takes the user back to the app's root path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GalvoTro.Accounting.MigrationHub.Components;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

[Route("/not-found")]
public class NotFound : ComponentBase
{
    [Inject] NavigationManager Nav { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "center-stage");
        __builder.OpenComponent<BrandMark>(2);
        __builder.AddComponentParameter(3, "Size", 72);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n    ");
        __builder.AddMarkupContent(5, "<h1 class=\"display-sm\">We could not find that page</h1>\n    ");
        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "class", "btn btn-primary");
        // NavigateTo without forceLoad routes inside the running app rather than reloading the
        // page.
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/")));
        __builder.AddContent(9, "Back to start");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
