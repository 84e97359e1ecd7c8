/*
 * Renders the integrations page. On initialization it loads statuses and flow rows in parallel,
 * then draws a header with summary badges and a section of cards for each non-empty group.
 * _statuses doubles as the loaded flag: while it is null the page shows a loading indicator and
 * the summary stays empty. If loading throws, an error toast appears and every registered
 * integration gets a NeedsAttention placeholder, so the page still renders, with no flow rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.WebApp.Components.Features.Integrations;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services.Integrations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CalvoRia.WebApp.Components.Pages.Integrations;

/// <summary>
/// The one place an operator looks for everything that connects this engine
/// to the rest of the world.
/// </summary>
[Route("/integrations")]
[IntegrationsHub.InteractiveServerRenderMode]
public class IntegrationsHub : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private IntegrationFlowService FlowService { get; set; } = null!;
    [Inject] private IntegrationStatusService StatusService { get; set; } = null!;
    [Inject] private IIntegrationRegistry Registry { get; set; } = null!;

    /// <summary>
    /// Keyed by integration Id; null means initialization has not finished.
    /// </summary>
    private IReadOnlyDictionary<string, IntegrationStatus>? _statuses;
    /// <summary>
    /// Starts empty rather than null so rendering can look rows up without a null check; it stays
    /// empty if loading fails.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<IntegrationFlowRow>> _rows
        = new Dictionary<string, IReadOnlyList<IntegrationFlowRow>>();
    /// <summary>
    /// Captured once after loading and handed to every card, so all cards measure against the same
    /// instant.
    /// </summary>
    private DateTimeOffset _now;

    /// <summary>
    /// The groups shown on the page. A group with no integrations is left out.
    /// </summary>
    private IEnumerable<HubGroup> Groups =>
        new HubGroup[]
        {
            new HubGroup(
                "erp",
                IntegrationText.CategoryTitle(IntegrationCategory.Erp),
                "One is active at a time. Each keeps its own settings.",
                Registry.All.Where(i
                    => i.Category == IntegrationCategory.Erp && i.Stage != IntegrationStage.Planned).ToList()),
            new HubGroup(
                "services",
                IntegrationText.CategoryTitle(IntegrationCategory.Service),
                "Payment, messaging and compliance services.",
                Registry.All.Where(i
                    => i.Category == IntegrationCategory.Service && i.Stage != IntegrationStage.Planned).ToList()),
            new HubGroup(
                "planned",
                "Planned",
                "Shown so the roadmap is visible where it will land.",
                Registry.All.Where(i => i.Stage == IntegrationStage.Planned).ToList()),
        }.Where(g => g.Items.Count > 0);

    /// <summary>
    /// Counts loaded statuses whose state is any of the given ones, and returns 0 before loading;
    /// statuses Connected, ActiveErp and NeedsAttention give Count(Connected, ActiveErp) = 2.
    /// </summary>
    private int Count(params IntegrationState[] states) =>
        _statuses?.Values.Count(s => states.Contains(s.State)) ?? 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Integrations - CalvoRia")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-6 pb-8");

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", "Integrations");
        builder.AddComponentParameter(8, "Subtitle", "The systems this engine talks to, what moves between them, and when.");
        // BuildSummary draws the badges into the header's Actions slot, beside the title.
        builder.AddAttribute(9, "Actions", (RenderFragment)BuildSummary);
        builder.CloseComponent();

        // Blazor renders once while OnInitializedAsync is still awaiting, so this branch is what
        // the operator sees during the load.
        if (_statuses is null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "flex min-h-[300px] items-center justify-center");
            builder.OpenComponent<Loading>(32);
            builder.AddComponentParameter(33, "Label", "Checking integrations...");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Groups filters the registry again on each access: non-planned ERP items, non-planned
            // service items, then every planned item of any category, with empty groups dropped; a
            // non-planned item in any other category is not shown.
            foreach (var group in Groups)
            {
                builder.OpenElement(34, "section");
                builder.AddAttribute(35, "class", "space-y-3");
                // Gives test ids such as "integration-group-erp".
                builder.AddAttribute(36, "data-testid", "integration-group-" + group.Key);

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "flex flex-wrap items-baseline gap-x-3 gap-y-1");
                builder.OpenElement(39, "h2");
                builder.AddAttribute(40, "class", "text-base font-semibold text-text");
                builder.AddContent(41, group.Title);
                builder.CloseElement();
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "text-sm text-text-muted");
                builder.AddContent(45, group.Note);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "grid grid-cols-1 gap-4 md:grid-cols-2 xl:grid-cols-3");
                foreach (var integration in group.Items)
                {
                    builder.OpenComponent<IntegrationCard>(49);
                    builder.AddComponentParameter(50, "Integration", integration);
                    // The indexer needs a status for every listed integration; on failure, the
                    // placeholder map covers every registry entry.
                    builder.AddComponentParameter(51, "Status", _statuses[integration.Id]);
                    builder.AddComponentParameter(52, "Flows",
                        _rows.GetValueOrDefault(integration.Id) ?? Array.Empty<IntegrationFlowRow>());
                    builder.AddComponentParameter(53, "Now", _now);
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void BuildSummary(RenderTreeBuilder builder)
    {
        // Leaves the Actions slot empty during loading instead of showing zero counts.
        if (_statuses is null)
        {
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "flex flex-wrap gap-2");
        builder.AddAttribute(12, "data-testid", "integration-summary");

        builder.OpenComponent<Badge>(13);
        builder.AddComponentParameter(14, "Variant", Badge.BadgeVariant.Success);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
        {
            // An active ERP counts as connected alongside ordinary connections.
            content.AddContent(16, Count(IntegrationState.Connected, IntegrationState.ActiveErp));
            content.AddContent(17, " connected");
        }));
        builder.CloseComponent();

        // Counted once, outside the fragment, so the same number decides both whether the badge
        // appears and what it says.
        var attention = Count(IntegrationState.NeedsAttention);
        if (attention > 0)
        {
            builder.OpenComponent<Badge>(18);
            builder.AddComponentParameter(19, "Variant", Badge.BadgeVariant.Warning);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(21, attention);
                content.AddContent(22, " need");
                // Keeps the verb in agreement: 1 gives "1 needs attention", 3 gives "3 need
                // attention".
                content.AddContent(23, attention == 1 ? "s" : "");
                content.AddContent(24, " attention");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<Badge>(25);
        builder.AddComponentParameter(26, "Variant", Badge.BadgeVariant.Neutral);
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(28, Count(IntegrationState.ComingSoon, IntegrationState.Planned));
            content.AddContent(29, " planned");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only integrations that are built and have their module enabled are sent for flow
            // rows; of the ERP systems, only the active one is sent, while the status call takes
            // no such list.
            var visible = Registry.All
                .Where(i => i.IsBuilt
                            && Registry.IsModuleEnabled(i)
                            && (i.Category != IntegrationCategory.Erp || Registry.IsActiveErp(i)))
                .ToList();

            // Both calls start before either is awaited, so they run concurrently; a failure in
            // either surfaces from WhenAll into the catch.
            var statusTask = StatusService.GetAllAsync();
            var rowsTask = FlowService.GetRowsAsync(visible);

            await Task.WhenAll(statusTask, rowsTask);

            // The tasks have already completed here, so these awaits only unwrap their results.
            _statuses = await statusTask;
            _rows = await rowsTask;
            _now = Time.GetUtcNow();
        }
        catch (Exception ex)
        {
            Toast.Error($"Failed to load integrations: {ex.Message}");

            // Uses a case-insensitive key lookup; _rows keeps its empty default and _now keeps its
            // default value.
            _statuses = Registry.All.ToDictionary(
                i => i.Id,
                _ => new IntegrationStatus(
                    IntegrationState.NeedsAttention, "Unknown", "Its status could not be read."),
                StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Key feeds the section's test id; Title and Note form its heading line.
    /// </summary>
    private sealed record HubGroup(
        string Key,
        string Title,
        string Note,
        IReadOnlyList<IntegrationDescriptor> Items);

    /// <summary>
    /// Selects interactive server rendering for the page through an attribute on the class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
