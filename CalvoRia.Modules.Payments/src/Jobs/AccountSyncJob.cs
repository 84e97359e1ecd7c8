/*
 * Runs the account sync handler as a Hangfire job once the "account-sync" capability gate is open.
 * A handler error result becomes an exception so that Hangfire's retry policy applies. Success and
 * failure are both logged with the elapsed time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Payments.Features.Accounts;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using ErrorOr;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Jobs;

/// <summary>
/// Synchronizes accounts from ERP to Payments module.
/// Uses Hangfire's distributed locking to prevent concurrent execution.
/// </summary>
public class AccountSyncJob
{
    private readonly AccountSyncHandler _handler;
    private readonly ISoltevikCapabilities _capabilities;
    private readonly ILogger<AccountSyncJob> _logger;

    public AccountSyncJob(
        AccountSyncHandler handler,
        ISoltevikCapabilities capabilities,
        ILogger<AccountSyncJob> logger)
    {
        _handler = handler;
        _capabilities = capabilities;
        _logger = logger;
    }

    /// <summary>
    /// Hangfire waits up to 600 seconds for the lock that keeps runs from overlapping. Failures are
    /// retried after 300, 900 and 1800 seconds, then the job is marked failed.
    /// </summary>
    [JobDisplayName("Account Sync")]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 3, DelaysInSeconds = new[] { 300, 900, 1800 }, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        if (!await CapabilityGate.IsOpenAsync(_capabilities, "account-sync", "Account Sync", _logger, cancellationToken))
        {
            // Returning normally makes Hangfire record a completed run, so a closed gate triggers
            // no retry.
            return;
        }

        _logger.LogInformation("Starting Account Sync job execution");

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var result = await _handler.ExecuteAsync(cancellationToken);

            if (result.IsError)
            {
                // Two errors described "A" and "B" give "A, B".
                var errorDetails = string.Join(", ", result.Errors.Select(e => e.Description));
                _logger.LogError("Account Sync job failed: {ErrorMessages}", errorDetails);
                // Throw to trigger Hangfire retry
                throw new InvalidOperationException($"Account sync failed: {errorDetails}");
            }

            stopwatch.Stop();
            _logger.LogInformation("Account Sync job completed successfully in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // The exception thrown for a handler error also lands here. It is logged a second time
            // with the elapsed time and then rethrown.
            stopwatch.Stop();
            _logger.LogError(ex, "Account Sync job failed after {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
            throw; // Rethrow to allow Hangfire retry mechanism
        }
    }
}
