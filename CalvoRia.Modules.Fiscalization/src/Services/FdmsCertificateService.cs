/*
 * Loads an X509 client certificate for FDMS. It tries the personal (My) store by thumbprint first
 * and a PKCS#12 file second, and turns every outcome into an ErrorOr rather than throwing. Both
 * paths refuse a certificate that lacks a private key or whose NotAfter has passed, and they log
 * each step. LoadCertificate picks the source and the private loaders do the work.
 * ValidateClientAuthenticationCertificate is a separate check on an already loaded certificate.
 */
using ErrorOr;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Service for loading and validating certificates for FDMS authentication.
/// </summary>
public class FdmsCertificateService(ILogger<FdmsCertificateService> logger)
{
    /// <summary>
    /// Loads a certificate from the specified source and returns any errors.
    /// </summary>
    public ErrorOr<X509Certificate2> LoadCertificate(string? certificateThumbprint = null, string? certificatePassword = null, string certificateStore = "CurrentUser", string? certificateFilePath = null)
    {
        try
        {
            // The store entry is used when there is one (the certificate panel imports the PFX there
            // and keeps the file); the file is the fallback when the store cannot give it.
            if (!string.IsNullOrEmpty(certificateThumbprint))
            {
                logger.LogInformation("Loading certificate from {StoreLocation} certificate store with thumbprint: {Thumbprint}", certificateStore, certificateThumbprint);
                var fromStore = LoadCertificateFromStore(certificateThumbprint, certificateStore);
                // The store result is returned when it succeeded or when there is no file to fall
                // back to; e.g. if the thumbprint is not found but a file path is set, the store
                // error is dropped and the file is loaded instead.
                if (!fromStore.IsError || string.IsNullOrEmpty(certificateFilePath))
                    return fromStore;
            }
            // Reached when there is no thumbprint, or after a store failure when a file path
            // exists.
            if (!string.IsNullOrEmpty(certificateFilePath))
            {
                logger.LogInformation("Loading certificate from file: {FilePath}", certificateFilePath);
                return LoadCertificateFromFile(certificateFilePath, certificatePassword);
            }
            else
            {
                logger.LogError("No certificate source specified. Either certificateThumbprint or certificateFilePath must be provided");
                return Error.Validation("Certificate.NoSource", "Either certificate thumbprint or file path must be specified");
            }
        }
        catch (Exception ex)
        {
            // Catch-all for anything the loaders do not handle themselves; its message goes into a
            // Certificate.LoadError failure.
            logger.LogError(ex, "Unexpected error occurred while loading certificate");
            return Error.Failure("Certificate.LoadError", $"Failed to load certificate: {ex.Message}");
        }
    }

    private ErrorOr<X509Certificate2> LoadCertificateFromStore(string thumbprint, string storeLocation)
    {
        // LoadCertificate only skips null or empty thumbprints, so a whitespace-only one is
        // stopped here.
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return Error.Validation("Certificate.EmptyThumbprint", "Certificate thumbprint cannot be null or empty");
        }

        // Parsing ignores case, so "localmachine" selects LocalMachine; an unrecognised name
        // returns a validation error before any store is opened.
        if (!Enum.TryParse<StoreLocation>(storeLocation, true, out var validStoreLocation))
        {
            logger.LogError("Invalid certificate store location: {StoreLocation}. Valid values: CurrentUser, LocalMachine", storeLocation);
            return Error.Validation("Certificate.InvalidStoreLocation", $"Invalid store location: {storeLocation}");
        }

        try
        {
            // Only the personal (My) store of the chosen location is searched, opened read-only;
            // the using disposes the store on every return.
            using var store = new X509Store(StoreName.My, validStoreLocation);
            store.Open(OpenFlags.ReadOnly);

            // Spaces and colons are removed, so a copied thumbprint like "AB:CD EF" becomes
            // "ABCDEF" before the search.
            var thumbprintClean = thumbprint.Trim().Replace(" ", "").Replace(":", "");
            // With validOnly false the certificate is found regardless of chain trust or expiry;
            // expiry is checked below instead.
            var collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprintClean, false);

            if (collection.Count == 0)
            {
                logger.LogError("Certificate with thumbprint '{Thumbprint}' not found in {StoreLocation}/My store",
                    thumbprint, validStoreLocation);
                return Error.NotFound("Certificate.NotFound",
                    $"Certificate with thumbprint '{thumbprint}' not found in {validStoreLocation} store");
            }

            // If several certificates match, the first one is taken.
            var certificate = collection[0];

            // A store entry without its private key cannot authenticate, so it is refused even
            // though it was found.
            if (!certificate.HasPrivateKey)
            {
                logger.LogError("Certificate with thumbprint '{Thumbprint}' found but lacks private key",
                    thumbprint);
                return Error.Validation("Certificate.NoPrivateKey",
                    $"Certificate '{thumbprint}' found but lacks required private key");
            }

            logger.LogInformation("Successfully loaded certificate from store. Subject: '{Subject}', Thumbprint: '{ActualThumbprint}', Expires: {ExpirationDate}",
                certificate.Subject, certificate.Thumbprint, certificate.NotAfter);


            // An expired certificate is reported as a validation error after its details have been
            // logged.
            if (certificate.NotAfter < DateTime.UtcNow)
            {
                logger.LogWarning("Certificate has expired on {ExpirationDate}", certificate.NotAfter);
                return Error.Validation("Certificate.Expired", $"Certificate expired on {certificate.NotAfter:yyyy-MM-dd}");
            }

            return certificate;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error accessing certificate store {StoreLocation} for thumbprint {Thumbprint}",
                validStoreLocation, thumbprint);
            return Error.Failure("Certificate.StoreAccessError", $"Failed to access certificate store: {ex.Message}");
        }
    }

    private ErrorOr<X509Certificate2> LoadCertificateFromFile(string filePath, string? password)
    {
        // Checked first, so a missing file yields NotFound instead of a load exception.
        if (!File.Exists(filePath))
        {
            logger.LogError("Certificate file not found: {FilePath}", filePath);
            return Error.NotFound("Certificate.FileNotFound", $"Certificate file not found: {filePath}");
        }

        try
        {
            // An empty or missing password is passed as null; any other value is passed as given.
            var certificate = string.IsNullOrEmpty(password)
                ? X509CertificateLoader.LoadPkcs12FromFile(filePath, (string?)null)
                : X509CertificateLoader.LoadPkcs12FromFile(filePath, password);

            if (!certificate.HasPrivateKey)
            {
                logger.LogError("Certificate file '{FilePath}' does not contain a private key", filePath);
                return Error.Validation("Certificate.NoPrivateKey",
                    $"Certificate file '{filePath}' lacks required private key");
            }

            logger.LogInformation("Successfully loaded certificate from file. Subject: '{Subject}', Thumbprint: '{Thumbprint}', Expires: {ExpirationDate}",
                certificate.Subject, certificate.Thumbprint, certificate.NotAfter);

            // Check expiration
            if (certificate.NotAfter < DateTime.UtcNow)
            {
                logger.LogWarning("Certificate has expired on {ExpirationDate}", certificate.NotAfter);
                return Error.Validation("Certificate.Expired", $"Certificate expired on {certificate.NotAfter:yyyy-MM-dd}");
            }

            return certificate;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading certificate from file: {FilePath}", filePath);
            return Error.Failure("Certificate.FileLoadError", $"Failed to load certificate from file: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true as soon as an enhanced key usage extension lists the OID the method logs as
    /// client authentication. It still returns true, with only a warning, when no extension lists
    /// that OID or when there is no such extension. Only an exception while reading the extensions
    /// gives false.
    /// </summary>
    public bool ValidateClientAuthenticationCertificate(X509Certificate2 certificate)
    {
        try
        {
            foreach (var extension in certificate.Extensions)
            {
                if (extension is X509EnhancedKeyUsageExtension eku)
                {
                    foreach (var oid in eku.EnhancedKeyUsages)
                    {
                        if (oid.Value == "1.3.6.1.5.5.7.3.2")
                        {
                            logger.LogDebug("Certificate is valid for client authentication");
                            return true;
                        }
                    }
                }
            }

            logger.LogWarning("Certificate may not be suitable for client authentication - no client auth key usage found");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error validating certificate for client authentication");
            return false;
        }
    }
}
