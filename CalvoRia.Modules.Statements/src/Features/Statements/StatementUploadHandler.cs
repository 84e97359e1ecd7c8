/*
 * Advances generated statement workflows in one batch. It loads every workflow in
 * Generated_ReadyForDistribution status that has non-empty statement JSON. Workflows that already
 * carry a Soltevik confirmation ID are marked completed, and the rest are marked uploaded under a
 * confirmation ID created locally. Each successful status change, and each exception inside the
 * loop, adds a history row. All of it is written by one SaveChangesAsync after the loop, and a
 * failure outside the loop comes back as an ErrorOr failure rather than an exception.
 */
namespace CalvoRia.Modules.Statements.Features.Statements;

using CalvoRia.Modules.Statements.Application;
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// Handler for marking generated statement JSON as uploaded to Soltevik.
/// Processes statements that have been generated and are ready for distribution.
/// </summary>
public class StatementUploadHandler
{
    /// <summary>
    /// The workflow query does not use AsNoTracking, so status changes made through the workflows'
    /// own methods are picked up by the final SaveChangesAsync along with the added history rows.
    /// </summary>
    private readonly IStatementDbContext _dbContext;
    private readonly ILogger<StatementUploadHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatementUploadHandler"/> class.
    /// </summary>
    /// <param name="dbContext">The database context.</param>
    /// <param name="logger">The logger.</param>
    public StatementUploadHandler(IStatementDbContext dbContext, ILogger<StatementUploadHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Executes the statement upload process by retrieving generated statements and marking them as uploaded or completed.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting statement upload process");

        try
        {
            // Get all generated workflows awaiting distribution
            var workflowsToProcess = await _dbContext.StatementWorkflows
                .Where(w => w.Status == StatementWorkflowStatus.Generated_ReadyForDistribution)
                .Where(w => !string.IsNullOrEmpty(w.GeneratedStatementJson))
                .ToListAsync(cancellationToken);

            // An empty batch returns success before SaveChangesAsync, so nothing is written on
            // runs with no work.
            if (workflowsToProcess.Count == 0)
            {
                _logger.LogInformation("No generated statements found awaiting upload");
                return Result.Success;
            }

            _logger.LogInformation("Found {WorkflowCount} generated statements awaiting upload", workflowsToProcess.Count);

            foreach (var workflow in workflowsToProcess)
            {
                try
                {
                    // The status is captured before any Mark call so that each history row can
                    // hold both the old status and the status the call produced.
                    var originalStatus = workflow.Status;

                    // A non-empty confirmation ID means an earlier run already set it, so this
                    // branch completes the workflow instead of issuing a second ID.
                    if (!string.IsNullOrEmpty(workflow.SoltevikUploadConfirmationId))
                    {
                        // Already uploaded, just mark as completed
                        _logger.LogWarning("Statement for period {Year}-{Month} already uploaded with confirmation {ConfirmationId}. Marking as completed.",
                            workflow.PeriodYear, workflow.PeriodMonth, workflow.SoltevikUploadConfirmationId);
                        var completeResult = workflow.MarkCompleted();

                        // When MarkCompleted rejects the transition, only a warning is logged and
                        // no history row is added for this workflow.
                        if (completeResult.IsError)
                        {
                            _logger.LogWarning("Could not mark statement as completed: {Error}",
                                string.Join(", ", completeResult.Errors.Select(e => e.Description)));
                            continue;
                        }

                        var completeHistory = new StatementWorkflowHistory
                        {
                            StatementWorkflowId = workflow.Id,
                            Timestamp = DateTimeOffset.UtcNow,
                            JobName = nameof(StatementUploadHandler),
                            IsError = false,
                            Message = $"Statement already uploaded with confirmation: {workflow.SoltevikUploadConfirmationId}",
                            OldStatus = originalStatus,
                            NewStatus = workflow.Status
                        };
                        _dbContext.StatementWorkflowHistories.Add(completeHistory);
                        continue;
                    }

                    // Mark as uploaded with a locally generated confirmation ID
                    var confirmationId = $"CONF_{workflow.PeriodYear}{workflow.PeriodMonth:D2}_{Guid.NewGuid():N}";
                    // The ID is built locally with no external call. For period 2024 month 3 it
                    // reads CONF_202403_ followed by the 32 hex digits of a new Guid; D2 pads the
                    // month to two digits.
                    var uploadResult = workflow.MarkUploadedToSoltevik(confirmationId);

                    // A rejected upload transition is handled like a rejected completion: a
                    // warning with the joined error descriptions is logged, no history row is
                    // added, and the loop continues.
                    if (uploadResult.IsError)
                    {
                        _logger.LogWarning("Could not mark statement as uploaded: {Error}",
                            string.Join(", ", uploadResult.Errors.Select(e => e.Description)));
                        continue;
                    }

                    var uploadHistory = new StatementWorkflowHistory
                    {
                        StatementWorkflowId = workflow.Id,
                        Timestamp = DateTimeOffset.UtcNow,
                        JobName = nameof(StatementUploadHandler),
                        IsError = false,
                        Message = $"Statement marked as uploaded. Confirmation ID: {confirmationId}",
                        OldStatus = originalStatus,
                        NewStatus = workflow.Status
                    };
                    _dbContext.StatementWorkflowHistories.Add(uploadHistory);

                    _logger.LogInformation("Marked statement for period {Year}-{Month} as uploaded. Confirmation ID: {ConfirmationId}",
                        workflow.PeriodYear, workflow.PeriodMonth, confirmationId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to upload statement for period {Year}-{Month}",
                        workflow.PeriodYear, workflow.PeriodMonth);

                    // An exception in one workflow records the error, bumps its retry count and
                    // moves it to Failed_Distribution. The other workflows in the batch are still
                    // processed.
                    workflow.RecordError(ex.Message);
                    workflow.IncrementRetry();
                    workflow.MarkFailed(StatementWorkflowStatus.Failed_Distribution, ex.Message);

                    // The old status is written as Generated_ReadyForDistribution because that is
                    // the status the query filtered on.
                    var errorHistory = new StatementWorkflowHistory
                    {
                        StatementWorkflowId = workflow.Id,
                        Timestamp = DateTimeOffset.UtcNow,
                        JobName = nameof(StatementUploadHandler),
                        IsError = true,
                        Message = $"Exception during statement upload: {ex.Message}",
                        OldStatus = StatementWorkflowStatus.Generated_ReadyForDistribution,
                        NewStatus = StatementWorkflowStatus.Failed_Distribution
                    };
                    _dbContext.StatementWorkflowHistories.Add(errorHistory);
                }
            }

            // One save covers every workflow and history row in the batch. If it throws, the outer
            // catch returns a failure and none of this run's changes are stored.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Statement upload process completed for {WorkflowCount} workflows", workflowsToProcess.Count);

            return Result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Statement upload process failed");
            // The error code lets callers identify a whole-run failure, and the exception message
            // is passed on as the description.
            return Error.Failure("StatementUpload.ProcessFailed", ex.Message);
        }
    }
}
