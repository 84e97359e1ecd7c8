using Telvonex.FDMS.Contracts.Models;

namespace Telvonex.FDMS.Contracts.Extensions;

/// <summary>
/// Extension methods for DeviceConfiguration
/// </summary>
public static class DeviceConfigurationExtensions
{
    /// <summary>
    /// Checks if this is a test environment
    /// </summary>
    public static bool IsTestEnvironment(this DeviceConfiguration config)
    {
        // Any base URL without "fdmsapitest" in it counts as production, including a blank or
        // mistyped one.
        return config.BaseUrl.Contains("fdmsapitest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks if this is a production environment
    /// </summary>
    public static bool IsProductionEnvironment(this DeviceConfiguration config)
    {
        // Defined as the negation of the test check, so the two methods always disagree and
        // nothing is ever neither.
        return !config.IsTestEnvironment();
    }

    /// <summary>
    /// Checks if certificate is valid (exists and not expired)
    /// </summary>
    public static bool IsCertificateValid(this DeviceConfiguration config)
    {
        // Without a certificate, a private key and a current validity window, the device cannot
        // authenticate, so each missing piece returns false.
        if (config.ClientCertificate == null)
            return false;

        if (!config.ClientCertificate.HasPrivateKey)
            return false;

        // NotAfter and NotBefore come back as local time, while the comparisons here use UTC, so a
        // boundary can shift by the machine's UTC offset.
        if (config.ClientCertificate.NotAfter < DateTime.UtcNow)
            return false;

        if (config.ClientCertificate.NotBefore > DateTime.UtcNow)
            return false;

        return true;
    }

    /// <summary>
    /// Gets certificate expiry date in days
    /// </summary>
    public static int GetCertificateDaysUntilExpiry(this DeviceConfiguration config)
    {
        // -1 stands for "no certificate", which also collides with a certificate that expired
        // within the last two days.
        if (config.ClientCertificate == null)
            return -1;

        // The cast truncates toward zero, so 29.9 days gives 29 and an expiry 12 hours ago gives
        // 0, not -1.
        return (int)(config.ClientCertificate.NotAfter - DateTime.UtcNow).TotalDays;
    }

    /// <summary>
    /// Checks if certificate is expiring soon (within 30 days)
    /// </summary>
    public static bool IsCertificateExpiringSoon(this DeviceConfiguration config, int daysThreshold = 30)
    {
        var daysUntilExpiry = config.GetCertificateDaysUntilExpiry();
        // Negative values are excluded, so a missing certificate, or one expired a day or more, is
        // not reported as expiring soon.
        return daysUntilExpiry >= 0 && daysUntilExpiry <= daysThreshold;
    }

    /// <summary>
    /// Converts to a display-friendly string for logging
    /// </summary>
    public static string GetSummary(this DeviceConfiguration config)
    {
        var environment = config.IsTestEnvironment() ? "TEST" : "PRODUCTION";
        var certExpiry = config.ClientCertificate?.NotAfter.ToString("yyyy-MM-dd") ?? "N/A";

        return $"{config.DeviceModelName} v{config.DeviceModelVersionNo} | {environment} | " +
               $"Cert expires: {certExpiry} | " +
               $"Timeout: {config.TimeoutSeconds}s | " +
               $"Retries: {config.RetryAttempts}";
    }
}
