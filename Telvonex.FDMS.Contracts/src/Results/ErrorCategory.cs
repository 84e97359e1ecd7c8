namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// Categories driving the actionable error experience and offline-queue eligibility.
/// </summary>
public enum ErrorCategory
{
    /// <summary>
    /// The category determines the error experience and whether a failed receipt is eligible for
    /// the offline queue.
    /// </summary>
    Validation,
    Network,
    Api,
    Certificate,
    Device,
    FiscalDay,
    Receipt,
    Config,
    Concurrency,
    Unexpected
}
