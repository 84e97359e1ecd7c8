using System.Collections.Generic;
using System.Linq;
using CalvoRia.WebApp.Services.Integrations;

namespace CalvoRia.WebApp.Services.Features;

/// <summary>One requirement, resolved — what covers it, and how to clear it.</summary>
public sealed record NeedResolution(
    FeatureNeed Need,
    NeedCoverage Coverage,
    IntegrationDescriptor? By,
    string? Note,
    IntegrationDescriptor? SetUp)
{
    /// <summary>
    /// Met depends on the declaration order of NeedCoverage: every value at or below Assumed counts
    /// as met, so reordering its members changes which needs pass.
    /// </summary>
    public bool Met => Coverage <= NeedCoverage.Assumed;
}

/// <summary>
/// One feature, resolved: what its switch says, its state, its requirements,
/// and what it would take to turn on.
/// </summary>
public sealed record FeatureResolution(
    FeatureDescriptor Feature,
    FeatureSwitch Switch,
    FeatureState State,
    IReadOnlyList<NeedResolution> Needs,
    IReadOnlyList<string> Warnings)
{
    /// <summary>The required needs the business has not met.</summary>
    public IReadOnlyList<NeedResolution> MissingRequired =>
        Needs.Where(n => n.Need.Required && !n.Met).ToList();

    /// <summary>
    /// This reflects the configured switch value, even while a restart is pending.
    /// </summary>
    public bool IsOn => Switch.Configured;
    /// <summary>
    /// Only required needs block turning on; unmet optional needs do not, and a pending restart
    /// blocks it.
    /// </summary>
    public bool CanTurnOn => !Switch.Configured && !Switch.PendingRestart && MissingRequired.Count == 0;
    /// <summary>
    /// Turning off ignores unmet needs; only a pending restart blocks it.
    /// </summary>
    public bool CanTurnOff => Switch.Configured && !Switch.PendingRestart;

    /// <summary>The first integration whose wizard clears a missing
    /// requirement, if any.</summary>
    public IntegrationDescriptor? SetUpTarget =>
        MissingRequired.Select(n => n.SetUp).FirstOrDefault(s => s is not null);

    /// <summary>The requirement for one capability, if the feature has one.</summary>
    public NeedResolution? For(Capability capability) =>
        Needs.FirstOrDefault(n => n.Need.Capability == capability);
}
