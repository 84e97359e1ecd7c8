/*
 * Reads the FDMS settings from an options monitor on each call, so reloaded configuration is seen
 * without a restart. GetFdmsConfiguration returns the current settings only after
 * ValidateConfiguration passes, and otherwise hands back every failed check together.
 * GetCertificateConfiguration shapes the certificate settings into a tuple in the same order as
 * LoadCertificate's parameters, with defaults filled in.
 */
using CalvoRia.SharedKernel.Configuration;
using ErrorOr;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Service for managing FDMS configuration from various sources.
/// </summary>
public class FdmsConfigurationService
{
    /// <summary>
    /// CurrentValue is read anew in each method rather than kept, so two calls may see different
    /// settings after a reload.
    /// </summary>
    private readonly IOptionsMonitor<FdmsConfig> _fdmsOptions;
    private readonly ILogger<FdmsConfigurationService> _logger;

    public FdmsConfigurationService(IOptionsMonitor<FdmsConfig> fdmsOptions, ILogger<FdmsConfigurationService> logger)
    {
        _fdmsOptions = fdmsOptions;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves FDMS configuration from environment variables and configuration files.
    /// </summary>
    public ErrorOr<FdmsConfig> GetFdmsConfiguration()
    {
        try
        {
            _logger.LogDebug("Loading FDMS configuration from IOptionsMonitor");

            // Get the current configuration from IOptionsMonitor
            var config = _fdmsOptions.CurrentValue;

            // Validate the configuration
            var validationResult = ValidateConfiguration(config);
            // Validation failures are returned as they are; the success log below is written only
            // for a configuration that passed.
            if (validationResult.IsError)
            {
                return validationResult.Errors;
            }

            _logger.LogInformation("Successfully loaded FDMS configuration. Enabled: {IsEnabled}, DeviceId: {DeviceId}, ApiUrl: {ApiUrl}",
                config.IsEnabled, config.DeviceId, config.ApiUrl);

            return config;
        }
        catch (Exception ex)
        {
            // Any exception while reading or validating becomes a single FdmsConfig.LoadError
            // failure.
            _logger.LogError(ex, "Error loading FDMS configuration");
            return Error.Failure("FdmsConfig.LoadError", $"Failed to load FDMS configuration: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets certificate configuration for FDMS authentication.
    /// </summary>
    public (string? Thumbprint, string? Password, string Store, string? FilePath) GetCertificateConfiguration()
    {
        var config = _fdmsOptions.CurrentValue;

        var thumbprint = config.DeviceCertificateThumbprint;
        var password = config.DeviceCertificatePassword;
        // An empty or missing store name defaults to CurrentUser, matching the certificate
        // loader's own default.
        var store = string.IsNullOrEmpty(config.DeviceCertificateStore) ? "CurrentUser" : config.DeviceCertificateStore;


        _logger.LogDebug("Retrieved certificate configuration: thumbprint present: {HasThumbprint}, store: {Store}",
            !string.IsNullOrEmpty(thumbprint), store);

        var certificateFilePath = config.DeviceCertificateFilePath;
        // An empty path becomes null so the loader never falls back to "" as a file.
        return (thumbprint, password, store, string.IsNullOrEmpty(certificateFilePath) ? null : certificateFilePath);
    }

    /// <summary>
    /// Checks if FDMS is enabled in configuration.
    /// </summary>
    public bool IsFdmsEnabled()
    {
        // FDMS is configured in the configuration/environment variables
        var isEnabled = _fdmsOptions.CurrentValue.IsEnabled;
        _logger.LogDebug("FDMS enabled status: {IsEnabled}", isEnabled);
        return isEnabled;
    }

    /// <summary>
    /// Collects every failing check instead of stopping at the first, so one result can list, for
    /// example, both a missing API URL and missing vendor info.
    /// </summary>
    private ErrorOr<Success> ValidateConfiguration(FdmsConfig config)
    {
        var errors = new List<Error>();

        // IsValidConfiguration is applied whether or not FDMS is enabled; the checks below apply
        // only when it is.
        if (!config.IsValidConfiguration())
        {
            errors.Add(Error.Validation("FdmsConfig.Invalid", "FDMS configuration contains invalid values"));
        }

        // Additional specific validations
        if (config.IsEnabled)
        {
            if (string.IsNullOrEmpty(config.ApiUrl))
            {
                errors.Add(Error.Validation("FdmsConfig.MissingApiUrl", "API URL is required when FDMS is enabled"));
            }

            // Either certificate source is enough, and only both empty is an error, the same rule
            // LoadCertificate enforces at load time.
            if (string.IsNullOrEmpty(config.DeviceCertificateThumbprint) && string.IsNullOrEmpty(config.DeviceCertificateFilePath))
            {
                errors.Add(Error.Validation("FdmsConfig.MissingCertificate",
                    "Device certificate thumbprint or file path is required when FDMS is enabled"));
            }

            // Name and TIN are each required; missing either one gives the single combined error.
            if (string.IsNullOrEmpty(config.VendorName) || string.IsNullOrEmpty(config.VendorTIN))
            {
                errors.Add(Error.Validation("FdmsConfig.MissingVendorInfo",
                    "Vendor name and TIN are required when FDMS is enabled"));
            }
        }

        // ErrorOr converts both the error list and Result.Success implicitly, and an empty list
        // means success.
        return errors.Count > 0 ? errors : Result.Success;
    }
}
