namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// Classifies ZIMRA error codes by their prefix (DEV, FISC, RCPT, FILE, CERT); a code the server marks as a
/// temporary condition is retryable.
/// </summary>
public static class ZimraErrorCodes
{
    private static readonly HashSet<string> TransientCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SERVER_BUSY", "SERVICE_UNAVAILABLE", "TIMEOUT", "TOO_MANY_REQUESTS"
    };

    public static bool IsTransientCode(string? code) => code is not null && TransientCodes.Contains(code);

    public static (ErrorCategory Category, bool Retryable) Classify(string code)
    {
        if (IsTransientCode(code)) return (ErrorCategory.Network, true);
        var upper = code.ToUpperInvariant();
        return upper switch
        {
            _ when upper.StartsWith("DEV") => (ErrorCategory.Device, false),
            _ when upper.StartsWith("FISC") => (ErrorCategory.FiscalDay, false),
            _ when upper.StartsWith("RCPT") || upper.StartsWith("FILE") => (ErrorCategory.Receipt, false),
            _ when upper.StartsWith("CERT") => (ErrorCategory.Certificate, false),
            _ => (ErrorCategory.Api, false)
        };
    }
}
