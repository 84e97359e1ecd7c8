using CalvoRia.Modules.Payslips.Application;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalvoRia.Modules.Payslips.Infrastructure;

/// <summary>
/// Column-level protection for PayslipWorkflow.PayslipDataJson. Sealed values
/// carry a plaintext prefix; Open passes non-sealed values through unchanged
/// and Seal leaves already-sealed values as they are.
/// </summary>
public static class PayslipDataCipher
{
    /// <summary>
    /// Marks a stored value as sealed; changing it makes existing sealed rows read back as plain
    /// text.
    /// </summary>
    public const string Prefix = "dpapi1:";

    public static bool IsSealed(string? stored) =>
        stored?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static string? Seal(string? value, IPayslipDataProtector protector)
    {
        // Makes Seal idempotent, so an already sealed value is never wrapped a second time.
        if (IsSealed(value))
        {
            return value;
        }

        // Example: "{}" becomes "dpapi1:" followed by the Base64 of the DPAPI blob. A null value
        // reaches this line and is not handled.
        return Prefix + Convert.ToBase64String(protector.Protect(System.Text.Encoding.UTF8.GetBytes(value!)));
    }

    public static string? Open(string? stored, IPayslipDataProtector protector)
    {
        // Null and plain values that predate sealing are returned unchanged.
        if (!IsSealed(stored))
        {
            return stored;
        }

        // A value that cannot be decrypted is handed back still sealed instead of failing the
        // whole query, so callers can receive "dpapi1:..." text.
        try
        {
            var raw = Convert.FromBase64String(stored![Prefix.Length..]);
            return System.Text.Encoding.UTF8.GetString(protector.Unprotect(raw));
        }
        catch (Exception ex) when (
            ex is System.Security.Cryptography.CryptographicException
            or FormatException
            or PlatformNotSupportedException)
        {
            // Unreadable here: return the sealed value as stored.
            return stored;
        }
    }

    /// <summary>
    /// Provider-level converter so every query/projection path shares the
    /// same transparent cipher.
    /// </summary>
    public static ValueConverter<string?, string?> Converter(IPayslipDataProtector protector) =>
        new(value => Seal(value, protector), stored => Open(stored, protector));
}
