using Microsoft.Extensions.Options;

namespace CalvoRia.ErpPlugin.Dalrofen;

/// <summary>
/// Represents the configuration settings for the Dalrofen ERP gRPC service provider.
/// </summary>
public class DalrofenConfig
{
    /// <summary>
    /// Gets or sets the gRPC service endpoint URL.
    /// </summary>
    public string GrpcServiceUrl { get; set; } = "https://localhost:7001";

    /// <summary>
    /// Gets or sets a value indicating whether to bypass SSL certificate validation for the gRPC client.
    /// </summary>
    public bool BypassSslValidation { get; set; }

    /// <summary>
    /// Gets or sets the API key for authentication with the Dalrofen gRPC service.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the timeout in seconds for Dalrofen gRPC (HTTP/2) calls.
    /// Defaults to 30 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets the number of retry attempts for transient outage and timeout
    /// failures. Defaults to 3.
    /// </summary>
    public int RetryAttempts { get; set; } = 3;

    /// <summary>
    /// Gets or sets the VAT calculation mode for UK regulated VAT handling.
    /// </summary>
    public VatCalculationMode VatMode { get; set; }

    /// <summary>
    /// Validates if the Dalrofen configuration is sufficient for core CashBook receipting operations.
    /// </summary>
    /// <returns>True if configuration has the minimum required settings for receipting; false otherwise.</returns>
    public bool IsValidForReceipting() =>
        !string.IsNullOrEmpty(GrpcServiceUrl) &&
        TimeoutSeconds > 0 &&
        RetryAttempts >= 0;

    /// <summary>
    /// Validates if the Dalrofen configuration is sufficient for Statement generation operations.
    /// </summary>
    /// <returns>True if configuration has the minimum required settings for Statement generation; false otherwise.</returns>
    public bool CanGenerateStatements() => IsValidForReceipting();

    /// <summary>
    /// Backward compatibility method. Use IsValidForReceipting() for clarity.
    /// </summary>
    public bool IsValidConfiguration() => IsValidForReceipting();

    /// <summary>
    /// Returns a list of required fields that are missing for Statement generation operations.
    /// </summary>
    /// <returns>List of missing required field names for Statement generation; empty if configuration is valid.</returns>
    public IEnumerable<string> GetMissingRequiredFields()
    {
        // Only the URL and timeout are checked here; ApiKey and VatMode are never reported as
        // missing.
        var missing = new List<string>();
        // Null and "" both count as missing, but a whitespace-only URL passes and is not listed.
        if (string.IsNullOrEmpty(GrpcServiceUrl))
            missing.Add(nameof(GrpcServiceUrl));
        // Zero is reported as well as negative values, matching the TimeoutSeconds > 0 test in
        // IsValidForReceipting.
        if (TimeoutSeconds <= 0)
            missing.Add(nameof(TimeoutSeconds));
        // A new list is built on every call. Empty means both checks passed.
        return missing;
    }

    /// <summary>
    /// Backward compatibility method. Use GetMissingRequiredFields() for clarity.
    /// </summary>
    public IEnumerable<string> GetMissingStatementFields() => GetMissingRequiredFields();
}
