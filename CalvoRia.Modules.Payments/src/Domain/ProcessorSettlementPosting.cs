using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.Modules.Payments.Domain;

public enum ProcessorSettlementPostingStatus
{
    Pending,
    Posted,
    Skipped,
    Failed
}

/// <summary>
/// A processor settlement fetched from Soltevik and its posting to the ERP (net and fee legs).
/// One row per settlement; a restated settlement overwrites its figures until it is posted.
/// </summary>
public class ProcessorSettlementPosting : BaseEntity
{
    public Guid SettlementId { get; set; }
    public string PaymentProcessorName { get; set; } = string.Empty;
    public string PaymentProcessorCode { get; set; } = string.Empty;
    public DateOnly SettlementDate { get; set; }
    public DateOnly ReconDate { get; set; }
    public string TransferReference { get; set; } = string.Empty;
    public string? CreditedAccountMasked { get; set; }
    public bool CreditedAccountRecognised { get; set; }
    public string Currency { get; set; } = string.Empty;
    public decimal GrossAmount { get; set; }
    public decimal FeeAmount { get; set; }
    public decimal NetAmount { get; set; }
    public bool IsBalanced { get; set; }
    public ProcessorSettlementPostingStatus Status { get; set; }
    public string? SkipReason { get; set; }
    public string? NetErpReference { get; set; }
    public string? FeeErpReference { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public long CreatedTimestamp { get; set; }
    public long? LastAttemptTimestamp { get; set; }
    public long? PostedTimestamp { get; set; }
}
