using System;
using System.Collections.Generic;
using System.Linq;
using CalvoRia.WebApp.Services.Integrations;

namespace CalvoRia.WebApp.Services.Features;

/// <summary>
/// The immutable world a feature is resolved against: the feature
/// descriptors, their switches and the integrations' supplies. The resolver
/// itself stays a pure function and is testable with built inputs.
/// </summary>
public sealed record FeatureFacts(
    IReadOnlyList<FeatureDescriptor> Features,
    IReadOnlyDictionary<string, FeatureSwitch> Switches,
    IReadOnlyList<IntegrationSupply> Integrations)
{
    /// <summary>A feature's switch; unset counts as its default.</summary>
    public FeatureSwitch Switch(FeatureDescriptor feature) =>
        Switches.TryGetValue(feature.Id, out var s) ? s : new FeatureSwitch(feature.OnByDefault, feature.OnByDefault);

    /// <summary>The supply of an integration, looked up by id.</summary>
    public IntegrationSupply Supply(string integrationId) =>
        Integrations.FirstOrDefault(i => string.Equals(i.Integration.Id, integrationId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The feature an integration is the building block of.</summary>
    public FeatureDescriptor? OwnerOf(IntegrationDescriptor integration) =>
        Features.FirstOrDefault(f => f.Owns.Contains(integration.Id, StringComparer.OrdinalIgnoreCase));

    /// <summary>Which financial system is running; <c>null</c> when no
    /// integration is the running ERP.</summary>
    public IntegrationDescriptor? RunningErp =>
        Integrations.FirstOrDefault(i => i.IsRunningErp)?.Integration;
}
