using CalvoRia.Modules.EInvoicing.Features.Standing;

using Hangfire;

using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.EInvoicing.Jobs;

/// <summary>Records whether the hosted platform considers the account in good standing.</summary>
public class EInvoicingStandingJob
{
	private StandingSyncHandler _handler;
	private ILogger<EInvoicingStandingJob> _logger;

	public EInvoicingStandingJob(StandingSyncHandler handler, ILogger<EInvoicingStandingJob> logger)
	{
		_handler = handler;
		_logger = logger;
	}

	/// <remarks>
	/// No automatic retry: a downtime is picked up by the next schedule rather than by replaying a
	/// run against a backend that was plainly unavailable a moment ago.
	/// </remarks>
	[JobDisplayName("E-Invoicing: account standing")]
	[Queue("default")]
	[DisableConcurrentExecution(timeoutInSeconds: 600)]
	[AutomaticRetry(Attempts = 0)]
	public async Task ExecuteAsync(CancellationToken cancellationToken = default)
	{
		var result = await _handler.RunAsync(cancellationToken);
		if (!result.IsError)
		{
			return;
		}

		// Not being linked or having no buyers synced yet is the normal state of a fresh deployment.
		if (result.FirstError.Code is "EInvoicing.NotLinked" or "EInvoicing.NoBuyers")
		{
			_logger.LogInformation("E-invoicing standing skipped: {Reason}", result.FirstError.Description);
			return;
		}

		// With retries disabled, this throw leaves the run failed until the next scheduled run.
		throw new InvalidOperationException("E-invoicing standing failed: " + string.Join("; ", result.Errors.Select(e => e.Description)));
	}
}
