/*
 * Records one workflow failure with its workflow id, type, message and optional stack trace. Its
 * setters are private, so the fields are filled through Create, which stamps the current UTC time
 * in Unix milliseconds.
 */
using System;
using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.SharedKernel.Domain;

public class WorkflowErrorLog : BaseEntity
{
    public Guid WorkflowId { get; private set; }
    public string WorkflowType { get; private set; } = string.Empty;
    public string FullErrorMessage { get; private set; } = string.Empty;
    public string? StackTrace { get; private set; }
    public long OccurredTimestamp { get; private set; }

    /// <summary>
    /// When stackTrace is omitted, StackTrace stays null.
    /// </summary>
    public static WorkflowErrorLog Create(
        Guid workflowId,
        string workflowType,
        string fullErrorMessage,
        string? stackTrace = null)
        => new()
        {
            WorkflowId = workflowId,
            WorkflowType = workflowType,
            FullErrorMessage = fullErrorMessage,
            StackTrace = stackTrace,
            OccurredTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
}
