namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Thrown by an <c>IErpService</c> implementation when the underlying transport
/// to Soltevik's <c>/sage/data</c> fails for a reason that retrying won't fix
/// (DNS, missing API key, the operator is offline, etc.). The manager flags
/// the SolutionSync config inactive on first occurrence so the scheduler stops
/// firing new jobs; the operator can re-enable from the Settings page once the
/// underlying problem is resolved.
/// </summary>
public sealed class SoltevikUnreachableException : Exception
{
    /// <summary>Short reason code, e.g. "DnsNotFound", "ApiKeyMissing".</summary>
    public string Cause { get; }

    /// <summary>
    /// Cause is stored as given with no null or empty check; innerException may be null when
    /// nothing underlying is wrapped.
    /// </summary>
    public SoltevikUnreachableException(string message, string cause, Exception? innerException = null)
        : base(message, innerException)
    {
        Cause = cause;
    }
}
