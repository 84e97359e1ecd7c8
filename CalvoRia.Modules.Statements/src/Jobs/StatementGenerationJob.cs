/*
 * Runs the statement generation handler as a Hangfire job, logging start and finish, and converts
 * an error result into an exception so the job's retry attributes take effect.
 */
using CalvoRia.Modules.Statements.Features.Statements;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Jobs;

/// <summary>
/// Background job for generating monthly statements.
/// This job is triggered by a Hangfire recurring job.
/// </summary>
public class StatementGenerationJob
{
    private readonly StatementGenerationHandler handler;
    private readonly ILogger<StatementGenerationJob> logger;

    public StatementGenerationJob(
        StatementGenerationHandler handler,
        ILogger<StatementGenerationJob> logger)
    {
        this.handler = handler;
        this.logger = logger;
    }

    /// <summary>
    /// Executes the statement generation process.
    /// </summary>
    [JobDisplayName("Statement Generation")]
    [Queue("default")]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(
        Attempts = 3,
        DelaysInSeconds = [60, 300, 900],
        OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Statement generation job starting");

        // Passes only the cancellation token, so the handler's other parameters keep their
        // defaults.
        var result = await handler.ExecuteAsync(
            cancellationToken: cancellationToken);

        if (result.IsError)
        {
            var errorMessages = string.Join(", ", result.Errors.Select(e => e.Description));
            logger.LogError("Statement generation job failed: {Errors}", errorMessages);

            // Throwing is what makes Hangfire count the run as failed and retry it after 60, 300
            // and 900 seconds before marking it failed; returning normally here would record the
            // run as successful despite the errors.
            throw new InvalidOperationException($"Statement generation failed: {errorMessages}");
        }

        logger.LogInformation("Statement generation job completed successfully");
    }
}
