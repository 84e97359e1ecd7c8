/*
 * Renders the dashboard's automations section from the feature catalog. It keeps only features
 * whose switch, read through FeatureService.ReadSwitch with the injected configuration and module
 * registry, reports Running. BuildRenderTree writes the header and a Grid, then passes the Grid
 * the RenderTiles fragment, which emits one link tile per running feature. Both methods read the
 * Running property, which filters the catalog again on every access.
 */
using System.Collections.Generic;
using System.Linq;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.WebApp.Services.Features;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.WebApp.Components.Features.FeatureSwitches;

/// <summary>
/// The Dashboard's "Automations" section. It lists every automated function
/// whose effective switch is Running. The tiles sit in a grid of one, two or
/// three columns. Each tile links to the feature's first nav page, or to its
/// own href if it has none. A tile shows the feature's icon and name, an "On"
/// pill and its <c>What</c> sentence. Nothing is rendered when no feature is
/// running.
/// </summary>
public class AutomationDashboardRow : ComponentBase
{
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private IModuleRegistry ModuleRegistry { get; set; } = null!;
    [Inject] private IFeatureCatalog FeatureCatalog { get; set; } = null!;

    /// <summary>
    /// Not cached: each read walks every catalog entry and reads its switch again. ToList turns the
    /// result into a concrete list, so Count and the later loop work on a list.
    /// </summary>
    private IReadOnlyList<FeatureDescriptor> Running =>
        FeatureCatalog.All
            .Where(f => FeatureService.ReadSwitch(f, Configuration, ModuleRegistry).Running)
            .ToList();

    /// <summary>
    /// Picks the Path of the first page flagged InNav. If no page is flagged, or that page's Path
    /// is null, the ?. and ?? chain falls back to feature.Href. For pages [A (InNav false), B
    /// (InNav true, Path "/b")] the result is "/b".
    /// </summary>
    private static string HrefOf(FeatureDescriptor feature) =>
        feature.Pages.FirstOrDefault(p => p.InNav)?.Path ?? feature.Href;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no running feature the method returns before opening any element, so the component
        // renders nothing.
        if (Running.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "space-y-3");
        builder.AddAttribute(2, "data-testid", "dashboard-automations");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex flex-wrap items-baseline justify-between gap-3");
        builder.AddMarkupContent(5, "<h2 class=\"text-base font-semibold text-text\">Automations</h2>");
        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "class", "text-sm font-medium text-accent hover:underline");
        builder.AddAttribute(8, "href", "/features");
        builder.AddContent(9, "All automations");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<Grid>(10);
        builder.AddComponentParameter(11, "Columns", 1);
        builder.AddComponentParameter(12, "ColumnsMd", (int?)2);
        builder.AddComponentParameter(13, "ColumnsXl", (int?)3);
        builder.AddComponentParameter(14, "Gap", Grid.GridGap.Md);
        // RenderTiles runs when the Grid renders this child content, using its own builder, so its
        // sequence numbers restart at 0.
        builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderTiles);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderTiles(RenderTreeBuilder builder)
    {
        // Every iteration reuses the same sequence numbers because they mark positions in this
        // code, not individual tiles. With no key set, the diff matches tiles by their order.
        foreach (var feature in Running)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", HrefOf(feature));
            builder.AddAttribute(2, "data-testid", "dashboard-automation-" + feature.Id);
            builder.AddAttribute(3, "class", "flex flex-col gap-2 rounded-lg border border-border bg-surface-raised p-3 transition-colors hover:bg-surface-sunken/50");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "flex items-start justify-between gap-3");

            builder.OpenElement(6, "div");
            // min-w-0 lets this flex child shrink below its content width, which the truncate
            // class on the name needs in order to clip long names.
            builder.AddAttribute(7, "class", "flex min-w-0 items-center gap-3");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "inline-flex h-9 w-9 shrink-0 items-center justify-center rounded-md bg-surface-sunken text-text-muted");
            builder.OpenComponent<Icon>(10);
            builder.AddComponentParameter(11, "Name", feature.Icon);
            builder.AddComponentParameter(12, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "truncate text-sm font-medium text-text");
            builder.AddContent(15, feature.Name);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<Badge>(16);
            builder.AddComponentParameter(17, "Variant", Badge.BadgeVariant.Success);
            builder.AddComponentParameter(18, "Size", Badge.BadgeSize.Sm);
            // The badge text is a nested fragment with its own builder, so its sequence starts
            // again at 0.
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, "On")));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "truncate text-xs text-text-muted");
            builder.AddContent(22, feature.What);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
