using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Builds the canonical strings that are hashed and signed for receipts and fiscal day closures.
/// </summary>
internal interface ISignatureStringBuilder
{
    /// <summary>
    /// Builds the signature string of a receipt, chained to the previous receipt's hash.
    /// </summary>
    string BuildReceiptSignatureString(Receipt receipt, int deviceId, string? previousReceiptHash);

    /// <summary>
    /// Builds the signature string of a fiscal day closure.
    /// </summary>
    string BuildFiscalDaySignatureString(FiscalDayClosureData data);
}
