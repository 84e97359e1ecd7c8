namespace Telvonex.SagePastel.Bridge.Web;

/// <summary>The whole diagnosis: whether the bridge is ready, and — when it is not — the list of
/// things that need doing, problems first.</summary>
/// <remarks>"Concerns", not "findings": what is not ready is a list of things to do.</remarks>
public sealed record BridgeVerdict(string Headline, IReadOnlyList<BridgeConcern> Concerns)
{
    /// <summary>There is nothing to do.</summary>
    public bool AllWell => Concerns.Count == 0;

    /// <summary>The bridge will not do its job. A warning never means this.</summary>
    public bool HasProblem => Concerns.Any(c => c.Level == ConcernLevel.Problem);
}
