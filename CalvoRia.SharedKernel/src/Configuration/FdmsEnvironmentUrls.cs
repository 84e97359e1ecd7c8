/*
 * Maps each FdmsEnvironment value to a fixed API base URL and a fixed QR base URL, and maps an API
 * URL back to an environment. It also holds FdmsConfig, the options model with its own range
 * check. GetApiUrl and GetQrUrl match only Production, so every other value, including an
 * undefined enum value, gets the Test URLs. FromApiUrl reverses only the API mapping, and it does
 * so by substring matching.
 */
namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Canonical URLs for the ZIMRA FDMS environments: the API URL and the QR
/// URL embedded into each receipt, per environment.
/// </summary>
public static class FdmsEnvironmentUrls
{
    public const string ProductionApiUrl = "https://fdmsapi.zimra.co.zw";
    public const string TestApiUrl = "https://fdmsapitest.zimra.co.zw";

    public const string ProductionQrUrl = "https://invoice.zimra.co.zw";
    public const string TestQrUrl = "https://invoicetest.zimra.co.zw";

    /// <summary>
    /// Test is the fall-through branch, so a new environment value would get the Test URL without
    /// any change here.
    /// </summary>
    public static string GetApiUrl(FdmsEnvironment environment)
        => environment == FdmsEnvironment.Production ? ProductionApiUrl : TestApiUrl;

    public static string GetQrUrl(FdmsEnvironment environment)
        => environment == FdmsEnvironment.Production ? ProductionQrUrl : TestQrUrl;

    /// <summary>
    /// Best-effort mapping from a configured ApiUrl back to an environment.
    /// </summary>
    public static FdmsEnvironment FromApiUrl(string? apiUrl)
    {
        // A missing URL resolves to Test, so Production is never reached by default.
        if (string.IsNullOrWhiteSpace(apiUrl))
            return FdmsEnvironment.Test;

        return apiUrl.Contains("fdmsapi.zimra.co.zw", StringComparison.OrdinalIgnoreCase)
               && !apiUrl.Contains("test", StringComparison.OrdinalIgnoreCase)
            ? FdmsEnvironment.Production
            : FdmsEnvironment.Test;
    }
}

/// <summary>
/// FDMS configuration model
/// </summary>
public class FdmsConfig
{
    public string ApiUrl { get; set; } = "https://fdms.zimra.co.zw/api/";
    public string QrUrl { get; set; } = "https://invoice.zimra.co.zw/";
    /// <summary>
    /// Must stay above zero, or IsValidConfiguration returns false.
    /// </summary>
    public int DeviceId { get; set; } = 1;
    public string DeviceName { get; set; } = "POS Device 1";
    public string DeviceModelVersionNo { get; set; } = "1.0";
    /// <summary>
    /// Off unless configuration switches it on.
    /// </summary>
    public bool IsEnabled { get; set; } = false;
    public int TimeoutSeconds { get; set; } = 30;
    public int RetryAttempts { get; set; } = 3;
    public string DeviceCertificateThumbprint { get; set; } = string.Empty;
    public string DeviceCertificatePassword { get; set; } = string.Empty;
    public string DeviceCertificateStore { get; set; } = "CurrentUser";
    public string DeviceCertificateFilePath { get; set; } = string.Empty;
    public string ServerCertificateThumbprint { get; set; } = string.Empty;
    public bool AutoOpenDay { get; set; } = true;
    public bool AutoCloseDay { get; set; } = true;
    /// <summary>
    /// Only 0 to 23 pass IsValidConfiguration, so 24 is rejected.
    /// </summary>
    public int FiscalDayCloseHour { get; set; } = 23;
    /// <summary>
    /// Same ID as FdmsConfigurationKeys.DefaultTimeZone, so it can be passed straight to
    /// ResolveTimeZone.
    /// </summary>
    public string TimeZone { get; set; } = "South Africa Standard Time";
    public int MaxReceiptsPerDay { get; set; } = 10000;
    public bool OfflineQueueEnabled { get; set; } = true;
    public int OfflineQueueMaxRetries { get; set; } = 10;
    public int OfflineQueueProcessingIntervalSeconds { get; set; } = 30;
    public bool OfflineQueueAutoEnqueueOnFailure { get; set; } = true;
    public string VendorName { get; set; } = string.Empty;
    public string VendorTIN { get; set; } = string.Empty;
    public string VendorVatNumber { get; set; } = string.Empty;
    public string VendorAddress { get; set; } = string.Empty;
    public string VendorCity { get; set; } = string.Empty;
    public string VendorPhone { get; set; } = string.Empty;
    public string VendorEmail { get; set; } = string.Empty;
    /// <summary>
    /// Lookups are case-insensitive only while this initial instance is kept. Assigning a new
    /// dictionary brings in whatever comparer that dictionary has.
    /// </summary>
    public Dictionary<string, string> ServiceTaxes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string UnresolvedTaxPolicy { get; set; } = string.Empty;

    // Strongly-typed environment and operating mode.
    public FdmsEnvironment Environment { get; set; }
    /// <summary>
    /// With no initializer, Environment and OperatingMode both start at their enums' zero value.
    /// </summary>
    public FdmsOperatingMode OperatingMode { get; set; }

    /// <summary>
    /// Validates the configuration
    /// </summary>
    public bool IsValidConfiguration()
    {
        // Checks only that ApiUrl is non-empty, that DeviceId, TimeoutSeconds and
        // MaxReceiptsPerDay are positive, that RetryAttempts is zero or more and that the close
        // hour is in range. Certificate, vendor and QrUrl fields are never checked.
        return !string.IsNullOrEmpty(ApiUrl) &&
               DeviceId > 0 &&
               TimeoutSeconds > 0 &&
               RetryAttempts >= 0 &&
               FiscalDayCloseHour is >= 0 and <= 23 &&
               MaxReceiptsPerDay > 0;
    }
}
