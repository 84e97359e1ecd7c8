/*
 * Holds the processing result of a submitted file; with no JsonPropertyName attributes, its JSON
 * names come from whatever serializer options are applied.
 */
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal class GetFileStatusResponse
{
    public required string OperationId { get; set; }

    public required FileProcessingStatus Status { get; set; }

    /// <summary>
    /// These numbers are not required, so they read as 0 when the input omits them.
    /// </summary>
    public int FiscalDayNo { get; set; }

    public int FileSequenceNo { get; set; }

    public FileProcessingError? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime? ProcessedAt { get; set; }
}
