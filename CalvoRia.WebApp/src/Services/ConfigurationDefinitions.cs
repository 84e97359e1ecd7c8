using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// The definitions of the settings the FDMS and ERP pages read, the Fiscalization module reads (FdmsConfigurationKeys) and
/// the certificate panel and channel toggle write, which no module or plug-in defines (the Dalrofen and Sage plug-ins
/// define only their own keys). Found and seeded by ModuleJobHostingService like theirs, so the pages list them and the
/// doctor does not take them for unknown keys. Fdms:ServiceTaxes is a map by service code (Fdms:ServiceTaxes:{code}),
/// which one flat setting cannot hold, so it is not among them.
/// </summary>
public sealed class WebAppConfigurationDefinitionProvider : IConfigurationDefinitionProvider
{
    public IEnumerable<ConfigurationDefinition> GetConfigurationDefinitions()
    {
        // This reason is attached to every FDMS setting that is not marked live.
        const string restart = "The FDMS client is configured at startup";
        // The FDMS settings are numbered 1, 2, 3… in the order of the list below. The ERP and
        // Soltevik entries do not set DisplayOrder.
        var order = 0;
        // Keys are given short and made full with the FDMS prefix. Unless live is set, a setting
        // requires a restart and carries the shared reason.
        ConfigurationDefinition Fdms(string key, string name, string description, ConfigurationDataType type = ConfigurationDataType.String,
            string? defaultValue = null, bool required = false, bool secret = false, string? subcategory = null, string? allowed = null, bool live = false) => new()
        {
            Key = FdmsConfigurationKeys.GetFullKey(key), DisplayName = name, Description = description, DataType = type, AllowedValues = allowed,
            DefaultValue = defaultValue, IsRequired = required, IsSecret = secret, Category = "FDMS", Subcategory = subcategory,
            DisplayOrder = ++order, RequiresRestart = !live, RestartReason = live ? null : restart,
        };

        return
        [
            Fdms(FdmsConfigurationKeys.IsEnabled, "Fiscalisation enabled", "Fiscalise receipts with ZIMRA through this server's fiscal device.", ConfigurationDataType.Bool, "true"),
            Fdms(FdmsConfigurationKeys.ApiUrl, "API URL", "Base URL of the ZIMRA FDMS API.", ConfigurationDataType.Url, required: true),
            Fdms(FdmsConfigurationKeys.QrUrl, "QR URL", "Receipt verification URL printed in the QR code.", ConfigurationDataType.Url),
            Fdms(FdmsConfigurationKeys.DeviceId, "Device ID", "The fiscal device's ID, as ZIMRA registered it.", ConfigurationDataType.Int, required: true),
            Fdms(FdmsConfigurationKeys.DeviceName, "Device model name", "Sent to ZIMRA as DeviceModelName."),
            Fdms(FdmsConfigurationKeys.DeviceModelVersionNo, "Device model version", "Sent to ZIMRA as DeviceModelVersion."),
            Fdms(FdmsConfigurationKeys.DeviceCertificateFilePath, "Certificate file", "The device's PFX certificate, as the certificate panel stored it.", subcategory: "Advanced"),
            Fdms(FdmsConfigurationKeys.DeviceCertificatePassword, "Certificate password", "Password of the PFX file.", secret: true, subcategory: "Advanced"),
            Fdms(FdmsConfigurationKeys.DeviceCertificateThumbprint, "Certificate thumbprint", "Thumbprint of the installed device certificate.", subcategory: "Advanced"),
            Fdms(FdmsConfigurationKeys.DeviceCertificateStore, "Certificate store", "The OS certificate store the certificate was imported into.", subcategory: "Advanced"),
            Fdms(FdmsConfigurationKeys.DefaultCertificatePassword, "Default certificate password", "Tried first when a PFX is uploaded.", secret: true, subcategory: "Advanced"),
            // Fiscalising refuses without vendor name and TIN, and a line whose tax nothing else resolves takes the
            // unresolved-tax policy; these three are read per receipt, so they need no restart.
            Fdms(FdmsConfigurationKeys.Environment, "Environment", "ZIMRA's test or production gateway (API URL, when set, overrides it).", ConfigurationDataType.Enum, "Test", allowed: "Test,Production"),
            Fdms(FdmsConfigurationKeys.VendorName, "Vendor name", "The taxpayer's name; required to fiscalise.", required: true, live: true),
            Fdms(FdmsConfigurationKeys.VendorTIN, "Vendor TIN", "The taxpayer's TIN; required to fiscalise.", required: true, live: true),
            Fdms(FdmsConfigurationKeys.UnresolvedTaxPolicy, "Unresolved tax policy", "Tax id or name for lines with no rate, VAT amount or mapped service code.", live: true),
            Fdms(FdmsConfigurationKeys.AutoOpenDay, "Open fiscal day automatically", "Open the fiscal day on its schedule.", ConfigurationDataType.Bool, "true", subcategory: "Fiscal Day"),
            Fdms(FdmsConfigurationKeys.FiscalDayOpenSchedule, "Fiscal day open schedule", "When the fiscal day opens.", ConfigurationDataType.Cron, FdmsConfigurationKeys.DefaultFiscalDayOpenSchedule, subcategory: "Fiscal Day"),
            Fdms(FdmsConfigurationKeys.AutoCloseDay, "Close fiscal day automatically", "Close the fiscal day on its schedule.", ConfigurationDataType.Bool, "true", subcategory: "Fiscal Day"),
            Fdms(FdmsConfigurationKeys.FiscalDayCloseSchedule, "Fiscal day close schedule", "When the fiscal day closes.", ConfigurationDataType.Cron, FdmsConfigurationKeys.DefaultFiscalDayCloseSchedule, subcategory: "Fiscal Day"),
            Fdms(FdmsConfigurationKeys.TimeZone, "Time zone", "Time zone of the fiscal day schedules.", defaultValue: FdmsConfigurationKeys.DefaultTimeZone, subcategory: "Fiscal Day"),
            Fdms(FdmsConfigurationKeys.OfflineQueueEnabled, "Offline queue", "Keep receipts for later submission when ZIMRA cannot be reached.", ConfigurationDataType.Bool, "true", subcategory: "Offline Queue"),
            Fdms(FdmsConfigurationKeys.OfflineQueueMaxRetries, "Offline queue retries", "Attempts before a queued receipt counts as failed.", ConfigurationDataType.Int, "10", subcategory: "Offline Queue"),
            Fdms(FdmsConfigurationKeys.OfflineQueueProcessingIntervalSeconds, "Offline queue interval (s)", "Seconds between the queue processor's runs.", ConfigurationDataType.Int, "30", subcategory: "Offline Queue"),
            Fdms(FdmsConfigurationKeys.OfflineQueueAutoEnqueueOnFailure, "Queue on failure", "Queue a receipt when its submission fails for a network or server fault.", ConfigurationDataType.Bool, "true", subcategory: "Offline Queue"),
            new()
            {
                Key = ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.ActiveProvider), DisplayName = "Active ERP Provider",
                Description = "The ERP receipts are posted to and statements read from.", DataType = ConfigurationDataType.Enum,
                AllowedValues = "Dalrofen,Sage", DefaultValue = "Dalrofen", IsRequired = true, Category = "ERP",
                RequiresRestart = true, RestartReason = "The running ERP changes at the next start",
            },
            // The Distribution page's channel toggle writes this key.
            new()
            {
                Key = StatementDistributionConfigurationKeys.ChannelEnabledKey(DistributionChannel.Soltevik), DisplayName = "Soltevik statement distribution",
                Description = "Deliver statements to Soltevik as online bills.", DataType = ConfigurationDataType.Bool, DefaultValue = "true", Category = "Soltevik",
            },
        ];
    }
}
