/*
 * Builds one FdmsDeviceOverview snapshot of a fiscal device from several sources: the local FDMS
 * configuration, the SDK's cached config, fiscal day status, offline queue and server health, a
 * scoped state store for receipt counters, and the tax catalog. GetAsync runs these reads one
 * after another, and the readers turn failed results into null or empty parts of the overview. The
 * public static helpers take all their input as arguments and turn configuration or an overview
 * into display text.
 */
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;
using CalvoRia.SharedKernel.Configuration;

using ErrorOr;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Gathers everything the "FDMS Device" page shows, so the page stays a
/// display.
///
/// <para>
/// Every source is optional and best-effort. What cannot be read is left
/// out, and where the reason is known it is recorded on the overview.
/// </para>
/// </summary>
public sealed class FdmsDeviceOverviewService
{
    /// <summary>
    /// Caps RecentErrors at the five newest receipts that carry an error message.
    /// </summary>
    private const int RecentErrorLimit = 5;

    private readonly IFdmsSdk _sdk;
    private readonly FdmsConfigurationService _configurationService;
    private readonly IDeviceTaxCatalog _taxCatalog;
    /// <summary>
    /// The state store is resolved per call from a fresh scope rather than injected, and it may not
    /// be registered at all.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<FdmsDeviceOverviewService> _logger;

    public FdmsDeviceOverviewService(
        IFdmsSdk sdk,
        FdmsConfigurationService configurationService,
        IDeviceTaxCatalog taxCatalog,
        IServiceScopeFactory scopeFactory,
        ILogger<FdmsDeviceOverviewService> logger)
    {
        _sdk = sdk;
        _configurationService = configurationService;
        _taxCatalog = taxCatalog;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// When refreshConfig is true, the device configuration is fetched from the server before the
    /// cache is read. Without it, the page shows whatever the cache already holds. FDMS being
    /// disabled, or a configuration error, ends the call early with a minimal overview.
    /// </summary>
    public async Task<FdmsDeviceOverview> GetAsync(
        bool refreshConfig = false,
        CancellationToken cancellationToken = default)
    {
        if (!_configurationService.IsFdmsEnabled())
        {
            return new FdmsDeviceOverview { IsEnabled = false };
        }

        var configResult = _configurationService.GetFdmsConfiguration();
        if (configResult.IsError)
        {
            return new FdmsDeviceOverview
            {
                IsEnabled = true,
                ConfigurationErrors = configResult.Errors.Select(e => e.Description).ToList(),
            };
        }

        var config = configResult.Value;
        var deviceId = config.DeviceId;
        // Taken before any await, so ConfigAge is measured from the start of the call. For
        // example, a cache refreshed at 10:00 and a call at 10:05 give an age of five minutes.
        var checkedAt = DateTime.UtcNow;
        // Ends up as ServerUnreachableReason. It holds at most one reason, with a refresh failure
        // taking priority.
        string? configError = null;

        if (refreshConfig)
        {
            // The refreshed value itself is not used here; the cached config read below is what
            // the overview shows.
            var refreshed = await _sdk.Device.GetConfigAsync(deviceId, cancellationToken);
            if (refreshed.IsFailure)
            {
                // ZIMRA being unreachable is exactly when this page gets looked at.
                configError = string.Join("; ", refreshed.Errors.Select(e => e.Message));
                _logger.LogWarning("Could not refresh configuration for device {DeviceId}: {Reason}", deviceId, configError);
            }
        }

        var cached = await _sdk.Device.GetCachedConfigAsync(deviceId, cancellationToken);
        var serverDayRead = await ReadServerDayAsync(deviceId, cancellationToken);
        // The fiscal day error is only recorded when the refresh did not already fail, so an
        // earlier reason is never overwritten.
        if (configError is null)
        {
            configError = serverDayRead.error;
        }

        // A failed catalog read becomes an empty RegisteredTaxes list rather than an error on the
        // overview.
        var taxCatalog = await _taxCatalog.GetAsync(deviceId, cancellationToken);

        return new FdmsDeviceOverview
        {
            IsEnabled = true,
            DeviceId = deviceId,
            Environment = config.Environment.ToString(),
            Config = cached,
            ConfigAge = cached is null ? null : checkedAt - cached.RefreshedAt,
            RegisteredTaxes = taxCatalog.IsError ? [] : taxCatalog.Value,
            ServerDay = serverDayRead.day,
            StatusAge = serverDayRead.day is null ? null : TimeSpan.Zero,
            Queue = await ReadQueueAsync(deviceId, cancellationToken),
            ServerUnreachableReason = configError,
            Server = await CheckServerAsync(cancellationToken),
            Connection = DescribeConnection(config),
            Counters = await ReadCountersAsync(deviceId, cancellationToken),
        };
    }

    /// <summary>
    /// The time is taken before the health call and passed into the ServerCheck. The method returns
    /// null both when the check fails and when the server reports it is not available.
    /// </summary>
    private async Task<ServerCheck?> CheckServerAsync(CancellationToken cancellationToken)
    {
        var checkedAt = DateTime.UtcNow;
        var availability = await _sdk.Health.CheckServerAsync(cancellationToken);

        // Unreachable is information, not an error of this page.
        if (availability.IsFailure || !availability.Value.IsAvailable)
        {
            return null;
        }

        var health = availability.Value;
        return new ServerCheck(health.ResponseTimeMs, health.HealthStatus, health.IsSlow, health.ServerTime, checkedAt);
    }

    /// <summary>
    /// The thumbprint wins when both a thumbprint and a file path are set. For example, a path plus
    /// a thumbprint with an empty store gives "CurrentUser store, thumbprint …". A file is only
    /// named when no thumbprint is set.
    /// </summary>
    public static DeviceConnection DescribeConnection(FdmsConfig config)
    {
        string certificate;
        // The store entry (thumbprint) is named when set, as the certificate is read from it when it is
        // there; a file path alone is named as the file.
        if (!string.IsNullOrWhiteSpace(config.DeviceCertificateFilePath) && string.IsNullOrWhiteSpace(config.DeviceCertificateThumbprint))
        {
            certificate = "File: " + config.DeviceCertificateFilePath;
        }
        else if (!string.IsNullOrWhiteSpace(config.DeviceCertificateThumbprint))
        {
            var store = string.IsNullOrWhiteSpace(config.DeviceCertificateStore)
                ? "CurrentUser"
                : config.DeviceCertificateStore;
            certificate = $"{store} store, thumbprint {config.DeviceCertificateThumbprint}";
        }
        else
        {
            certificate = "Not configured";
        }

        return new DeviceConnection(
            FdmsEnvironmentUrls.GetApiUrl(config.Environment),
            config.DeviceName,
            config.DeviceModelVersionNo,
            certificate);
    }

    /// <summary>
    /// Returns null when no store is registered, when the device has no saved state, or when any
    /// read throws. The last value only says whether a last receipt hash is present.
    /// </summary>
    private async Task<ReceiptCounters?> ReadCountersAsync(int deviceId, CancellationToken cancellationToken)
    {
        try
        {
            // The scope, and with it the store, is disposed once the counters have been read,
            // including on the early returns.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var store = scope.ServiceProvider.GetService<IFdmsStateStore>();
            if (store is null)
            {
                return null;
            }

            var state = await store.GetDeviceStateAsync(deviceId, cancellationToken);
            if (state is null)
            {
                return null;
            }

            var inFlight = await store.GetInFlightAsync(deviceId, cancellationToken);

            return new ReceiptCounters(
                state.LastReceiptCounter,
                state.LastReceiptGlobalNo,
                inFlight,
                state.LastSubmittedReceiptDate,
                !string.IsNullOrEmpty(state.LastReceiptHash));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read receipt counters for device {DeviceId}", deviceId);
            return null;
        }
    }

    /// <summary>
    /// Returns the day or the failure reason, never both. Several error messages are joined with ";
    /// ".
    /// </summary>
    private async Task<(ServerFiscalDay? day, string? error)> ReadServerDayAsync(int deviceId, CancellationToken cancellationToken)
    {
        var result = await _sdk.FiscalDay.GetStatusAsync(deviceId, cancellationToken);
        if (result.IsFailure)
        {
            var reason = string.Join("; ", result.Errors.Select(e => e.Message));
            _logger.LogWarning("Could not read fiscal day status for device {DeviceId}: {Reason}", deviceId, reason);
            return (null, reason);
        }

        var status = result.Value;
        return (new ServerFiscalDay(status.FiscalDayNo, status.Status, status.OpenedAt, status.ReceiptCount), null);
    }

    /// <summary>
    /// Returns null when the SDK exposes no offline queue. Unlike ReadCountersAsync, exceptions
    /// from the queue calls are not caught here.
    /// </summary>
    private async Task<QueueSummary?> ReadQueueAsync(int deviceId, CancellationToken cancellationToken)
    {
        if (_sdk.OfflineQueue is null)
        {
            return null;
        }

        var status = await _sdk.OfflineQueue.GetStatusAsync(deviceId, cancellationToken);

        // Only read the pending receipts when there are any.
        var receipts = status.PendingCount > 0
            ? await _sdk.OfflineQueue.GetPendingAsync(deviceId, 0, 100, cancellationToken)
            : [];

        return new QueueSummary(
            status.PendingCount,
            status.ProcessingCount,
            status.FailedCount,
            status.CompletedCount,
            status.OldestPendingAt,
            status.LastSuccessAt,
            RecentErrors(receipts));
    }

    /// <summary>
    /// The receipts whose last delivery attempt left a message behind, newest
    /// first. Read off the persisted columns, so after a restart this is the
    /// same list as before it.
    /// </summary>
    public static IReadOnlyList<QueuedReceiptError> RecentErrors(IEnumerable<OfflineReceipt> receipts)
    {
        // Receipts with a blank or whitespace-only LastError are skipped before ordering. With
        // eight failed receipts, only the five with the latest CreatedAt remain. Permanent
        // failures report no next retry time, since they will not be retried.
        return receipts
            .Where(r => !string.IsNullOrWhiteSpace(r.LastError))
            .OrderByDescending(r => r.CreatedAt)
            .Take(RecentErrorLimit)
            .Select(r => new QueuedReceiptError(
                r.CreatedAt,
                r.AttemptCount,
                r.ReservedGlobalNo,
                r.FiscalDayNo,
                r.LastError!,
                r.IsPermanentFailure ? null : r.NextRetryAt))
            .ToList();
    }

    /// <summary>
    /// Problems that are not errors yet: a clock far enough off the server's
    /// that every receipt's timestamp is wrong, work waiting too long, or an
    /// in-flight marker left over, meaning the fiscal day cannot close.
    /// </summary>
    public static IReadOnlyList<string> DescribeConnectionWarnings(FdmsDeviceOverview overview, DateTime nowUtc)
    {
        // The warnings are independent checks, so zero to three messages come back in a fixed
        // order: clock, queue, in-flight marker.
        var warnings = new List<string>();

        // Duration makes the five-minute threshold apply in both directions, and a positive skew
        // is reported as ahead. A skew of minus 7 minutes 30 seconds reads "7 minutes behind",
        // because the cast truncates.
        if (overview.Server?.ClockSkew is { } skew && skew.Duration() > TimeSpan.FromMinutes(5))
        {
            warnings.Add(
                $"This server's clock is {(int)skew.Duration().TotalMinutes} minutes {(skew > TimeSpan.Zero ? "ahead of" : "behind")} ZIMRA's. " +
                "Receipt and fiscal day times come from this clock — correct the Windows time sync.");
        }

        // OldestPendingAt is converted to UTC before the comparison, so nowUtc must be UTC. A
        // receipt pending for exactly one hour does not warn yet.
        if (overview.Queue?.OldestPendingAt is { } oldest && nowUtc - oldest.ToUniversalTime() > TimeSpan.FromHours(1))
        {
            warnings.Add(
                $"A receipt has been waiting to reach ZIMRA since {oldest.ToLocalTime():g}. " +
                "The fiscal day cannot close until it is delivered; see the send errors on the Queue tab.");
        }

        // Any recorded in-flight global number raises this warning, whatever its value.
        if (overview.Counters?.InFlightGlobalNo is { } inFlight)
        {
            warnings.Add(
                $"Receipt global number {inFlight} was being sent when the service stopped, and its in-flight marker was " +
                "never cleared. The marker counts as an undelivered receipt and blocks closing the fiscal day — escalate " +
                "to Kestrow support rather than re-sending by hand.");
        }

        return warnings;
    }

    /// <summary>
    /// How this installation's record of the fiscal day differs from ZIMRA's,
    /// or null when they agree (or one of them is unknown).
    /// </summary>
    public static string? DescribeMismatch(ServerFiscalDay? server, LocalFiscalDay? local)
    {
        // Either record being unknown means there is nothing to compare.
        if (server is null || local is null)
        {
            return null;
        }

        // A differing day number is reported before status is checked. A local record without a
        // day number skips this check.
        if (local.FiscalDayNo is { } localDay && localDay != server.FiscalDayNo)
        {
            return
                $"ZIMRA has fiscal day {server.FiscalDayNo}; this installation is tracking day {localDay}. " +
                "ZIMRA's record is the one that counts — reconcile before opening another day.";
        }

        var serverOpen = server.Status == FiscalDayStatus.FiscalDayOpened;
        // Only the text "Open", in any case, counts as open locally; every other status is treated
        // as not open.
        var localOpen = string.Equals(local.Status, "Open", StringComparison.OrdinalIgnoreCase);

        // With the same day number and matching open or closed state, the records agree. For
        // example, a server day 42 that is opened and a local status of "Closed" do not agree, and
        // the first message is returned.
        if (serverOpen == localOpen)
        {
            return null;
        }

        return serverOpen
            ? $"ZIMRA still has day {server.FiscalDayNo} open; this installation has it as '{local.Status}'. " +
              "Nothing further can be fiscalised against a day we consider finished."
            : $"ZIMRA reports day {server.FiscalDayNo} as {server.Status}; this installation still has it open. " +
              "Receipts sent against a day ZIMRA has closed will be rejected.";
    }
}
