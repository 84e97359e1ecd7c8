namespace CalvoRia.WebApp.Services.Features;

using CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// One thing the server can be asked to do — its name, what it means, what it needs, and
/// what it reaches: its pages, its dashboard panel and the jobs it runs.
/// </summary>
public sealed record FeatureDescriptor
{
    /// <summary>
    /// Stable key this feature is known by; its settings, job registration and dashboard
    /// panel are keyed on it.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>The name an operator is shown.</summary>
    public required string Name { get; init; }

    /// <summary>The page's lead sentence — what the operator is turning on or off.</summary>
    public required string What { get; init; }

    /// <summary>
    /// A single emoji or glyph shown on the feature's card and in its "Contents" nav.
    /// </summary>
    public required string Icon { get; init; }

    /// <summary>The key of the switch that turns this feature on or off.</summary>
    public required string SwitchKey { get; init; }

    /// <summary>
    /// Whether this feature is on for an install whose switch has never been set.
    /// </summary>
    public required bool OnByDefault { get; init; }

    /// <summary>
    /// Which module this feature ships in; null when it is in the core build.
    /// </summary>
    public string? ModuleName { get; init; }

    /// <summary>The licence capabilities this feature relies on.</summary>
    public IReadOnlyList<FeatureNeed> Needs { get; init; } = System.Array.Empty<FeatureNeed>();

    /// <summary>
    /// The server's configurable settings this feature owns.
    /// </summary>
    public IReadOnlyList<string> Owns { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The web pages this feature lives on.
    /// </summary>
    public IReadOnlyList<FeaturePage> Pages { get; init; } = System.Array.Empty<FeaturePage>();

    /// <summary>
    /// The dashboard panel that reports this feature's activity. Null on a feature with no
    /// such surface. See <see cref="DashboardPanelWhenOff"/>.
    /// </summary>
    public System.Type? DashboardPanel { get; init; }

    /// <summary>
    /// Whether <see cref="DashboardPanel"/> still renders while this feature's
    /// <see cref="SwitchKey"/> is off.
    /// </summary>
    public bool DashboardPanelWhenOff { get; init; }

    /// <summary>
    /// The jobs this feature runs — the same <c>IntegrationFlow</c> records the Integrations
    /// page renders its cards from.
    /// </summary>
    public IReadOnlyList<IntegrationFlow> Jobs { get; init; } = System.Array.Empty<IntegrationFlow>();

    /// <summary>What an install with this feature on (and its needs present on this install and wired) has.</summary>
    public required string GoesOut { get; init; }

    /// <summary>
    /// What an operator switching it off gets.
    /// </summary>
    public required string WhenOff { get; init; }

    /// <summary>How switching it off is meant to take effect — what the page says about the gap between setting it and it applying.</summary>
    public required string TakesEffect { get; init; }

    /// <summary>
    /// Whether this feature sits on the money path.
    /// </summary>
    public bool MoneyPath { get; init; }

    /// <summary>Where this feature lives on the audit page.</summary>
    public string Href => FeatureRoutes.Card(Id);
}

/// <summary>
/// A feature's declared reach into the web's pages.
/// </summary>
/// <param name="Path">The page's route.</param>
/// <param name="Title">The name the page's links carry.</param>
/// <param name="NeedsFeatureServices">Whether this page drives the feature rather than operating beside it.</param>
/// <param name="NavIcon">The icon class shown on the page's nav entry; null where the page has none.</param>
public sealed record FeaturePage(string Path, string Title, bool NeedsFeatureServices, string? NavIcon = null)
{
    /// <summary>
    /// Whether this page carries a nav icon at all.
    /// </summary>
    public bool InNav => NavIcon != null;
}
