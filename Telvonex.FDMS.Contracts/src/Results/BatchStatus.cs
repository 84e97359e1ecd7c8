namespace Telvonex.FDMS.Contracts.Results;

/// <summary>Batch file processing status. Maps to ILM submit_file / get_status states.</summary>
public enum BatchStatus
{
    /// <summary>Batch accepted by FDMS and queued for processing.</summary>
    Queued,
    /// <summary>Batch is currently being processed by FDMS.</summary>
    Processing,
    /// <summary>All receipts in batch were processed successfully.</summary>
    Completed,
    /// <summary>Batch processing failed (bad signature, invalid format, etc.).</summary>
    Failed,
    /// <summary>Some receipts succeeded, some failed.</summary>
    PartiallyCompleted
}
