/*
 * Holds the setting names that sit under the "Fdms" section, together with the default fiscal-day
 * schedules, the fixed Hangfire job IDs and a time-zone resolver. Setting names are bare, and
 * GetFullKey adds the section, so GetFullKey(DeviceId) gives "Fdms:DeviceId". The offline-queue
 * names already carry their own "OfflineQueue:" segment, so they nest one level deeper, as in
 * "Fdms:OfflineQueue:Enabled". GetAllKeys lists every setting-name constant but none of the
 * defaults or job IDs, and GetSensitiveKeys picks out only the two password names.
 */
namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// FDMS configuration keys and constants
/// </summary>
public static class FdmsConfigurationKeys
{
    /// <summary>
    /// Prefix that GetFullKey joins to each setting name with a colon.
    /// </summary>
    public const string SectionName = "Fdms";

    public const string ApiUrl = "ApiUrl";
    public const string QrUrl = "QrUrl";
    public const string DeviceId = "DeviceId";
    public const string DeviceName = "DeviceName";
    public const string DeviceModelVersionNo = "DeviceModelVersionNo";
    public const string IsEnabled = "IsEnabled";
    public const string TimeoutSeconds = "TimeoutSeconds";
    public const string RetryAttempts = "RetryAttempts";
    public const string DeviceCertificateThumbprint = "DeviceCertificateThumbprint";
    public const string DeviceCertificatePassword = "DeviceCertificatePassword";
    public const string DeviceCertificateStore = "DeviceCertificateStore";
    public const string DeviceCertificateFilePath = "DeviceCertificateFilePath";
    public const string ServerCertificateThumbprint = "ServerCertificateThumbprint";
    public const string DefaultCertificatePassword = "DefaultCertificatePassword";
    public const string Environment = "Environment";
    public const string OperatingMode = "OperatingMode";

    // Fiscal day automation settings
    public const string AutoOpenDay = "AutoOpenDay";
    public const string AutoCloseDay = "AutoCloseDay";
    public const string FiscalDayOpenSchedule = "FiscalDayOpenSchedule";
    public const string FiscalDayCloseSchedule = "FiscalDayCloseSchedule";
    /// <summary>
    /// FdmsConfig.IsValidConfiguration accepts only 0 to 23 for the matching property.
    /// </summary>
    public const string FiscalDayCloseHour = "FiscalDayCloseHour";
    public const string TimeZone = "TimeZone";
    public const string MaxReceiptsPerDay = "MaxReceiptsPerDay";

    // Default fiscal day schedules (cron): 06:00 for open, 23:00 for close.
    public const string DefaultFiscalDayOpenSchedule = "0 6 * * *";
    public const string DefaultFiscalDayCloseSchedule = "0 23 * * *";
    /// <summary>
    /// A system time-zone ID, not a display name; ResolveTimeZone looks it up whenever the
    /// configured ID is null, empty or whitespace.
    /// </summary>
    public const string DefaultTimeZone = "South Africa Standard Time";

    // Hangfire job IDs
    public const string FiscalDayOpenJobId = "fiscal-day-open";
    /// <summary>
    /// These are fixed literals and are not built by
    /// WorkflowJobsConfigurationKeys.GetHangfireJobId, which for FiscalDayManagement would give
    /// "workflow-job-fiscaldaymanagement" instead.
    /// </summary>
    public const string FiscalDayCloseJobId = "fiscal-day-close";

    /// <summary>
    /// Never throws for a bad ID: blank input uses DefaultTimeZone, and an ID the host does not
    /// know or cannot read falls back to TimeZoneInfo.Local. That includes the default itself. So
    /// "Nowhere/Zone" quietly yields the host's local zone.
    /// </summary>
    public static TimeZoneInfo ResolveTimeZone(string? timeZoneId)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(timeZoneId) ? DefaultTimeZone : timeZoneId);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    // Offline queue settings
    public const string OfflineQueueEnabled = "OfflineQueue:Enabled";
    public const string OfflineQueueMaxRetries = "OfflineQueue:MaxRetries";
    public const string OfflineQueueProcessingIntervalSeconds = "OfflineQueue:ProcessingIntervalSeconds";
    public const string OfflineQueueAutoEnqueueOnFailure = "OfflineQueue:AutoEnqueueOnFailure";
    public const string VendorName = "VendorName";
    public const string VendorTIN = "VendorTIN";
    public const string VendorVatNumber = "VendorVatNumber";
    public const string VendorAddress = "VendorAddress";
    public const string VendorCity = "VendorCity";
    public const string VendorPhone = "VendorPhone";
    public const string VendorEmail = "VendorEmail";
    public const string ServiceTaxes = "ServiceTaxes";
    public const string UnresolvedTaxPolicy = "UnresolvedTaxPolicy";


    /// <summary>
    /// Gets the full configuration key with section prefix
    /// </summary>
    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";

    /// <summary>
    /// Gets all FDMS configuration keys
    /// </summary>
    public static IEnumerable<string> GetAllKeys() => new[]
    {
        ApiUrl, QrUrl, DeviceId, DeviceName, DeviceModelVersionNo, IsEnabled, TimeoutSeconds, RetryAttempts,
        DeviceCertificateThumbprint, DeviceCertificatePassword, DeviceCertificateStore, DeviceCertificateFilePath,
        ServerCertificateThumbprint, DefaultCertificatePassword, Environment, OperatingMode,
        AutoOpenDay, AutoCloseDay, FiscalDayOpenSchedule, FiscalDayCloseSchedule,
        FiscalDayCloseHour, TimeZone, MaxReceiptsPerDay,
        OfflineQueueEnabled, OfflineQueueMaxRetries, OfflineQueueProcessingIntervalSeconds,
        OfflineQueueAutoEnqueueOnFailure, VendorName, VendorTIN, VendorVatNumber,
        VendorAddress, VendorCity, VendorPhone, VendorEmail, ServiceTaxes, UnresolvedTaxPolicy
    };

    /// <summary>
    /// Gets sensitive configuration keys (passwords, etc.)
    /// </summary>
    public static IEnumerable<string> GetSensitiveKeys() => new[]
    {
        DeviceCertificatePassword, DefaultCertificatePassword
    };
}
