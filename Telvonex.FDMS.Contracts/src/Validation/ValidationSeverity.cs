namespace Telvonex.FDMS.Contracts.Validation;

/// <summary>Severity of a single validation issue.</summary>
public enum ValidationSeverity
{
    /// <summary>FDMS will actively refuse the receipt, it must be corrected before submission.</summary>
    Error,

    /// <summary>The receipt may still submit, but FDMS may flag the receipt for manual review.</summary>
    Warning
}
