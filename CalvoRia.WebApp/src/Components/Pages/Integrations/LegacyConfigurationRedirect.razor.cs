/*
 * Answers old configuration and fiscal-device URLs by navigating straight to the integration route
 * that IntegrationRoutes maps them to, or to the hub when there is no mapping.
 */
using CalvoRia.WebApp.Services.Integrations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CalvoRia.WebApp.Components.Pages.Integrations;

/// <summary>
/// Keeps old links working. Each old URL lands on the integration it
/// configured, so nothing an operator bookmarked or was sent is dead.
/// </summary>
[Route("/configuration/soltevik")]
[Route("/configuration/fdms")]
[Route("/configuration/erp")]
[Route("/configuration/sage-bridge")]
[Route("/configuration/e-invoicing")]
[Route("/configuration/distribution")]
[Route("/fiscal/device")]
public class LegacyConfigurationRedirect : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private string _target = "/integrations";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "text-sm text-text-muted");
        builder.AddContent(2, "This page moved to ");
        builder.OpenElement(3, "a");
        builder.AddAttribute(4, "class", "font-medium underline");
        // Gives a manual link to the same target in case the navigation has not taken effect yet.
        builder.AddAttribute(5, "href", _target);
        builder.AddContent(6, "Integrations");
        builder.CloseElement();
        builder.AddContent(7, ".");
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Looks up the path relative to the app base, such as "configuration/fdms"; a null result
        // falls back to the hub.
        _target = IntegrationRoutes.RedirectFor(Navigation.ToBaseRelativePath(Navigation.Uri))
                  ?? "/integrations";

        // replace: true swaps out the history entry, so Back does not land on the old URL and
        // redirect again.
        Navigation.NavigateTo(_target, forceLoad: false, replace: true);
    }
}
