using System.Security.Cryptography;
using CalvoRia.Modules.Payslips.Application;

namespace CalvoRia.Modules.Payslips.Infrastructure;

/// <summary>
/// DPAPI-based protector using the local machine scope. The entropy string is
/// a fixed application binding — DPAPI blobs require the same entropy on
/// unprotect, so this constant must never change once sealed rows exist.
/// Managed DPAPI is Windows-only; other platforms throw.
/// </summary>
public sealed class DpapiPayslipDataProtector : IPayslipDataProtector
{
    /// <summary>
    /// Changing these bytes makes every row already sealed with them impossible to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = "CalvoRia.Payslips.PayslipData.v1"u8.ToArray();

    public byte[] Protect(byte[] plaintext)
    {
        // Checked before calling ProtectedData, which only works on Windows.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Payslip data is encrypted with Windows DPAPI; the engine runs on Windows only.");
        }

        // LocalMachine scope means any process on this machine can unprotect the data, and the
        // blobs cannot be read on another machine.
        return ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Payslip data is encrypted with Windows DPAPI; the engine runs on Windows only.");
        }

        return ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.LocalMachine);
    }
}
