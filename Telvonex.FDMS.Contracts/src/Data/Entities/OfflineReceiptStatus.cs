namespace Telvonex.FDMS.Contracts.Data.Entities;

/// <summary>Status of an offline queued receipt.</summary>
public enum OfflineReceiptStatus
{
    /// <summary>Receipt is queued and waiting to be submitted.</summary>
    Pending,

    /// <summary>Queue processor is actively attempting submission.</summary>
    Processing,

    /// <summary>Receipt was successfully submitted to ZIMRA.</summary>
    Completed,

    /// <summary>Submission failed after all retries. May still be flushed manually.</summary>
    Failed
}
