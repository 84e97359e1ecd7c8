namespace CalvoRia.Modules.Payslips.Application;

/// <summary>
/// Provider-specific storage hardening hook for payslip data.
/// </summary>
public interface IPayslipDataStorage
{
    /// <summary>
    /// Called before secure columns are written; switches the storage into
    /// its secure-write mode.
    /// </summary>
    Task BeginSecureWritesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Encrypts rows that are still stored unprotected. Returns the number of
    /// rows that were rewritten.
    /// </summary>
    Task<int> EncryptLegacyRowsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scrubs freed storage space. Returns <c>true</c> if any scrubbing was
    /// actually performed.
    /// </summary>
    Task<bool> ScrubFreedSpaceAsync(bool dataWasRewritten, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reverses <see cref="BeginSecureWritesAsync"/>.
    /// </summary>
    Task EndSecureWritesAsync();
}
