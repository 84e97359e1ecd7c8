using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Fiscalization.Features.FiscalDay;
using CalvoRia.Modules.Fiscalization.Services;
using ErrorOr;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Jobs;

/// <summary>
/// Background jobs for FDMS fiscal day lifecycle management.
/// </summary>
/// <remarks>
/// Thin orchestrators that delegate to async Handler classes.
/// <see cref="OpenFiscalDayAsync"/> and <see cref="CloseFiscalDayAsync"/> are recurring
/// trigger jobs that dispatch work to a child Enqueue job. The inner methods
/// are decorated with <see cref="AutomaticRetryAttribute"/> to define their retry schedule.
/// </remarks>
public class FiscalDayManagementJob
{
    private readonly FiscalDayOpenHandler _openHandler;
    private readonly FiscalDayCloseHandler _closeHandler;
    private readonly FdmsConfigurationService _configurationService;
    private readonly IBackgroundJobClient _backgroundJobs;
    private readonly ILogger<FiscalDayManagementJob> _logger;

    /// <summary>
    /// The trigger and child jobs must agree on this one format, because the date travels between
    /// them as text.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    // ── Constructor (DI) ─────────────────────────────────────────────────────

    public FiscalDayManagementJob(
        FiscalDayOpenHandler openHandler,
        FiscalDayCloseHandler closeHandler,
        FdmsConfigurationService configurationService,
        IBackgroundJobClient backgroundJobs,
        ILogger<FiscalDayManagementJob> logger)
    {
        _openHandler = openHandler;
        _closeHandler = closeHandler;
        _configurationService = configurationService;
        _backgroundJobs = backgroundJobs;
        _logger = logger;
    }

    // ── Public methods ─────────────────────────────────────────────────────

    /// <summary>
    /// Recurring trigger job: checks FDMS is enabled, then enqueues the heavy work.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public Task OpenFiscalDayAsync(CancellationToken cancellationToken = default)
    {
        if (!_configurationService.IsFdmsEnabled())
        {
            _logger.LogDebug("FDMS is disabled, skipping fiscal day open");
            return Task.CompletedTask;
        }

        // The date is fixed here, at trigger time, and passed to the child job as a string, so a
        // retry that runs after midnight still acts on the day that was scheduled.
        var targetDate = Today();

        _logger
            .LogInformation("Fiscal day open job starting for {FiscalDate}",
                targetDate);

        // The child job gets CancellationToken.None in its serialized arguments, and its own retry
        // policy applies. This trigger has zero retries, so it is never re-run and never enqueues
        // a duplicate.
        _backgroundJobs.Enqueue<FiscalDayManagementJob>(
            job => job.OpenFiscalDayForDateAsync(targetDate, CancellationToken.None));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Recurring trigger job: checks FDMS is enabled, then enqueues the heavy work.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public Task CloseFiscalDayAsync(CancellationToken cancellationToken = default)
    {
        if (!_configurationService.IsFdmsEnabled())
        {
            _logger.LogDebug("FDMS is disabled, skipping fiscal day close");
            return Task.CompletedTask;
        }

        // Same rule as the open trigger: with the default 23:00 schedule, a retry 15 minutes later
        // still closes the intended day and not the next one.
        var targetDate = Today();

        _logger
            .LogInformation("Fiscal day close job starting for {FiscalDate}",
                targetDate);

        _backgroundJobs.Enqueue<FiscalDayManagementJob>(
            job => job.CloseFiscalDayForDateAsync(targetDate, CancellationToken.None));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Enqueue job: performs the actual fiscal day open.
    /// Retries up to 3 times with increasing delays on failure.
    /// </summary>
    [AutomaticRetry(
        Attempts = 3,
        DelaysInSeconds = [60, 300, 900],
        OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task OpenFiscalDayForDateAsync(
        string fiscalDate,
        CancellationToken cancellationToken = default)
    {
        // This is checked again because the job may run minutes after it was enqueued. If FDMS is
        // switched off in the meantime, the queued open does nothing.
        if (!_configurationService.IsFdmsEnabled())
        {
            _logger.LogDebug("FDMS is disabled, skipping fiscal day open");
            return;
        }

        // This throws FormatException on anything other than yyyy-MM-dd. That failure goes through
        // the same three retries as a handler error.
        var targetDate = ParseDate(fiscalDate);

        var openResult = await _openHandler.ExecuteAsync(
            targetDate,
            cancellationToken);

        if (openResult.IsError)
        {
            var errors = string.Join(
                ", ",
                openResult.Errors.Select(e => e.Description));

            _logger.LogError(
                "Fiscal day open failed for {FiscalDate}: {Errors}",
                fiscalDate, errors);

            // The exception is needed so that Hangfire counts the attempt as failed. It then
            // retries after 60 s, 300 s and 900 s, about 21 minutes in total, and after the fourth
            // failure the job is marked Failed.
            throw new InvalidOperationException(
                $"Fiscal day open failed for {fiscalDate}: {errors}");
        }

        _logger
            .LogInformation("Fiscal day open operation completed successfully for {FiscalDate}",
                fiscalDate);
    }

    /// <summary>
    /// Enqueue job: performs the actual fiscal day close.
    /// Retries up to 3 times with increasing delays on failure.
    /// </summary>
    [AutomaticRetry(
        Attempts = 3,
        DelaysInSeconds = [60, 300, 900],
        OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task CloseFiscalDayForDateAsync(
        string fiscalDate,
        CancellationToken cancellationToken = default)
    {
        // This check is repeated at run time for the same reason as in the open job.
        if (!_configurationService.IsFdmsEnabled())
        {
            _logger.LogDebug("FDMS is disabled, skipping fiscal day close");
            return;
        }

        var targetDate = ParseDate(fiscalDate);

        var closeResult = await _closeHandler.ExecuteAsync(
            targetDate,
            cancellationToken);

        if (closeResult.IsError)
        {
            var errors = string.Join(
                ", ",
                closeResult.Errors.Select(e => e.Description));

            _logger.LogError(
                "Fiscal day close failed for {FiscalDate}: {Errors}",
                fiscalDate, errors);

            // This throws so that Hangfire applies the retry schedule. Returning normally here
            // would mark a failed close as succeeded.
            throw new InvalidOperationException(
                $"Fiscal day close failed for {fiscalDate}: {errors}");
        }

        _logger.LogInformation(
            "Fiscal day close operation completed successfully for {FiscalDate}",
            fiscalDate);
    }

    // ── Private helpers ─────────────────────────────────────────────────────

    private static string Today()
        => DateOnly.FromDateTime(DateTime.Today)
                   .ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// This is the inverse of Today(), and both use the invariant culture, so the round trip does
    /// not depend on the server locale.
    /// </summary>
    private static DateOnly ParseDate(string fiscalDate)
        => DateOnly.ParseExact(
            fiscalDate,
            DateFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None);
}
