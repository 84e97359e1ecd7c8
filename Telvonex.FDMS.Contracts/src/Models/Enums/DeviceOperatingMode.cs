namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>Device operating mode per Appendix C Section 4. Online Mode: submitReceipt works. Offline Mode: submitReceipt NOT permitted; batch only.</summary>
public enum DeviceOperatingMode
{
    /// <summary>Device is online; receipts submitted via <c>submitreceipt</c> in real time.</summary>
    Online,

    /// <summary>Device is offline; receipts must be submitted via <c>submitfile</c> (batch).</summary>
    Offline
}
