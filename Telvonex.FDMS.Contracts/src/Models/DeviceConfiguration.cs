using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;

namespace Telvonex.FDMS.Contracts.Models;

/// <summary>
/// Represents the configuration for a ZIMRA device.
/// </summary>
public class DeviceConfiguration : IValidatableObject
{
	/// <summary>
	/// Gets or sets the base URL for the FDMS API.
	/// </summary>
	public required string BaseUrl { get; set; }

	/// <summary>
	/// Gets or sets the device model name.
	/// </summary>
	public required string DeviceModelName { get; set; }

	/// <summary>
	/// Gets or sets the device model version number.
	/// </summary>
	public required string DeviceModelVersionNo { get; set; }

	/// <summary>
	/// Gets or sets the client certificate for mTLS authentication.
	/// </summary>
	public required X509Certificate2 ClientCertificate { get; set; }

	/// <summary>
	/// Gets or sets the timeout in seconds for operations (default: 30).
	/// </summary>
	public int TimeoutSeconds { get; set; } = 30;

	/// <summary>
	/// Gets or sets the retry attempts for network failures (default: 3).
	/// </summary>
	public int RetryAttempts { get; set; } = 3;

	/// <inheritdoc/>
	public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
	{
		// All problems are collected rather than returned on the first failure, so one call
		// reports every invalid property; an empty list means the configuration passed.
		var validationErrors = new List<ValidationResult>();

		// Validate BaseUrl is a valid HTTP/HTTPS URL
		if (string.IsNullOrWhiteSpace(BaseUrl))
		{
			validationErrors.Add(new ValidationResult(
				"Base URL is required.",
				[nameof(BaseUrl)]));
		}
		else
		{
			// A relative path or another scheme such as ftp fails here, since the client needs an
			// absolute HTTP or HTTPS endpoint.
			if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) ||
				(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				validationErrors.Add(new ValidationResult(
					"Base URL must be a valid HTTP or HTTPS URL.",
					[nameof(BaseUrl)]));
			}
		}

		// Validate DeviceModelName
		if (string.IsNullOrWhiteSpace(DeviceModelName))
		{
			validationErrors.Add(new ValidationResult(
				"Device model name is required.",
				[nameof(DeviceModelName)]));
		}

		// Validate DeviceModelVersionNo
		if (string.IsNullOrWhiteSpace(DeviceModelVersionNo))
		{
			validationErrors.Add(new ValidationResult(
				"Device model version is required.",
				[nameof(DeviceModelVersionNo)]));
		}

		// Validate certificate
		if (ClientCertificate == null)
		{
			validationErrors.Add(new ValidationResult(
				"Client certificate is required.",
				[nameof(ClientCertificate)]));
		}
		else
		{
			// Without a private key the certificate cannot prove identity during the mTLS
			// handshake, so it is rejected even if its dates are valid.
			if (!ClientCertificate.HasPrivateKey)
			{
				validationErrors.Add(new ValidationResult(
					"Client certificate must have a private key for mTLS authentication.",
					[nameof(ClientCertificate)]));
			}

			// NotAfter and NotBefore are local times while they are compared with UtcNow, so near
			// a boundary the check can be off by the local UTC offset.
			if (ClientCertificate.NotAfter < DateTime.UtcNow)
			{
				validationErrors.Add(new ValidationResult(
					$"Client certificate has expired on {ClientCertificate.NotAfter:yyyy-MM-dd}.",
					[nameof(ClientCertificate)]));
			}

			// Expiry and not-yet-valid are checked independently, so a certificate can add both
			// messages only if its dates are inverted.
			if (ClientCertificate.NotBefore > DateTime.UtcNow)
			{
				validationErrors.Add(new ValidationResult(
					$"Client certificate is not yet valid (valid from {ClientCertificate.NotBefore:yyyy-MM-dd}).",
					[nameof(ClientCertificate)]));
			}
		}

		// Validate timeout
		if (TimeoutSeconds <= 0)
		{
			// Zero is rejected along with negatives; the accepted range is 1 to 300 inclusive.
			validationErrors.Add(new ValidationResult(
				"Timeout must be greater than zero.",
				[nameof(TimeoutSeconds)]));
		}
		else if (TimeoutSeconds > 300)
		{
			validationErrors.Add(new ValidationResult(
				"Timeout should not exceed 300 seconds (5 minutes).",
				[nameof(TimeoutSeconds)]));
		}

		// Validate retry attempts
		if (RetryAttempts < 0)
		{
			// Zero is allowed and means no retries; the accepted range is 0 to 10 inclusive.
			validationErrors.Add(new ValidationResult(
				"Retry attempts cannot be negative.",
				[nameof(RetryAttempts)]));
		}
		else if (RetryAttempts > 10)
		{
			validationErrors.Add(new ValidationResult(
				"Retry attempts should not exceed 10.",
				[nameof(RetryAttempts)]));
		}

		return validationErrors;
	}
}
