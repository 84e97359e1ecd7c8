using CalvoRia.WebApp.Services.Integrations;

namespace CalvoRia.WebApp.Services.Features;

/// <summary>
/// One change to what a feature gets from the integrations, told as a
/// sentence for the user.
/// </summary>
public sealed record FeatureChange(
    FeatureDescriptor Feature,
    FeatureChangeKind Kind,
    IReadOnlyList<Capability> Lost,
    IReadOnlyList<IntegrationDescriptor> NowBy)
{
    /// <summary>
    /// The sentence describing this change.
    /// </summary>
    /// <param name="situation">
    /// What must be true for the capability to be lost.
    /// </param>
    public string Sentence(string situation) => Kind switch
    {
        FeatureChangeKind.WouldStop
            => $"{Feature.Name} would stop: {situation}, " +
               $"nothing provides its {CapabilityList(Lost)}.",

        FeatureChangeKind.LosesOptional
            => $"{Feature.Name} keeps running without {CapabilityList(Lost)}: {situation}, " +
               $"nothing provides it.",

        FeatureChangeKind.Moves
            => $"{Feature.Name} keeps running, through {string.Join(" and ", NowBy.Select(i => i.Name))}.",

        FeatureChangeKind.GetsWhatItNeeds
            => $"{Feature.Name} gets the {CapabilityList(Lost).Replace(" or ", " and ")} " +
               $"it is missing, from {string.Join(" and ", NowBy.Select(i => i.Name))}.",

        _ => throw new InvalidOperationException($"Unhandled {nameof(FeatureChangeKind)}: {Kind}"),
    };

    /// <summary>
    /// The named capabilities as prose, joined with "or".
    /// </summary>
    private static string CapabilityList(IReadOnlyList<Capability> capabilities)
        => string.Join(" or ", capabilities.Select(CapabilityText.Lower));
}
