/*
 * File-submission reply; only OperationId is required, and a missing SubmittedAt stays
 * DateTime.MinValue.
 */
namespace Telvonex.FDMS.Contracts.Models.Responses;

internal class SubmitFileResponse
{
    public required string OperationId { get; set; }

    public DateTime SubmittedAt { get; set; }
}
