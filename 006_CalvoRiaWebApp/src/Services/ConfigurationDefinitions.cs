using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// The definitions of the settings the FDMS and ERP pages read and the certificate panel and channel toggle write, which no
/// module or plug-in defines (the Dalrofen and Sage plug-ins define only their own keys). Found and seeded by
/// ModuleJobHostingService like theirs, so the pages list them and the doctor does not take them for unknown keys.
/// </summary>
public sealed class WebAppConfigurationDefinitionProvider : IConfigurationDefinitionProvider
{
    public IEnumerable<ConfigurationDefinition> GetConfigurationDefinitions()
    {
        const string restart = "The FDMS client is configured at startup";
        var order = 0;
        ConfigurationDefinition Fdms(string key, string name, string description, ConfigurationDataType type = ConfigurationDataType.String,
            string? defaultValue = null, bool required = false, bool secret = false, string? subcategory = null) => new()
        {
            Key = FdmsConfigurationKeys.GetFullKey(key), DisplayName = name, Description = description, DataType = type,
            DefaultValue = defaultValue, IsRequired = required, IsSecret = secret, Category = "FDMS", Subcategory = subcategory,
            DisplayOrder = ++order, RequiresRestart = true, RestartReason = restart,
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
