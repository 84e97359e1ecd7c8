using CalvoRia.WebApp.Services.Features;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// One integration's place in the catalogue: what it is, what it's built from, and the
/// Features it introduces.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="IntegrationDescriptor.Stage"/> is authored truth about how far the work has
/// progressed. <see cref="IntegrationDescriptor.Provides"/> lists which Features this
/// integration introduces, and at what availability.
/// </para>
/// <para>
/// <see cref="IntegrationDescriptor.IsBuilt"/> is derived, never assigned: it is true when the
/// integration's <see cref="IntegrationDescriptor.Stage"/> is <see cref="IntegrationStage.Live"/>.
/// </para>
/// </remarks>
public sealed record IntegrationDescriptor
{
    /// <summary>Stable catalogue id.</summary>
    public required string Id { get; init; }

    /// <summary>Display name.</summary>
    public required string Name { get; init; }

    /// <summary>Coarse grouping - see <see cref="IntegrationCategory"/>.</summary>
    public required IntegrationCategory Category { get; init; }

    /// <summary>
    /// The "this module is a …" label shown on the index card
    /// (e.g. "ERP provider", "Data platform").
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>One-line role description shown on the card.</summary>
    public required string Description { get; init; }

    /// <summary>How far the work has actually progressed - see <see cref="IntegrationStage"/>.</summary>
    public IntegrationStage Stage { get; init; }

    /// <summary>Bi-icon name (no full class, e.g. "bi-diagram-3-fill").</summary>
    public required string Icon { get; init; }

    /// <summary>Sort order within the nav tree (lower first).</summary>
    public required int NavOrder { get; init; }

    /// <summary>
    /// Name of the Module's assembly, when one exists; null otherwise.
    /// </summary>
    public string? ModuleName { get; init; }

    /// <summary>
    /// The provider value this integration is selected by, when it is a pluggable
    /// provider/connector; null otherwise.
    /// </summary>
    public string? ErpProvider { get; init; }

    /// <summary>
    /// Every flow this integration owns, in the order they should be displayed.
    /// </summary>
    public IReadOnlyList<IntegrationFlow> Flows { get; init; } = [];

    /// <summary>
    /// The Features this integration introduces, and at what availability
    /// (see <see cref="CapabilityProvision"/>).
    /// </summary>
    public IReadOnlyList<CapabilityProvision> Provides { get; init; } = [];

    /// <summary>
    /// Flows/connections the integration is named to have but that don't exist yet.
    /// Separate from <see cref="Flows"/>, which holds only existing jobs.
    /// </summary>
    public IReadOnlyList<PlannedFlow> PlannedFlows { get; init; } = [];

    /// <summary>
    /// Every settings category an integration's configuration touches.
    /// </summary>
    public IReadOnlyList<string> SettingsCategories { get; init; } = [];

    /// <summary>
    /// Health check names an integration's detail page surfaces as its live status.
    /// </summary>
    public IReadOnlyList<string> HealthChecks { get; init; } = [];

    /// <summary>
    /// The component type this integration's detail page uses for its Overview slot -
    /// <c>null</c> keeps the default.
    /// </summary>
    public Type? OverviewComponent { get; init; }

    /// <summary>
    /// The component type rendered in place of the default connection panel -
    /// <c>null</c> keeps the default.
    /// </summary>
    public Type? ConnectionComponent { get; init; }

    /// <summary>
    /// The component type rendered in place of the default settings panel -
    /// <c>null</c> keeps the default.
    /// </summary>
    public Type? SettingsComponent { get; init; }

    /// <summary>
    /// <see cref="Id"/> of an older integration this one stands in for, when there is one.
    /// </summary>
    public string? Replaces { get; init; }

    /// <summary>
    /// The work item id for an unbuilt connector's open delivery item, when there is one.
    /// </summary>
    public string? WorkItem { get; init; }

    /// <summary>
    /// Whether the integration is built - true when its <see cref="Stage"/> is
    /// <see cref="IntegrationStage.Live"/>.
    /// </summary>
    public bool IsBuilt => Stage == IntegrationStage.Live;

    /// <summary>
    /// Whether this integration is not yet live - the one definition the card badge and the
    /// detail page's "Planned" chip both read.
    /// </summary>
    public bool Planned => Stage != IntegrationStage.Live;

    /// <summary>
    /// Whether this integration is shown in the nav: every integration except those at the
    /// <see cref="IntegrationStage.Planned"/> stage.
    /// </summary>
    public bool ShowInNav => Stage != IntegrationStage.Planned;

    /// <summary>
    /// The job ids this integration is made of - <see cref="Flows"/>'s ids, in order.
    /// </summary>
    public IReadOnlyList<string> FlowJobIds => Flows.Select(f => f.JobId).ToList();

    /// <summary>
    /// The <see cref="Provides"/> entry for <paramref name="capability"/>, or null when absent.
    /// </summary>
    public CapabilityProvision? Provision(Capability capability) =>
        Provides.FirstOrDefault(p => p.Capability == capability);

    /// <summary>
    /// The detail page this integration's card links to - <see cref="IntegrationRoutes.Detail"/>
    /// for its <see cref="Id"/>.
    /// </summary>
    public string Href => IntegrationRoutes.Detail(Id);
}
