using Telvonex.FDMS.Contracts.Models.Dtos;
using System.Security.Cryptography;

namespace Telvonex.FDMS.Contracts.Extensions;

/// <summary>
/// Receipt extension methods for common operations
/// </summary>
public static class ReceiptExtensions
{
    /// <summary>
    /// Generates the QR code URL for fiscal receipt verification
    /// Format: {qrBaseUrl}/{deviceID(10)}{ddMMyyyy}{receiptGlobalNo(10)}{MD5Hash(16)}
    /// </summary>
    public static string GenerateQrCodeUrl(this Receipt receipt, string qrBaseUrl, int deviceId)
    {
        // The hash segment is taken from the signature bytes, so an unsigned receipt cannot
        // produce a code.
        if (receipt.ReceiptDeviceSignature?.Signature == null)
            throw new InvalidOperationException("Receipt must be signed before generating QR code.");

        var qrUrl = qrBaseUrl.TrimEnd('/') + "/";

        // Device ID - 10 digits (pad with leading zeros)
        var deviceIdStr = deviceId.ToString().PadLeft(10, '0');
        // PadLeft never shortens, so this only trims when the ID has more than ten digits; 12345
        // becomes "0000012345".
        if (deviceIdStr.Length > 10)
            deviceIdStr = deviceIdStr.Substring(deviceIdStr.Length - 10); // Keep last 10 digits

        // Date - ddMMyyyy (8 digits)
        var dateStr = receipt.ReceiptDate.ToString("ddMMyyyy");

        // Receipt Global No - 10 digits (pad with leading zeros)
        var globalNoStr = receipt.ReceiptGlobalNo.ToString("D10");

        // Signature Hash - MD5 of the signature (first 16 characters in hex)
        var signatureHash = Convert.ToHexString(MD5.HashData(receipt.ReceiptDeviceSignature.Signature))
                                   .Substring(0, 16)
                                   .ToUpperInvariant();

        // Combine all parts
        return $"{qrUrl}{deviceIdStr}{dateStr}{globalNoStr}{signatureHash}";
    }

    /// <summary>
    /// Gets the verification code (human-readable version)
    /// </summary>
    public static string GetVerificationCode(this Receipt receipt, int deviceId)
    {
        if (receipt.ReceiptDeviceSignature?.Signature == null)
            throw new InvalidOperationException("Receipt must be signed before generating verification code.");

        // This must stay the same hash and truncation as the QR URL, so the printed code matches
        // the URL's last 16 characters.
        var hash = Convert.ToHexString(MD5.HashData(receipt.ReceiptDeviceSignature.Signature))
                          .Substring(0, 16)
                          .ToUpperInvariant();

        // Split into groups of 4 for readability
        return $"{hash.Substring(0, 4)}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}";
    }

    /// <summary>
    /// Validates that payments sum to receipt total
    /// </summary>
    public static bool IsPaymentBalanced(this Receipt receipt)
    {
        // A null payment list sums to zero, so such a receipt balances only when its total is
        // under 0.01.
        var totalPayments = receipt.ReceiptPayments?.Sum(p => p.PaymentAmount) ?? 0;

        // Allow small rounding differences (0.01)
        return Math.Abs(receipt.ReceiptTotal - totalPayments) < 0.01m;
    }

    /// <summary>
    /// Validates that taxes are correctly calculated
    /// </summary>
    public static bool AreTaxesCorrect(this Receipt receipt)
    {
        // Missing tax or line collections count as incorrect, not as vacuously correct.
        if (receipt.ReceiptTaxes == null || receipt.ReceiptLines == null)
            return false;

        foreach (var tax in receipt.ReceiptTaxes)
        {
            // Tax rows with no matching lines are skipped, and lines whose tax has no row are
            // never checked.
            var lines = receipt.ReceiptLines.Where(l => l.TaxId == tax.TaxId).ToList();
            if (lines.Count == 0)
                continue;

            // Sum line totals for all lines with this tax ID
            var calculatedAmountWithTax = lines.Sum(l => l.ReceiptLineTotal);

            // 1. Check salesAmountWithTax
            if (Math.Abs(calculatedAmountWithTax - tax.SalesAmountWithTax) >= 0.01m)
                return false;

            // 2. Check taxAmount — extracted from tax-inclusive line totals,
            //    or added on top of tax-exclusive ones.
            var taxRate = (tax.TaxPercent ?? 0m) / 100m;
            decimal calculatedTaxAmount;
            // Inclusive: 115.00 at 15% holds 115 × 0.15 / 1.15 = 15.00 tax. Exclusive: 100.00 at
            // 15% adds 15.00. A null percent is treated as 0%, giving zero tax.
            if (receipt.ReceiptLinesTaxInclusive)
                calculatedTaxAmount = taxRate == 0m
                    ? 0m
                    : calculatedAmountWithTax * taxRate / (1 + taxRate);
            else
                calculatedTaxAmount = calculatedAmountWithTax * taxRate;

            // Differences of 0.01 or more fail, so each tax must agree to within one cent.
            if (Math.Abs(calculatedTaxAmount - tax.TaxAmount) >= 0.01m)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Gets a summary string for logging
    /// </summary>
    public static string GetSummary(this Receipt receipt)
    {
        return $"{receipt.ReceiptType} #{receipt.ReceiptGlobalNo} | " +
               $"{receipt.ReceiptCurrency} {receipt.ReceiptTotal:N2} | " +
               $"{receipt.ReceiptLines?.Count ?? 0} lines | " +
               $"{receipt.ReceiptDate:yyyy-MM-dd HH:mm:ss}";
    }
}
