using System.Globalization;
using System.Security.Cryptography;
using Telvonex.FDMS.Contracts.Models.Dtos;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Service for generating receipt QR codes according to ZIMRA specification.
/// QR code format: {qrUrl}{deviceID:10}{date:ddMMyyyy}{globalNo:10}{qrData:16}
/// </summary>
public class ReceiptQrCodeService
{
    private readonly ILogger<ReceiptQrCodeService> logger;

    public ReceiptQrCodeService(ILogger<ReceiptQrCodeService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Generates a QR code for a receipt according to ZIMRA specification
    /// </summary>
    /// <param name="receipt">The receipt to generate QR code for</param>
    /// <param name="deviceId">The device ID</param>
    /// <param name="qrUrl">The QR code URL base</param>
    /// <param name="signature">The signature data containing the cryptogram bytes (8-byte receipt-level parameter)</param>
    /// <returns>The generated QR code or an error</returns>
    public ErrorOr<string> GenerateQrCode(
        Receipt receipt,
        int deviceId,
        string qrUrl,
        SignatureData signature)
    {
        try
        {
            logger.LogDebug("Generating QR code for receipt {InvoiceNo}, device {DeviceId}",
                receipt?.InvoiceNo, deviceId);

            // Validate required parameters
            var validationResult = ValidateInputs(receipt, deviceId, qrUrl, signature);
            if (validationResult.IsError)
            {
                // Validation failures return before any formatting, so the formatters below can
                // assume a non-null receipt, a positive device id, an absolute URL and a non-empty
                // signature.
                return validationResult.Errors;
            }

            // Format device ID with leading zeros (10 digits)
            var formattedDeviceId = FormatDeviceId(deviceId);

            // Format receipt date as ddMMyyyy
            var formattedDate = FormatReceiptDate(receipt.ReceiptDate);

            // Format receipt global number with leading zeros (10 digits)
            var formattedGlobalNo = FormatGlobalNumber(receipt.ReceiptGlobalNo);

            // Generate QR data from signature
            var qrData = GenerateQrData(signature);

            // Concatenate to form the QR code string
            var qrCode = $"{qrUrl}{formattedDeviceId}{formattedDate}{formattedGlobalNo}{qrData}";

            logger.LogDebug("Generated QR code for receipt {InvoiceNo}: {Length} characters",
                receipt.InvoiceNo, qrCode.Length);

            return qrCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error generating QR code for receipt {InvoiceNo}, device {DeviceId}",
                receipt?.InvoiceNo, deviceId);
            // Any exception from formatting or hashing ends up here as a Failure error, so callers
            // of this method never see an exception.
            return Error.Failure("QrCode.GenerationFailed", $"Unexpected error generating QR code: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates inputs for QR code generation
    /// </summary>
    private ErrorOr<Success> ValidateInputs(
        Receipt receipt,
        int deviceId,
        string qrUrl,
        SignatureData signature)
    {
        if (receipt == null)
        {
            logger.LogError("Receipt is null for QR code generation");
            return Error.Validation("QrCode.NullReceipt", "Receipt cannot be null");
        }

        if (deviceId <= 0)
        {
            logger.LogError("Invalid device ID {DeviceId} for QR code generation", deviceId);
            return Error.Validation("QrCode.InvalidDeviceId", "Device ID must be positive");
        }

        if (string.IsNullOrWhiteSpace(qrUrl))
        {
            logger.LogError("QR URL is null or empty for QR code generation");
            return Error.Validation("QrCode.EmptyQrUrl", "QR URL cannot be null or empty");
        }

        // Validate QR URL format
        if (!Uri.TryCreate(qrUrl, UriKind.Absolute, out _))
        {
            logger.LogError("Invalid QR URL format: {QrUrl}", qrUrl);
            return Error.Validation("QrCode.InvalidQrUrl", "QR URL must be a valid absolute URL");
        }

        if (signature == null || signature.Signature == null || signature.Signature.Length == 0)
        {
            logger.LogError("Invalid signature data for QR code generation");
            return Error.Validation("QrCode.InvalidSignature", "Signature data cannot be null or empty");
        }

        return Result.Success;
    }

    /// <summary>
    /// Formats device ID to 10 digits with leading zeros
    /// </summary>
    private static string FormatDeviceId(int deviceId)
    {
        // D10 pads to at least 10 digits but never truncates; since int.MaxValue has 10 digits,
        // every positive device id fits the fixed 10-character field, e.g. 321 becomes
        // "0000000321".
        return deviceId.ToString("D10");
    }

    /// <summary>
    /// Formats receipt date as ddMMyyyy
    /// </summary>
    private static string FormatReceiptDate(DateTime receiptDate)
    {
        // This uses the current culture's calendar, because no format provider is passed;
        // ValidateQrCodeFormat parses the date the same way, so the two stay consistent only under
        // one culture.
        return receiptDate.ToString("ddMMyyyy");
    }

    /// <summary>
    /// Formats global number to 10 digits with leading zeros
    /// </summary>
    private static string FormatGlobalNumber(int globalNo)
    {
        // A negative global number is not rejected in validation and would format as
        // "-0000000042", which is 11 characters and breaks the 44-character layout checked in
        // ValidateQrCodeFormat.
        return globalNo.ToString("D10");
    }

    /// <summary>
    /// Generates QR data from signature.
    /// Takes receipt-level signature data, computes MD5 hash, takes first 8 bytes,
    /// converts each byte to uppercase hex, and concatenates to form 16-character string.
    ///
    /// This implementation follows ZIMRA specification:
    /// 1. Compute MD5 hash of signature bytes (which are receipt-level cryptogram bytes)
    /// 2. Take first 8 bytes of MD5 hash
    /// 3. Convert each byte to uppercase hexadecimal (2 chars per byte)
    /// 4. Concatenate all hex values to form 16-character string
    /// </summary>
    private string GenerateQrData(SignatureData signature)
    {
        try
        {
            logger.LogDebug("Generating QR data from signature of {Length} bytes", signature.Signature.Length);

            // Compute MD5 hash of the receipt-level signature bytes (cryptogram)
            using var md5 = MD5.Create();
            // MD5 always yields 16 bytes, so the first 8 bytes used below are always there.
            var hashBytes = md5.ComputeHash(signature.Signature);

            // Take first 8 bytes of hash and convert to hex
            var qrDataBytes = hashBytes.Take(8).ToArray();
            // Convert.ToHexString emits uppercase, two characters per byte, so 8 bytes give
            // exactly the 16 characters the format requires.
            var qrData = Convert.ToHexString(qrDataBytes);

            logger.LogDebug("Generated QR data: {QrData}", qrData);
            return qrData;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error generating QR data from signature");
            // This rethrows instead of returning an error; the catch in GenerateQrCode turns it
            // into QrCode.GenerationFailed.
            throw new InvalidOperationException("Failed to generate QR data from signature", ex);
        }
    }

    /// <summary>
    /// Validates that a QR code string has the correct format
    /// </summary>
    public ErrorOr<Success> ValidateQrCodeFormat(
        string qrCode,
        int expectedDeviceId,
        string expectedQrUrl)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(qrCode))
            {
                return Error.Validation("QrCode.EmptyCode", "QR code cannot be null or empty");
            }

            // Check if QR code starts with expected URL
            if (!qrCode.StartsWith(expectedQrUrl, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("QR code does not start with expected URL. Expected: {Expected}, Actual start: {Actual}",
                    expectedQrUrl, qrCode.Substring(0, Math.Min(expectedQrUrl.Length, qrCode.Length)));
                return Error.Validation("QrCode.InvalidUrlPrefix", "QR code must start with correct URL");
            }

            // Extract the data part after URL
            var dataPart = qrCode.Substring(expectedQrUrl.Length);

            // QR data should be 10 (deviceID) + 8 (date) + 10 (globalNo) + 16 (qrData) = 44 characters
            if (dataPart.Length != 44)
            {
                logger.LogWarning("QR code has incorrect length after URL. Expected: 44, Actual: {Actual}", dataPart.Length);
                return Error.Validation("QrCode.InvalidLength", $"QR code should have 44 characters after URL, got {dataPart.Length}");
            }

            // Validate device ID portion (first 10 characters)
            var deviceIdPart = dataPart.Substring(0, 10);
            // If the parse fails, parsedDeviceId is 0, and that is the value logged. int.TryParse
            // accepts a leading sign or whitespace, so a field such as " 00000321" still parses.
            if (!int.TryParse(deviceIdPart, out var parsedDeviceId) || parsedDeviceId != expectedDeviceId)
            {
                logger.LogWarning("QR code has incorrect device ID. Expected: {Expected}, Parsed: {Parsed}",
                    expectedDeviceId, parsedDeviceId);
                return Error.Validation("QrCode.InvalidDeviceId", "QR code contains incorrect device ID");
            }

            // Validate date portion (characters 10-17)
            var datePart = dataPart.Substring(10, 8);
            // A null provider means the current culture. The date is only checked for validity and
            // is not compared with any expected receipt date.
            if (!DateTime.TryParseExact(datePart, "ddMMyyyy", null, DateTimeStyles.None, out _))
            {
                logger.LogWarning("QR code has invalid date format: {DateSection}", datePart);
                return Error.Validation("QrCode.InvalidDateFormat", "QR code contains invalid date format");
            }

            // Validate global number portion (characters 18-27)
            var globalNoPart = dataPart.Substring(18, 10);
            // Only that the field parses is checked; the value is not compared with an expected
            // global number.
            if (!int.TryParse(globalNoPart, out _))
            {
                logger.LogWarning("QR code has invalid global number format: {GlobalNoSection}", globalNoPart);
                return Error.Validation("QrCode.InvalidGlobalNo", "QR code contains invalid global number");
            }

            // Validate QR data portion (characters 28-43)
            var qrDataPart = dataPart.Substring(28, 16);
            if (!IsValidHexString(qrDataPart))
            {
                logger.LogWarning("QR code has invalid QR data format: {QrDataSection}", qrDataPart);
                return Error.Validation("QrCode.InvalidQrData", "QR code contains invalid QR data (must be 16 hex characters)");
            }

            logger.LogDebug("QR code format validation passed for device {DeviceId}", expectedDeviceId);
            return Result.Success;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error validating QR code format");
            return Error.Failure("QrCode.ValidationError", $"Unexpected error validating QR code: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates that a string is a valid hexadecimal string
    /// </summary>
    private static bool IsValidHexString(string hex)
    {
        // The length is checked again here so that this helper stays correct on its own. Both
        // cases are accepted, even though generation always produces uppercase.
        if (hex.Length != 16) return false;

        foreach (var c in hex)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
            {
                return false;
            }
        }
        return true;
    }
}
