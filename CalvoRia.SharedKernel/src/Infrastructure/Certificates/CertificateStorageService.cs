using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Certificates;

/// <summary>
/// Keeps the FDMS device certificate: a PFX copy under the data directory and, for the hardened
/// install, a non-exportable copy in the OS store (My). Used by calvoria-config install-cert and the
/// web app's certificate upload panel.
/// </summary>
public class CertificateStorageService(string dataDirectory, ILogger<CertificateStorageService> logger)
{
    public string GetDefaultCertificatePath() => Path.Combine(dataDirectory, "certificates", "device.pfx");

    public bool CertificateExists() => File.Exists(GetDefaultCertificatePath());

    /// <summary>
    /// ZIMRA names device certificates ZIMRA-{serial}-{10-digit device id}; the id is the last
    /// dash-separated part. Null when that part is not a number.
    /// </summary>
    public int? ExtractDeviceIdFromSubject(string? subject)
        => int.TryParse(subject?.Split('-')[^1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;

    /// <summary>Writes the PFX to the default path (replacing any earlier one) and returns that path.</summary>
    public async Task<string> StoreAsync(byte[] pfx)
    {
        var path = GetDefaultCertificatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, pfx);
        logger.LogInformation("Stored device certificate at {Path}", path);
        return path;
    }

    /// <summary>
    /// Imports the certificate with a persisted, non-exportable key into My: LocalMachine when
    /// running as administrator, else CurrentUser. Throws when the PFX or the store refuses.
    /// </summary>
    public (string Thumbprint, StoreLocation Location) ImportToStore(byte[] pfx, string? password)
    {
        var location = IsAdministrator() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
        var flags = X509KeyStorageFlags.PersistKeySet
            | (location == StoreLocation.LocalMachine ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet);
        using var cert = X509CertificateLoader.LoadPkcs12(pfx, password, flags);
        using var store = new X509Store(StoreName.My, location);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        logger.LogInformation("Imported device certificate {Thumbprint} into {Location}\\My", cert.Thumbprint, location);
        return (cert.Thumbprint, location);
    }

    /// <summary>
    /// Gives <paramref name="account"/> read access to the certificate's private key file (Windows
    /// CNG or CAPI machine keys). False when that cannot be done.
    /// </summary>
    public bool GrantPrivateKeyAccess(X509Certificate2 cert, string account)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using AsymmetricAlgorithm? key = (AsymmetricAlgorithm?)cert.GetRSAPrivateKey() ?? cert.GetECDsaPrivateKey();
            var keyName = key switch { RSACng r => r.Key.UniqueName, ECDsaCng e => e.Key.UniqueName, _ => null };
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var file = keyName is null ? null : new[] { @"Microsoft\Crypto\Keys", @"Microsoft\Crypto\RSA\MachineKeys" }
                .Select(d => Path.Combine(programData, d, keyName)).FirstOrDefault(File.Exists);
            if (file is null)
                return false;
            var info = new FileInfo(file);
            var acl = info.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(account), FileSystemRights.Read, AccessControlType.Allow));
            info.SetAccessControl(acl);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not grant {Account} access to the private key", account);
            return false;
        }
    }

    /// <summary>
    /// Builds a PFX from a PEM certificate and PEM private key (encrypted when a passphrase is
    /// given), protected by a new random password that is returned with it.
    /// </summary>
    public static (byte[] Pfx, string Password) AssemblePfxFromPem(string certPem, string keyPem, string? keyPassphrase)
    {
        using var cert = string.IsNullOrEmpty(keyPassphrase)
            ? X509Certificate2.CreateFromPem(certPem, keyPem)
            : X509Certificate2.CreateFromEncryptedPem(certPem, keyPem, keyPassphrase);
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return (cert.Export(X509ContentType.Pkcs12, password), password);
    }

    private static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
