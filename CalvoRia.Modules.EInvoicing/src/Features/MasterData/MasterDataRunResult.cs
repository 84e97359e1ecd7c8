/*
 * Carries one master-data run's push outcomes and notes, printable as a single line.
 */
namespace CalvoRia.Modules.EInvoicing.Features.MasterData;

public sealed record MasterDataRunResult(IReadOnlyList<PushOutcome> Outcomes, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Outcomes come before notes; if both lists are empty, the result is an empty string.
    /// </summary>
    public override string ToString() => string.Join("; ", Outcomes.Select(o => o.ToString()).Concat(Notes));
}
