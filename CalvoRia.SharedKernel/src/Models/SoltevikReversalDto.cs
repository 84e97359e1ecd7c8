/*
 * Records one reversal of a payment: when it happened, its category and reason, and optional
 * reference numbers.
 */
namespace CalvoRia.SharedKernel.Models
{
    public record SoltevikReversalDto
    {
        public Guid Id { get; init; }
        public Guid PaymentId { get; init; }
        /// <summary>
        /// These reference strings are nullable but start empty, so each is null only when
        /// explicitly set to null.
        /// </summary>
        public string? Rrn { get; init; } = string.Empty;
        public string? BillNo { get; init; } = string.Empty;
        public string? UniqueNo { get; init; } = string.Empty;
        public DateTimeOffset ReversedAt { get; init; }
        public string Category { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
    }
}
