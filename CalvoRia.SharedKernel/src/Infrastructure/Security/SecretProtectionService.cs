using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Security;

/// <summary>
/// Protects sensitive configuration secrets using ASP.NET Core DataProtection
/// </summary>
/// <remarks>
/// Uses a dedicated purpose string to isolate configuration secret encryption from other uses
/// of DataProtection in the engine. Keys are persisted via the DataProtection provider (configured
/// in DataProtectionExtensions).
/// </remarks>
public class SecretProtectionService : ISecretProtectionService
{
    /// <summary>
    /// Purpose discriminator for configuration secrets encryption
    /// This ensures secrets encrypted here cannot be decrypted by other DataProtection consumers
    /// </summary>
    private const string PurposeString = "ConfigurationSecrets";

    private readonly IDataProtector _protector;
    private readonly ILogger<SecretProtectionService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SecretProtectionService"/> class
    /// </summary>
    /// <param name="provider">DataProtection provider (configured in DataProtectionExtensions)</param>
    /// <param name="logger">Logger instance</param>
    public SecretProtectionService(
        IDataProtectionProvider provider,
        ILogger<SecretProtectionService> logger)
    {
        // Values protected under one purpose string cannot be unprotected under another, so
        // changing PurposeString makes every stored secret unreadable.
        _protector = provider.CreateProtector(PurposeString);
        _logger = logger;
    }

    /// <inheritdoc />
    public string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
        {
            // Null and empty strings pass through unchanged in both directions and never become
            // ciphertext.
            return plaintext;
        }

        try
        {
            return _protector.Protect(plaintext);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Failed to protect secret");
            throw;
        }
    }

    /// <inheritdoc />
    public string Unprotect(string ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext))
        {
            return ciphertext;
        }

        // Unlike TryUnprotect, a failure here is thrown to the caller, for example for plaintext
        // input or a key no longer in the key ring.
        return _protector.Unprotect(ciphertext);
    }

    /// <inheritdoc />
    public bool TryUnprotect(string ciphertext, out string plaintext)
    {
        if (string.IsNullOrEmpty(ciphertext))
        {
            plaintext = ciphertext;
            return true;
        }

        // On failure the input is echoed back with false, so callers can probe whether a stored
        // value is plaintext. A true result for null or empty does not mean the value was
        // encrypted.
        try
        {
            plaintext = _protector.Unprotect(ciphertext);
            return true;
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Failed to unprotect value (expected when probing for plaintext)");
            plaintext = ciphertext;
            return false;
        }
    }
}
