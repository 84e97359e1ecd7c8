/*
 * Runs a readiness check of the fiscal device integration and folds every finding into one health
 * result. CheckHealthAsync walks a fixed sequence: configuration, certificate expiry, service tax
 * mappings against the device's tax catalogue, today's fiscal day workflow row, an optional API
 * ping and the offline queue. Each step writes keys into a shared data dictionary and may append
 * readable strings to an issue list. The final status is chosen only from the text of those
 * strings. A disabled integration returns Healthy before any other step runs.
 */
using Telvonex.FDMS.Contracts;
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.HealthChecks;

/// <summary>
/// Health check for FDMS integration status, certificate validity, and fiscal day state.
/// This check validates that the POS system is properly configured to submit
/// fiscal transactions to ZIMRA.
/// </summary>
public class FdmsHealthCheck : IHealthCheck
{
    private readonly FdmsConfigurationService _configurationService;
    private readonly FdmsCertificateService _certificateService;
    /// <summary>
    /// Used for the connectivity ping and, when its OfflineQueue is not null, for the queue counts.
    /// </summary>
    private readonly IFdmsSdk _fdmsSdk;
    private readonly IFiscalizationDbContext _dbContext;
    private readonly IDeviceTaxCatalog _deviceTaxCatalog;
    private readonly ILogger<FdmsHealthCheck> _logger;

    public FdmsHealthCheck(
        FdmsConfigurationService configurationService,
        FdmsCertificateService certificateService,
        IFdmsSdk fdmsSdk,
        IFiscalizationDbContext dbContext,
        IDeviceTaxCatalog deviceTaxCatalog,
        ILogger<FdmsHealthCheck> logger)
    {
        _configurationService = configurationService;
        _certificateService = certificateService;
        _fdmsSdk = fdmsSdk;
        _dbContext = dbContext;
        _deviceTaxCatalog = deviceTaxCatalog;
        _logger = logger;
    }

    /// <summary>
    /// Ordinary failures do not throw out of this method. Any exception escaping the steps below
    /// lands in the outer catch and becomes Unhealthy. The ping and queue steps have their own
    /// catches, so a failure there does not stop the later steps or the final classification.
    /// </summary>
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // Returned with every outcome, including the disabled and exception paths, so monitoring
        // sees whatever keys were filled before the check stopped.
        var healthData = new Dictionary<string, object>();
        // The only input to the verdict. Empty means Healthy, any entry containing "CRITICAL" or
        // "expired" means Unhealthy, and anything else means Degraded.
        var issues = new List<string>();

        try
        {
            // Check if FDMS is enabled
            if (!_configurationService.IsFdmsEnabled())
            {
                healthData["fdms_enabled"] = false;
                return HealthCheckResult.Healthy("FDMS is disabled in configuration", healthData);
            }

            healthData["fdms_enabled"] = true;

            // Check configuration
            var configResult = _configurationService.GetFdmsConfiguration();
            // A configuration error is recorded but does not stop the check. The later mapping and
            // ping steps test IsError themselves and are skipped, since they need the device id.
            if (configResult.IsError)
            {
                issues.Add($"Configuration error: {string.Join(", ", configResult.Errors.Select(e => e.Description))}");
                healthData["configuration_valid"] = false;
            }
            else
            {
                healthData["configuration_valid"] = true;
                healthData["device_id"] = configResult.Value.DeviceId;
                healthData["api_url"] = configResult.Value.ApiUrl;
            }

            // Check certificate
            var (certPath, certPassword, keyPath, keyPassword) = _configurationService.GetCertificateConfiguration();
            var certResult = _certificateService.LoadCertificate(certPath, certPassword, keyPath, keyPassword);
            if (certResult.IsError)
            {
                issues.Add($"Certificate error: {string.Join(", ", certResult.Errors.Select(e => e.Description))}");
                healthData["certificate_valid"] = false;
            }
            else
            {
                var certificate = certResult.Value;
                // TimeSpan.Days truncates toward zero. So 7 days 23 hours left gives 7, which is
                // in the CRITICAL band, and 12 hours left gives 0, which falls into the expired
                // branch.
                var daysUntilExpiry = (certificate.NotAfter - DateTime.Now).Days;

                healthData["certificate_valid"] = true;
                healthData["certificate_expires_at"] = certificate.NotAfter;
                healthData["certificate_days_until_expiry"] = daysUntilExpiry;

                // Warn if certificate is expiring soon
                if (daysUntilExpiry <= 30 && daysUntilExpiry > 7)
                {
                    issues.Add($"Certificate expires in {daysUntilExpiry} days - renewal recommended");
                }
                else if (daysUntilExpiry <= 7 && daysUntilExpiry > 0)
                {
                    issues.Add($"CRITICAL: Certificate expires in {daysUntilExpiry} days!");
                }
                else if (daysUntilExpiry <= 0)
                {
                    issues.Add("CRITICAL: Certificate has expired!");
                }
            }

            // Check service tax mappings against the taxes this device has registered with
            // ZIMRA. A mapping naming a tax the device is not registered for makes service
            // lines silently fall through to the default - exactly the failure the audit's
            // per-line diagnostics surface one sale at a time; this is the periodic net.
            if (!configResult.IsError && configResult.Value.ServiceTaxes.Count > 0)
            {
                // Name resolution needs the device's current tax catalogue. An external
                // delivery problem can leave the audit blind, so a failure marks the check
                // unverified rather than reporting every mapping as unresolvable.
                var taxCatalog = await _deviceTaxCatalog.GetAsync(configResult.Value.DeviceId, cancellationToken);
                // A catalogue failure only sets the verified flag to false and adds no issue, so
                // on its own it does not change the status.
                if (taxCatalog.IsError)
                {
                    healthData["service_tax_mappings_verified"] = false;
                }
                else
                {
                    // The audit is given the current UTC time as its reference. Its Unresolved,
                    // Expiring and ByName collections each turn into at most one issue entry
                    // below.
                    var audit = ServiceTaxMappingAudit.Evaluate(
                        configResult.Value.ServiceTaxes, taxCatalog.Value, DateTime.UtcNow);

                    healthData["service_tax_mappings"] = configResult.Value.ServiceTaxes.Count;
                    // True only when every mapped tax resolved, so one unresolved mapping flips it
                    // to false even though the catalogue loaded.
                    healthData["service_tax_mappings_verified"] = audit.Unresolved.Count == 0;
                    healthData["service_tax_mappings_by_name"] = audit.ByName.Count;
                    healthData["service_tax_mappings_expiring"] = audit.Expiring.Count;

                    // The fixed text of these three messages contains neither "CRITICAL" nor
                    // "expired", so mapping findings on their own give Degraded rather than
                    // Unhealthy.
                    if (audit.Unresolved.Count > 0)
                    {
                        issues.Add(
                            $"{audit.Unresolved.Count} service tax mapping(s) name a tax this device is " +
                            $"not registered for: {string.Join(", ", audit.Unresolved)}");
                    }

                    if (audit.Expiring.Count > 0)
                    {
                        // A tax past its ValidTo stops fiscalising, so warning inside a
                        // grace window converts that into a maintenance task with a deadline.
                        var summaries = audit.Expiring.Select(e =>
                            $"{e.ServiceCode} -> tax {e.TaxId} ({e.TaxName}) expires {e.ValidTo:yyyy-MM-dd}, in {e.DaysRemaining} day(s)");
                        issues.Add(
                            $"{audit.Expiring.Count} service tax mapping(s) point at a tax that is about " +
                            $"to expire: {string.Join("; ", summaries)}. Remap them to the replacement tax id " +
                            $"before then, or lines carrying those service codes will stop fiscalising");
                    }

                    if (audit.ByName.Count > 0)
                    {
                        issues.Add(
                            $"{audit.ByName.Count} service tax mapping(s) name their tax by name rather " +
                            $"than id: {string.Join(", ", audit.ByName)}. The name belongs to ZIMRA and a " +
                            $"reword breaks the mapping silently; use the id");
                    }
                }
            }

            // Check fiscal day workflow status
            var today = DateOnly.FromDateTime(DateTime.Today);
            var currentHour = DateTime.Now.Hour;

            // A query failure here is not caught locally, so it ends the whole check as Unhealthy
            // through the outer catch.
            var fiscalDayWorkflow = await _dbContext.FiscalDayWorkflows
                .Where(fd => fd.FiscalDate == today)
                .FirstOrDefaultAsync(cancellationToken);

            if (fiscalDayWorkflow != null)
            {
                healthData["fiscal_day_status"] = fiscalDayWorkflow.Status.ToString();
                healthData["fiscal_day_retry_count"] = fiscalDayWorkflow.RetryCount;

                // Check if fiscal day needs opening during business hours
                if (currentHour >= 6 && currentHour < 23 &&
                    fiscalDayWorkflow.Status != FiscalDayWorkflowStatus.Open)
                {
                    issues.Add($"Fiscal day should be open but status is: {fiscalDayWorkflow.Status}");
                }

                // Check retry count
                if (fiscalDayWorkflow.RetryCount >= 5)
                {
                    issues.Add($"CRITICAL: Fiscal day has {fiscalDayWorkflow.RetryCount} failed attempts - manual intervention required");
                }
                else if (fiscalDayWorkflow.RetryCount >= 3)
                {
                    issues.Add($"WARNING: Fiscal day has {fiscalDayWorkflow.RetryCount} failed attempts");
                }

                // Check for stuck fiscal states
                if (fiscalDayWorkflow.Status == FiscalDayWorkflowStatus.FailedOpen ||
                    fiscalDayWorkflow.Status == FiscalDayWorkflowStatus.FailedClose)
                {
                    issues.Add($"Fiscal day is in {fiscalDayWorkflow.Status} status with {fiscalDayWorkflow.RetryCount} retries");
                }
            }
            else
            {
                healthData["fiscal_day_status"] = "NotCreated";
                // A missing row for today only counts as an issue during business hours; at night
                // it is recorded in the data and nothing else.
                if (currentHour >= 6 && currentHour < 23)
                {
                    issues.Add("No fiscal day workflow found for today during business hours");
                }
            }

            // Check FDMS API connectivity
            if (context.Registration.Timeout > TimeSpan.FromSeconds(5))
            {
                // Only if timeout allows
                try
                {
                    if (!configResult.IsError)
                    {
                        var pingResult = await _fdmsSdk.Health.PingAsync(configResult.Value.DeviceId, cancellationToken);
                        if (pingResult.IsFailure)
                        {
                            issues.Add($"FDMS API connectivity issue: {string.Join(", ", pingResult.Errors.Select(e => e.Message))}");
                            healthData["fdms_api_reachable"] = false;
                        }
                        else
                        {
                            // A successful call can still report IsOnline as false. That value is
                            // recorded but adds no issue.
                            healthData["fdms_api_reachable"] = pingResult.Value.IsOnline;
                            healthData["fdms_server_time"] = pingResult.Value.ServerTime;
                            healthData["fdms_latency_ms"] = pingResult.Value.RoundTripTimeMs;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Caught here, so a ping exception becomes an ordinary issue instead of
                    // reaching the outer catch. The result is Degraded unless another entry
                    // escalates it.
                    issues.Add($"FDMS API check failed: {ex.Message}");
                    healthData["fdms_api_reachable"] = false;
                }
            }

            // Check offline queue if available
            if (_fdmsSdk.OfflineQueue != null)
            {
                try
                {
                    var queueStatus = await _fdmsSdk.OfflineQueue.GetStatusAsync(cancellationToken: cancellationToken);

                    healthData["offline_queue_enabled"] = true;
                    healthData["offline_queue_pending"] = queueStatus.PendingCount;
                    healthData["offline_queue_processing"] = queueStatus.ProcessingCount;
                    healthData["offline_queue_failed"] = queueStatus.FailedCount;
                    healthData["offline_queue_completed"] = queueStatus.CompletedCount;

                    // Alert if queue has stale items
                    if (queueStatus.PendingCount > 50)
                    {
                        issues.Add($"CRITICAL: Offline queue has {queueStatus.PendingCount} pending items - possible connectivity issue");
                    }
                    else if (queueStatus.PendingCount > 10)
                    {
                        issues.Add($"Offline queue has {queueStatus.PendingCount} pending items");
                    }

                    // Alert if there are failed items
                    if (queueStatus.FailedCount > 0)
                    {
                        issues.Add($"Offline queue has {queueStatus.FailedCount} failed items requiring attention");
                    }
                }
                catch (Exception ex)
                {
                    // A status read failure is logged and stored in the data but adds no issue, so
                    // it never changes the verdict.
                    _logger.LogWarning(ex, "Failed to get offline queue status");
                    healthData["offline_queue_enabled"] = true;
                    healthData["offline_queue_error"] = ex.Message;
                }
            }
            else
            {
                healthData["offline_queue_enabled"] = false;
            }

            // Determine overall health status
            if (issues.Count == 0)
            {
                return HealthCheckResult.Healthy("FDMS system is healthy", healthData);
            }
            else if (issues.Any(i => i.Contains("CRITICAL") || i.Contains("expired")))
            {
                return HealthCheckResult.Unhealthy(
                    $"FDMS system has critical issues: {string.Join("; ", issues)}",
                    data: healthData);
            }
            else
            {
                return HealthCheckResult.Degraded($"FDMS system has warnings: {string.Join("; ", issues)}", data: healthData);
            }
        }
        catch (Exception ex)
        {
            // Covers exceptions from configuration, certificate loading, catalogue lookup or the
            // fiscal day query. The data gathered up to that point is returned with the error.
            _logger.LogError(ex, "Error during FDMS health check");
            healthData["error"] = ex.Message;
            return HealthCheckResult.Unhealthy($"FDMS health check failed: {ex.Message}", ex, healthData);
        }
    }
}
