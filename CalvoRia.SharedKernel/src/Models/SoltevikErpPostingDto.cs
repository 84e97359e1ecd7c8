using System;

namespace CalvoRia.SharedKernel.Models
{
    // Data-only response object carrying ERP posting details for a payment. BookedAmount, ExchangeRate
    // and PostedAt are nullable so callers can distinguish "not present" from an actual value.
    public record SoltevikErpPostingDto
    {
        public string PaymentId { get; init; } = string.Empty;
        public string ErpReference { get; init; } = string.Empty;
        public decimal? BookedAmount { get; init; }
        public string? BookedCurrency { get; init; }
        public decimal? ExchangeRate { get; init; }
        /// <summary>
        /// Record equality compares PostedAt as an instant, ignoring its offset.
        /// </summary>
        public DateTimeOffset? PostedAt { get; init; }
    }
}
