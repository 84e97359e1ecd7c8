using CalvoRia.WebApp.Components.Features.Integrations;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services.Features;
using CalvoRia.WebApp.Services.Integrations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Scheduling;

namespace CalvoRia.WebApp.Components.Pages.Integrations;

/// <summary>
/// One integration's page, <c>/integrations/{id}?tab=…</c> (<see cref="IntegrationRoutes"/>): its tabs show
/// the overview, what it supports, its flows, and the connection and settings panels its descriptor names.
/// "erp" is the alias of the running ERP.
/// </summary>
[Route("/integrations/{Id}")]
[IntegrationDetail.InteractiveServerRenderMode]
public sealed class IntegrationDetail : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private IntegrationFlowService FlowService { get; set; } = null!;
    [Inject] private IntegrationStatusService StatusService { get; set; } = null!;
    [Inject] private IIntegrationRegistry Registry { get; set; } = null!;

    [Parameter] public string Id { get; set; } = "";
    [SupplyParameterFromQuery(Name = "tab")] public string? Tab { get; set; }

    private IntegrationDescriptor? _integration;
    private IntegrationStatus? _status;
    private IReadOnlyList<IntegrationFlowRow> _rows = [];
    private DateTimeOffset _now;

    protected override async Task OnParametersSetAsync()
    {
        // "erp" in any casing resolves to the running ERP; any other id goes through Find. Either
        // can give null.
        var integration = string.Equals(Id, "erp", StringComparison.OrdinalIgnoreCase) ? Registry.ActiveErp : Registry.Find(Id);
        // A tab change re-runs this method with the same descriptor, so the early return skips
        // refetching once a status is held.
        if (ReferenceEquals(integration, _integration) && _status is not null) return;
        // This is assigned before the null check so an unknown id replaces the previous
        // integration and renders the empty state.
        _integration = integration;
        if (integration is null) return;
        try
        {
            // All statuses are fetched and this one is picked. A missing entry leaves the status
            // null, which shows a neutral badge.
            _status = (await StatusService.GetAllAsync()).GetValueOrDefault(integration.Id);
            // Flow rows are only fetched for built integrations; a missing entry gives an empty
            // list.
            _rows = integration.IsBuilt ? (await FlowService.GetRowsAsync([integration])).GetValueOrDefault(integration.Id) ?? [] : [];
        }
        catch (Exception ex)
        {
            Toast.Error($"Failed to load {integration.Name}: {ex.Message}");
            // After a failure the status is non-null, so a later parameter set for the same
            // integration returns early and does not retry.
            _status = new IntegrationStatus(IntegrationState.NeedsAttention, "Unknown", "Its status could not be read.");
        }
        // Relative run times are measured from this moment, not from each render.
        _now = Time.GetUtcNow();
    }

    /// <summary>The tabs this integration has content for; a requested tab it lacks shows the overview.</summary>
    private IEnumerable<(IntegrationTab Tab, string Title)> Tabs(IntegrationDescriptor i)
    {
        // Overview is always listed, so falling back to it is always valid.
        yield return (IntegrationTab.Overview, "Overview");
        if (i.Provides.Count > 0) yield return (IntegrationTab.Supports, "Supports");
        if (i.Flows.Count + i.PlannedFlows.Count > 0) yield return (IntegrationTab.DataFlows, "Data flows");
        if (i.ConnectionComponent is not null) yield return (IntegrationTab.Connection, "Connection");
        if (i.SettingsComponent is not null) yield return (IntegrationTab.Settings, "Settings");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_integration is not { } i)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, nameof(EmptyState.Title), $"No integration '{Id}'");
            builder.AddComponentParameter(2, nameof(EmptyState.Description), "See the Integrations page for the ones this engine has.");
            builder.CloseComponent();
            return;
        }

        var tabs = Tabs(i).ToList();
        var tab = IntegrationRoutes.ParseTab(Tab);
        // An unknown or missing tab, or one this integration lacks, shows the overview; e.g.
        // ?tab=settings with no SettingsComponent.
        if (tabs.All(t => t.Tab != tab)) tab = IntegrationTab.Overview;

        builder.OpenComponent<PageTitle>(3);
        builder.AddComponentParameter(4, nameof(PageTitle.ChildContent), (RenderFragment)(t => t.AddContent(0, $"{i.Name} - CalvoRia")));
        builder.CloseComponent();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "space-y-5 pb-8");
        builder.OpenComponent<PageHeader>(7);
        builder.AddComponentParameter(8, nameof(PageHeader.Title), i.Name);
        builder.AddComponentParameter(9, nameof(PageHeader.Subtitle), i.Kind);
        builder.AddComponentParameter(10, nameof(PageHeader.Actions), (RenderFragment)(b =>
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "data-testid", "integration-state");
            b.OpenComponent<Badge>(2);
            // A null status, or any other state, gets the neutral variant.
            b.AddComponentParameter(3, nameof(Badge.Variant), _status?.State switch
            {
                IntegrationState.Connected or IntegrationState.ActiveErp => Badge.BadgeVariant.Success,
                IntegrationState.Attention or IntegrationState.NeedsAttention => Badge.BadgeVariant.Warning,
                _ => Badge.BadgeVariant.Neutral,
            });
            b.AddComponentParameter(4, nameof(Badge.ChildContent), (RenderFragment)(c => c.AddContent(0, _status?.Label)));
            b.CloseComponent();
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(11, "nav");
        builder.AddAttribute(12, "class", "section-tabs");
        foreach (var (t, title) in tabs)
        {
            builder.OpenElement(13, "a");
            // These are plain links; the active tab is marked by comparing with the resolved tab,
            // not by NavLink.
            builder.AddAttribute(14, "href", IntegrationRoutes.Detail(i.Id, t));
            builder.AddAttribute(15, "class", t == tab ? "section-tab active" : "section-tab");
            builder.AddContent(16, title);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The tab builders number their frames from 0, so the region keeps them apart from the
        // sequences above.
        builder.OpenRegion(17);
        switch (tab)
        {
            case IntegrationTab.Supports: BuildSupports(builder, i); break;
            case IntegrationTab.DataFlows: BuildFlows(builder, i); break;
            // Connection survives only if Tabs listed it, which requires ConnectionComponent to be
            // set. The same holds for Settings.
            case IntegrationTab.Connection: Panel(builder, i.ConnectionComponent!, i); break;
            case IntegrationTab.Settings: Panel(builder, i.SettingsComponent!, i); break;
            default: BuildOverview(builder, i); break;
        }
        builder.CloseRegion();
        builder.CloseElement();
    }

    private void BuildOverview(RenderTreeBuilder builder, IntegrationDescriptor i)
    {
        builder.OpenElement(0, "p");
        builder.AddContent(1, i.Description);
        builder.CloseElement();
        // Attention takes precedence over Hint; only one note is shown.
        if (_status is { } s && (s.Attention ?? s.Hint) is { } note)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "class", "text-warning");
            builder.AddContent(4, note);
            builder.CloseElement();
        }
        if (i.OverviewComponent is { } overview)
        {
            // The overview panel shows the facts itself.
            Panel(builder, overview, i);
            return;
        }
        builder.OpenElement(5, "dl");
        foreach (var fact in _status?.Facts ?? [])
        {
            builder.OpenElement(6, "dt");
            builder.AddContent(7, fact.Label);
            builder.CloseElement();
            builder.OpenElement(8, "dd");
            builder.AddContent(9, fact.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void BuildSupports(RenderTreeBuilder builder, IntegrationDescriptor i)
    {
        builder.OpenElement(0, "ul");
        foreach (var p in i.Provides)
        {
            builder.OpenElement(1, "li");
            builder.AddContent(2, $"{CapabilityText.Lower(p.Capability)}: {p.How} ({(p.Condition == ProvisionCondition.WhenActiveErp ? "while it is the active ERP" : "once connected")})");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildFlows(RenderTreeBuilder builder, IntegrationDescriptor i)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "data-testid", "integration-flows");
        foreach (var flow in i.Flows)
        {
            // Rows are matched to flows by JobId; a flow with no row reads "not scheduled here".
            var row = _rows.FirstOrDefault(r => r.Flow.JobId == flow.JobId)?.Row;
            builder.OpenElement(2, "li");
            builder.AddContent(3, $"{(flow.Direction == FlowDirection.IntoEngine ? "In" : "Out")} · {flow.Name} · ");
            builder.AddContent(4, row is null ? "not scheduled here" : row.Sentence);
            if (row?.NextRun is { } next) builder.AddContent(5, $" · next {RunTimeText.Relative(next, _now)}");
            if (row?.LastRun is { } last) builder.AddContent(6, $" · last {RunTimeText.Relative(last, _now)}");
            builder.CloseElement();
        }
        foreach (var planned in i.PlannedFlows)
        {
            builder.OpenElement(7, "li");
            // An event trigger is shown in place of the cron description when one is set.
            builder.AddContent(8, $"Planned · {planned.Name} · {planned.Description} · {planned.EventTrigger ?? ScheduleCron.Describe(planned.CronExpression)}");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The Integration parameter is set by name, so the given type must declare it; Blazor throws
    /// for an unknown parameter.
    /// </summary>
    private static void Panel(RenderTreeBuilder builder, Type panel, IntegrationDescriptor i)
    {
        builder.OpenComponent(10, panel);
        builder.AddComponentParameter(11, nameof(IntegrationPanel.Integration), i);
        builder.CloseComponent();
    }

    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
