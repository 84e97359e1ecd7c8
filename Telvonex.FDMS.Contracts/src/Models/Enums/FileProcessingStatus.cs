namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>
/// ZIMRA getfilestatus response status values.
/// </summary>
public enum FileProcessingStatus
{
    /// <summary>File is being processed.</summary>
    FileProcessingInProgress = 0,
    /// <summary>All receipts in file were processed successfully.</summary>
    FileProcessingIsSuccessful = 1,
    /// <summary>Some receipts failed processing.</summary>
    FileProcessingWithErrors = 2,
    /// <summary>Waiting for a preceding file to be processed first.</summary>
    WaitingForPreviousFile = 3
}
