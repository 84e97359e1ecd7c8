/*
 * Manages the link between this install and the hosted e-invoicing platform, writing the link to
 * JSON configuration keys and reading it back through the options monitor. LinkAsync turns an
 * activation code into a token, checks the identity behind it and writes four keys. GetStatusAsync
 * reads those values and asks the platform whether the link still holds. UnlinkAsync deletes the
 * same four keys. The company check in LinkAsync and GetStatusAsync compares company ids
 * case-insensitively and is skipped when no company id is stored.
 */
using System.Globalization;

using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.SharedKernel.Infrastructure.Configuration;

using ErrorOr;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.EInvoicing.Link;

public sealed class EInvoicingLinkService : IEInvoicingLinkService
{
	private IEInvoicingPlatformClient _platform;
	private IJsonConfigService _config;
	private IOptionsMonitor<EInvoicingOptions> _options;
	private TimeProvider _clock;
	private ILogger<EInvoicingLinkService> _logger;

	public EInvoicingLinkService(
		IEInvoicingPlatformClient platform,
		IJsonConfigService config,
		IOptionsMonitor<EInvoicingOptions> options,
		TimeProvider clock,
		ILogger<EInvoicingLinkService> logger)
	{
		_platform = platform;
		_config = config;
		_options = options;
		_clock = clock;
		_logger = logger;
	}

	/// <summary>
	/// Returns the platform's errors unchanged from either the login call or the identity call.
	/// Nothing is written to configuration unless both calls succeed and the company check passes.
	/// </summary>
	public async Task<ErrorOr<EInvoicingLinkStatus>> LinkAsync(string activationCode, CancellationToken cancellationToken = default)
	{
		// Prove the code belongs to this install's company before storing its token.
		var token = await _platform.LoginWithActivationCodeAsync(activationCode, cancellationToken).ConfigureAwait(false);
		if (token.IsError)
		{
			return token.Errors;
		}

		var identity = await _platform.GetIdentityAsync(token.Value, cancellationToken).ConfigureAwait(false);
		if (identity.IsError)
		{
			return identity.Errors;
		}

		// An empty or whitespace stored company id means there is no earlier link, so any company
		// is accepted. A stored id that differs returns a Conflict; a stored 'abc' and a platform
		// 'ABC' count as the same and pass.
		var current = _options.CurrentValue;
		if (!string.IsNullOrWhiteSpace(current.CompanyId) &&
			!string.Equals(current.CompanyId, identity.Value.CompanyId, StringComparison.OrdinalIgnoreCase))
		{
			return Error.Conflict(
				"EInvoicing.DifferentCompany",
				$"This install is linked to '{current.CompanyName}' ({current.CompanyId}); the activation code belongs to " +
				$"'{identity.Value.CompanyName}' ({identity.Value.CompanyId}). Unlink first if the council really has changed company.");
		}

		// The same instant is stored as a round-trip "O" string and returned in the status, so
		// GetStatusAsync can parse it back exactly.
		var linkedAt = _clock.GetUtcNow();

		// Stored as separate keys so the credential can be kept as a sensitive value
		// while the rest stay readable.
		await _config.SetAsync("EInvoicing:ApiToken", token.Value, sensitive: true, cancellationToken).ConfigureAwait(false);
		await _config.SetAsync("EInvoicing:CompanyId", identity.Value.CompanyId, sensitive: false, cancellationToken).ConfigureAwait(false);
		await _config.SetAsync("EInvoicing:CompanyName", identity.Value.CompanyName, sensitive: false, cancellationToken).ConfigureAwait(false);
		await _config.SetAsync(
			"EInvoicing:LinkedAtUtc",
			linkedAt.ToString("O", CultureInfo.InvariantCulture),
			sensitive: false,
			cancellationToken).ConfigureAwait(false);

		_logger.LogInformation(
			"Linked to e-invoicing platform company {CompanyId} ({CompanyName}) as {Email}",
			identity.Value.CompanyId, identity.Value.CompanyName, identity.Value.Email);

		return new EInvoicingLinkStatus(
			EInvoicingLinkState.Linked,
			identity.Value.CompanyId,
			identity.Value.CompanyName,
			linkedAt,
			$"Linked as {identity.Value.Email}");
	}

	public async Task<EInvoicingLinkStatus> GetStatusAsync(CancellationToken cancellationToken = default)
	{
		var current = _options.CurrentValue;

		// Parsed before the link check; a missing or unparsable value gives a null LinkedAt rather
		// than an error.
		DateTimeOffset? linkedAt = DateTimeOffset.TryParse(
			current.LinkedAtUtc,
			CultureInfo.InvariantCulture,
			DateTimeStyles.RoundtripKind,
			out var parsed)
			? parsed
			: null;

		if (!current.IsLinked)
		{
			return new EInvoicingLinkStatus(EInvoicingLinkState.NotLinked, null, null, null, null);
		}

		// A successful call whose company differs from the stored one reports Revoked, and the
		// status keeps the stored company.
		var identity = await _platform.GetIdentityAsync(null, cancellationToken).ConfigureAwait(false);
		if (!identity.IsError)
		{
			if (!string.IsNullOrWhiteSpace(current.CompanyId) &&
				!string.Equals(current.CompanyId, identity.Value.CompanyId, StringComparison.OrdinalIgnoreCase))
			{
				return new EInvoicingLinkStatus(
					EInvoicingLinkState.Revoked,
					current.CompanyId,
					current.CompanyName,
					linkedAt,
					$"The credential now belongs to company {identity.Value.CompanyId}, not the linked one. Link again.");
			}

			return new EInvoicingLinkStatus(
				EInvoicingLinkState.Linked,
				identity.Value.CompanyId,
				identity.Value.CompanyName,
				linkedAt,
				$"Credential accepted (user {identity.Value.Email})");
		}

		// Unauthorized or Forbidden means the platform refused the credential, so the state is
		// Revoked. Any other error type is reported as Unreachable, with the error text as Detail.
		var rejected = identity.FirstError.Type is ErrorType.Unauthorized or ErrorType.Forbidden;
		return new EInvoicingLinkStatus(
			rejected ? EInvoicingLinkState.Revoked : EInvoicingLinkState.Unreachable,
			current.CompanyId,
			current.CompanyName,
			linkedAt,
			identity.FirstError.Description);
	}

	/// <summary>
	/// Removes the same four keys that LinkAsync writes, without contacting the platform.
	/// </summary>
	public async Task UnlinkAsync(CancellationToken cancellationToken = default)
	{
		await _config.DeleteAsync("EInvoicing:ApiToken", cancellationToken).ConfigureAwait(false);
		await _config.DeleteAsync("EInvoicing:CompanyId", cancellationToken).ConfigureAwait(false);
		await _config.DeleteAsync("EInvoicing:CompanyName", cancellationToken).ConfigureAwait(false);
		await _config.DeleteAsync("EInvoicing:LinkedAtUtc", cancellationToken).ConfigureAwait(false);

		_logger.LogInformation("Unlinked from the e-invoicing platform");
	}
}
