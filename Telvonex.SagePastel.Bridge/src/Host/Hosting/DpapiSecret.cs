using System;
using System.Security.Cryptography;
using System.Text;

namespace Telvonex.SagePastel.Bridge.Host.Hosting;

/// <summary>
/// Wraps secrets as "&lt;dpapi:BASE64&gt;" values and decrypts them back to
/// plaintext. The wraps use DataProtectionScope.LocalMachine, so any account
/// on the same machine can decrypt them.
/// </summary>
public static class DpapiSecret
{
    private const string Prefix = "<dpapi:";
    private const string Suffix = ">";

    public static bool IsWrapped(string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal) && value.EndsWith(Suffix, StringComparison.Ordinal);

    /// <summary>
    /// True when <paramref name="value"/> is a "&lt;dpapi:...&gt;" wrap whose
    /// content is NOT valid base64-of-DPAPI-ciphertext — i.e. an unreplaced
    /// template placeholder like "&lt;dpapi:BASE64_GATEWAY_PASSWORD&gt;", or a
    /// malformed/foreign wrap that can never decrypt on this machine.
    /// Decrypt() would throw on these. A *valid* cipher wrap is NOT a
    /// placeholder, so we probe rather than just testing the prefix.
    /// </summary>
    public static bool IsUnusablePlaceholder(string? value)
    {
        if (!IsWrapped(value))
        {
            return false;
        }

        try
        {
            // Probing with a real decrypt is the only way to tell a placeholder from a valid
            // cipher wrap, since both share the prefix and suffix.
            Decrypt(value!);
            return false;
        }
        catch (DpapiSecretException)
        {
            return true;
        }
    }

    public static string Decrypt(string value)
    {
        // Null and empty both become an empty string, mirroring Encrypt.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Values without the wrap pass through as plaintext, so unencrypted settings still work.
        if (!IsWrapped(value))
        {
            return value;
        }

        // The range strips the fixed prefix and suffix, so "<dpapi:QUJD>" yields "QUJD"; a bare
        // "<dpapi:>" gives an empty inner string.
        var inner = value[Prefix.Length..^Suffix.Length];
        try
        {
            var cipher = Convert.FromBase64String(inner);
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new DpapiSecretException(
                "A <dpapi:...> secret could not be decrypted — it looks like an unreplaced placeholder or was encrypted on a different machine. Set a real value (re-run the config wizard).",
                ex);
        }
    }

    public static string Encrypt(string plaintext)
    {
        // Empty input is never wrapped, so Decrypt returns it unchanged.
        if (string.IsNullOrEmpty(plaintext))
        {
            return string.Empty;
        }

        var plain = Encoding.UTF8.GetBytes(plaintext);
        // LocalMachine scope ties the ciphertext to this machine; a config copied elsewhere fails
        // to decrypt.
        var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(cipher) + Suffix;
    }
}

/// <summary>Raised when a &lt;dpapi:...&gt; placeholder cannot be decrypted.</summary>
public sealed class DpapiSecretException : Exception
{
    public DpapiSecretException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
