/*
 * Immutable outcome of one ERP posting: a success flag, an optional reference or error message,
 * and the posting timestamp.
 */
namespace CalvoRia.SharedKernel.Models;

public record ErpPostingResultDto
{
    public bool Success { get; init; }
    public string? PostingReference { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset PostedAt { get; init; }
}
