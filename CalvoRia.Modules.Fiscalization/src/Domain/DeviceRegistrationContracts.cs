using System;
using System.ComponentModel.DataAnnotations;


namespace CalvoRia.Modules.Fiscalization.Domain
{
    /// <summary>
    /// ZIMRA device registration request for getting CA-issued certificate
    /// </summary>
    public class DeviceRegistrationRequest
    {
        /// <summary>
        /// Device unique identifier assigned by ZIMRA during registration
        /// </summary>
        public required int DeviceId { get; init; }
        
        /// <summary>
        /// Device serial number (alphanumeric)
        /// </summary>
        [StringLength(50)]
        public required string DeviceSerialNumber { get; init; }
        
        /// <summary>
        /// Activation key provided by ZIMRA
        /// </summary>
        [StringLength(100)]
        public required string ActivationKey { get; init; }
        
        /// <summary>
        /// Taxpayer PIN (optional)
        /// </summary>
        [StringLength(20)]
        public string? TaxpayerPin { get; init; }
        
        /// <summary>
        /// Whether to verify taxpayer information during registration
        /// </summary>
        public bool VerifyTaxpayer { get; init; } = true;
    }

    /// <summary>
    /// ZIMRA device registration response with CA-issued certificate
    /// </summary>
    public class DeviceRegistrationResult
    {
        /// <summary>
        /// Device unique identifier
        /// </summary>
        public required int DeviceId { get; init; }
        
        /// <summary>
        /// Certificate thumbprint for verification
        /// </summary>
        public required string CertificateThumbprint { get; init; }
        
        /// <summary>
        /// Device configuration identifier
        /// </summary>
        public required string ConfigurationId { get; init; }
        
        /// <summary>
        /// Registration timestamp
        /// </summary>
        public required DateTime RegistrationDate { get; init; }
        
        /// <summary>
        /// Operation ID for tracking
        /// </summary>
        public required string OperationId { get; init; }
    }

    /// <summary>
    /// Device key pair information
    /// </summary>
    public class DeviceKeyPair
    {
        /// <summary>
        /// ZIMRA device ID
        /// </summary>
        public required int DeviceId { get; init; }
        
        /// <summary>
        /// Public key for CSR
        /// </summary>
        public required byte[] PublicKey { get; init; }
        
        /// <summary>
        /// Key identifier
        /// </summary>
        public required string KeyId { get; init; }
        
        /// <summary>
        /// Algorithm used
        /// </summary>
        public required string Algorithm { get; init; }
    }
}
