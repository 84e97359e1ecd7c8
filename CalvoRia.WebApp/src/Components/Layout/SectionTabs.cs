using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace CalvoRia.WebApp.Components.Layout;

/// <summary>The pages of one area of the admin UI, as tabs.</summary>
public sealed record SectionNavigation(string Name, IReadOnlyList<(string Title, string Href)> Pages)
{
    /// <summary>
    /// Pages are rendered in list order, so this order is the tab order.
    /// </summary>
    public static SectionNavigation Monitoring { get; } = new("Monitoring",
        [("Status", "/status"), ("Dashboard", "/monitoring"), ("Payments", "/payments"), ("Integrations", "/integrations")]);

    public static SectionNavigation Configuration { get; } = new("Configuration",
        [("Schedules", "/schedules"), ("Doctor", "/configuration/doctor")]);
}

/// <summary>Renders a section's pages as links, the current one marked active.</summary>
public sealed class SectionTabs : ComponentBase
{
    [Parameter, EditorRequired] public SectionNavigation Section { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "section-tabs");
        builder.AddAttribute(2, "aria-label", Section.Name);
        foreach (var (title, href) in Section.Pages)
        {
            builder.OpenComponent<NavLink>(3);
            // With NavLinkMatch.All a tab is active only on an exact URL match. For example,
            // "/integrations/erp" does not mark the "/integrations" tab active.
            builder.AddComponentParameter(4, nameof(NavLink.Match), NavLinkMatch.All);
            builder.AddAttribute(5, "href", href);
            builder.AddAttribute(6, "class", "section-tab");
            builder.AddAttribute(7, nameof(NavLink.ChildContent), (RenderFragment)(b => b.AddContent(0, title)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
