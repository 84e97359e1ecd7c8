namespace Telvonex.FDMS.Contracts.Results;

/// <summary>Internal classification for receipt preflight issues (error, warning, or none).</summary>
public enum ReceiptValidationSeverity
{
    /// <summary>
    /// Blocking stops the receipt; Warning lets it continue while still reporting the issue.
    /// </summary>
    None,
    Warning,
    Blocking
}
