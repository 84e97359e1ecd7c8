namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// Protects small local secrets while preserving non-secret configuration in JSON.
/// </summary>
public interface ISecretProtectionService
{
    string Protect(string plaintext);

    string Unprotect(string ciphertext);

    /// <summary>
    /// Returns false instead of failing when the ciphertext cannot be unprotected.
    /// </summary>
    bool TryUnprotect(string ciphertext, out string plaintext);
}
