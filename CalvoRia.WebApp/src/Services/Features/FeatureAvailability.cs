using CalvoRia.WebApp.Services.Integrations;
using Telvonex.Axiom.Components.Layout;

namespace CalvoRia.WebApp.Services.Features;

/// <summary>Works out whether a feature's needs are met by the integrations in play, and its resulting state.</summary>
public static class FeatureAvailability
{
    public static FeatureResolution Resolve(FeatureDescriptor feature, FeatureFacts facts)
    {
        var needs = feature.Needs.Select(need => ResolveNeed(need, facts)).ToList();
        var sw = facts.Switch(feature);
        var missingRequired = needs.Any(n => n.Need.Required && !n.Met);
        var state = sw.PendingRestart
            ? sw.Configured ? FeatureState.OnAfterRestart : FeatureState.OffAfterRestart
            : sw.Configured
                ? missingRequired ? FeatureState.OnMissingNeeds : FeatureState.On
                : missingRequired ? FeatureState.MissingNeeds : FeatureState.Available;
        var warnings = needs.Where(n => !n.Need.Required && !n.Met && n.Need.WhenMissing is not null).Select(n => n.Need.WhenMissing!).ToList();
        return new FeatureResolution(feature, sw, state, needs, warnings);
    }

    private static NeedResolution ResolveNeed(FeatureNeed need, FeatureFacts facts)
    {
        var suppliers = facts.Integrations
            .Where(s => s.Integration.Provision(need.Capability) is not null && !s.Integration.Planned)
            .ToList();
        var live = suppliers.FirstOrDefault(s => Holds(s, s.Integration.Provision(need.Capability)!));
        if (live is not null)
            return new NeedResolution(need, NeedCoverage.Provided, live.Integration, live.Integration.Provision(need.Capability)!.How, null);
        if (suppliers.FirstOrDefault() is { } candidate)
            return new NeedResolution(need, NeedCoverage.NotSetUp, null, $"{candidate.Integration.Name} can provide it once set up.", candidate.Integration);
        return new NeedResolution(need, NeedCoverage.Missing, null, "No integration provides it.", null);
    }

    private static bool Holds(IntegrationSupply supply, CapabilityProvision provision) => provision.Condition switch
    {
        ProvisionCondition.WhenActiveErp => supply.IsRunningErp,
        _ => supply.Status.State is IntegrationState.Connected or IntegrationState.ActiveErp or IntegrationState.Attention,
    };
}

/// <summary>The words and marks the feature cards show.</summary>
public static class FeatureText
{
    public static Badge.BadgeVariant Variant(FeatureState state) => state switch
    {
        FeatureState.On => Badge.BadgeVariant.Success,
        FeatureState.Available => Badge.BadgeVariant.Default,
        FeatureState.OnAfterRestart or FeatureState.OffAfterRestart => Badge.BadgeVariant.Info,
        _ => Badge.BadgeVariant.Warning,
    };

    public static string Label(FeatureResolution feature) => feature.State switch
    {
        FeatureState.On => "On",
        FeatureState.Available => "Off",
        FeatureState.MissingNeeds => "Needs set-up",
        FeatureState.OnMissingNeeds => "On, missing what it needs",
        FeatureState.OnAfterRestart => "On after restart",
        FeatureState.OffAfterRestart => "Off after restart",
        _ => feature.State.ToString(),
    };

    public static string Mark(NeedResolution need) => need.Met ? "✓" : need.Need.Required ? "✗" : "–";

    public static string MarkClass(NeedResolution need) => need.Met ? "text-success" : need.Need.Required ? "text-danger" : "text-text-muted";

    public static string NeedName(FeatureNeed need) => CapabilityText.Lower(need.Capability) + (need.Required ? "" : " (optional)");

    public static string ByText(NeedResolution need) => need.By is { } by ? $"by {by.Name}" : need.SetUp is { } setUp ? $"set up {setUp.Name}" : "";
}
