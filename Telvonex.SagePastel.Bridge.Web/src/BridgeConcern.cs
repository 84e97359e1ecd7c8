namespace Telvonex.SagePastel.Bridge.Web;

/// <summary>One observation of the gathered state — and, when <see cref="Level"/> is a
/// <see cref="ConcernLevel.Problem"/>, also the remedy for it.</summary>
public sealed record BridgeConcern(
    ConcernLevel Level,
    string Summary,
    ConcernFix? Fix = null,
    IReadOnlyList<string>? Details = null);
