using CalvoRia.Modules.Statements.Features.Statements;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Jobs;

/// <summary>
/// Background job for distributing generated statements via the configured
/// distribution channels (PDF export, email, or both).
///
/// <para>
/// Scheduling is per channel. <see cref="ExecuteAsync"/> runs every
/// scheduled channel in one pass; <see cref="ExecuteChannelAsync"/>
/// runs exactly one channel and backs the independent per-channel recurring jobs
/// keyed off the per-channel cron settings.
/// </para>
///
/// <para>
/// Every run first validates the distribution configuration (pre-flight).
/// When validation fails the run logs the reasons and is skipped.
/// </para>
/// </summary>
public class StatementDistributionJob
{
    /// <summary>
    /// Both public entry points share this handler; the channel overload calls
    /// ExecuteScheduledAsync, the all-channels overload calls ExecuteAsync.
    /// </summary>
    private readonly StatementDistributionHandler handler;
    private readonly IDistributionPreflightService preflightService;
    private readonly ILogger<StatementDistributionJob> logger;
    /// <summary>
    /// Shared resource name for DisableConcurrentExecution on both entry points, so an all-channels
    /// pass and any single-channel run serialise on one lock. Renaming it on one attribute alone
    /// would let them overlap.
    /// </summary>
    private const string DistributionLock = "statement-distribution";

    public StatementDistributionJob(
        StatementDistributionHandler handler,
        IDistributionPreflightService preflightService,
        ILogger<StatementDistributionJob> logger)
    {
        this.handler = handler;
        this.preflightService = preflightService;
        this.logger = logger;
    }

    /// <summary>
    /// Runs one pass over every enabled, scheduled channel. The pre-flight and
    /// the channels run inside a single <c>DisableConcurrentExecution</c> lock
    /// (600s timeout) so a pass can't overlap another channel executing
    /// concurrently.
    /// </summary>
    [JobDisplayName("Statement Distribution")]
    [Queue("default")]
    [DisableConcurrentExecution(DistributionLock, 600)]
    [AutomaticRetry(
        Attempts = 3,
        DelaysInSeconds = [60, 300, 900],
        OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public Task ExecuteAsync(CancellationToken cancellationToken = default)
        => RunAsync(channel: null, cancellationToken);

    /// <summary>
    /// Runs exactly one distribution channel — the target of the per-channel
    /// recurring jobs driven by the per-channel cron settings.
    /// Honours the same <c>DisableConcurrentExecution</c> lock as the
    /// all-channels job, so a channel run can't overlap another channel's
    /// execution.
    /// </summary>
    [JobDisplayName("Statements via {0}")]
    [Queue("default")]
    [DisableConcurrentExecution(DistributionLock, 600)]
    [AutomaticRetry(
        Attempts = 3,
        DelaysInSeconds = [60, 300, 900],
        OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public Task ExecuteChannelAsync(
        DistributionChannel channel,
        CancellationToken cancellationToken = default)
        => RunAsync(channel, cancellationToken);

    /// <summary>
    /// A null channel means an all-channels pass; a value means exactly one channel. Pre-flight
    /// runs first in both cases and gates everything else.
    /// </summary>
    private async Task RunAsync(
        DistributionChannel? channel,
        CancellationToken cancellationToken)
    {
        // Used only as a log tag, e.g. "Email" for a channel run or "all channels" for the pass.
        var scope = channel?.ToString() ?? "all channels";
        logger.LogInformation("Statement distribution job starting ({Channels})", scope);

        // Pre-flight: skip the run with an error log when distribution can't possibly work.
        var preflight = await preflightService.ValidateAsync(cancellationToken);
        // A failed pre-flight returns normally instead of throwing, so Hangfire marks the run
        // succeeded and AutomaticRetry does not spend its three attempts on a configuration
        // problem that retrying cannot fix.
        if (preflight.IsError)
        {
            var reasons = string.Join("; ", preflight.Errors.Select(e => e.Description));
            logger.LogError(
                "Distribution job skipped — pre-flight validation failed. " +
                "Fix configuration before statements can be distributed: {Errors}",
                reasons);
            return;
        }

        // Scheduled channel runs pass no email override (emailTo: null).
        var result = channel is { } ch
            ? await handler.ExecuteScheduledAsync(ch, null, cancellationToken)
            : await handler.ExecuteAsync(cancellationToken);

        // Handler errors throw so Hangfire retries after 60, 300 and 900 seconds and then fails
        // the job; a failed pre-flight returns early and never reaches this point.
        if (result.IsError)
        {
            var errorMessages = string.Join(", ", result.Errors.Select(e => e.Description));
            logger.LogError("Statement distribution job ({Channels}) failed: {Errors}", scope, errorMessages);
            // The message repeats the joined error descriptions so they show in the Hangfire job
            // state as well as in the log.
            throw new InvalidOperationException($"Statement distribution failed: {errorMessages}");
        }

        logger.LogInformation(
            "Statement distribution job completed successfully ({Channels})", scope);
    }
}
