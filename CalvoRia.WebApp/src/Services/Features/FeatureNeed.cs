namespace CalvoRia.WebApp.Services.Features;

/// <summary>
/// What a feature needs from the licence it runs under.
/// </summary>
/// <param name="Capability">The capability the feature relies on.</param>
/// <param name="Required">Whether the need is required rather than optional.</param>
/// <param name="WhenMissing">
/// The warning to show when this need is <i>not</i> met — the operator-facing sentence that
/// tells them what to do about it.
/// </param>
public sealed record FeatureNeed(Capability Capability, bool Required, string? WhenMissing = null)
{
    /// <summary>A need the feature cannot do without.</summary>
    public static FeatureNeed Requires(Capability capability) => new(capability, true);

    /// <summary>A need the feature can run without, with an optional warning for when it is missing.</summary>
    public static FeatureNeed Optional(Capability capability, string? whenMissing = null) =>
        new(capability, false, whenMissing);
}
