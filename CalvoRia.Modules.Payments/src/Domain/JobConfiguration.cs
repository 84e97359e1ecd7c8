using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.Modules.Payments.Domain;

/// <summary>A job's persisted setting or cursor, e.g. <c>PaymentIngestion:LastProcessedPaymentId</c>.</summary>
public class JobConfiguration : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public long LastUpdatedAtTimestamp { get; set; }
    public long ConcurrencyToken { get; set; }
}
