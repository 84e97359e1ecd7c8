using System;

namespace CalvoRia.SharedKernel.Models
{
    // Data-only response object for a payment. Only the first six values are set through the constructor;
    // the remaining properties are set through initializers.
    public record SoltevikPaymentDto(
        string UniqueNo,
        string BillNo,
        string RRN,
        decimal Amount,
        string Currency,
        DateTimeOffset PaymentDate
        )
    {
        /// <summary>
        /// Id is outside the constructor, so it stays Guid.Empty unless an initializer sets it.
        /// </summary>
        public Guid Id { get; init; }
        public string? ServiceProvider { get; init; }
        /// <summary>
        /// Unlike the ERP DTOs, PaymentId here may be null.
        /// </summary>
        public string? PaymentId { get; init; }
        public string? AccountNumber { get; init; }
        public string? PaymentMethod { get; init; }
        public string? Status { get; init; }
        public string? Reference { get; init; }
        public string? Description { get; init; }
    }
}
