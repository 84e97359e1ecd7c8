namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>Auto: SDK resolves counter mismatch via sync loop. Manual: consumer decides (legacy conformance).</summary>
public enum FiscalDayReconciliationMode
{
    /// <summary>
    /// Auto lets the SDK resolve counter mismatches itself; Manual leaves the decision to the
    /// consumer.
    /// </summary>
    Auto,
    Manual
}
