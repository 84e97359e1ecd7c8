namespace CalvoRia.Modules.Payslips.Application;

/// <summary>
/// Abstraction over reversible field-level encryption of payslip content.
/// </summary>
public interface IPayslipDataProtector
{
    /// <summary>
    /// Unprotect must reverse Protect for data written earlier.
    /// </summary>
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] protectedData);
}
