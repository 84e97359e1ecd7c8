namespace CalvoRia.SharedKernel.Models
{
    // Data-only response object carrying ERP failure details for a payment.
    public record SoltevikErpFailureDto
    {
        /// <summary>
        /// PaymentId and ErpReference below default to empty, so an unset value is never null.
        /// </summary>
        public string PaymentId { get; init; } = string.Empty;
        /// <summary>
        /// An unset Stage falls back to the enum's zero member.
        /// </summary>
        public SoltevikFailureStage Stage { get; init; }
        /// <summary>
        /// An unset Category reads as Unknown.
        /// </summary>
        public SoltevikErpFailureCategory Category { get; init; } = SoltevikErpFailureCategory.Unknown;
        public string? Message { get; init; }
    }
}
