namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Result of comparing local receipt counts against the server's record.
/// </summary>
/// <param name="IsInSync">True if local and server counts match.</param>
/// <param name="LocalCount">Total receipts recorded locally.</param>
/// <param name="ServerCount">Total receipts recorded by the server.</param>
/// <param name="Discrepancy">Difference between the local and server counts.</param>
/// <param name="Status">High-level reconciliation status.</param>
public sealed record ReconciliationResult(
    bool IsInSync,
    int LocalCount,
    int ServerCount,
    int Discrepancy,
    ReconciliationStatus Status);
