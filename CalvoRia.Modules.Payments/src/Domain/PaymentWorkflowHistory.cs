using System.ComponentModel.DataAnnotations.Schema;
using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.Modules.Payments.Domain;

/// <summary>One step in a payment workflow's life: which job moved it, from which status to which.</summary>
public class PaymentWorkflowHistory : BaseEntity
{
    public Guid PaymentWorkflowId { get; set; }
    public long TimestampMs { get; set; }
    public string JobName { get; set; } = string.Empty;
    public bool IsError { get; set; }
    public string Message { get; set; } = string.Empty;
    public PaymentWorkflowStatus? OldStatus { get; set; }
    public PaymentWorkflowStatus NewStatus { get; set; }

    [NotMapped]
    public DateTimeOffset Timestamp
    {
        get => DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs);
        set => TimestampMs = value.ToUnixTimeMilliseconds();
    }
}
