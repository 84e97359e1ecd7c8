/*
 * Runs the master data sync handler as a Hangfire job and turns its ErrorOr result into a job
 * outcome. Success and the not-linked case end normally; any other error throws, so Hangfire marks
 * the run failed.
 */
using CalvoRia.Modules.EInvoicing.Features.MasterData;

using Hangfire;

using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.EInvoicing.Jobs;

/// <summary>Pushes buyer, product and payment provider changes to the hosted platform.</summary>
public class EInvoicingMasterDataJob
{
	private MasterDataSyncHandler _handler;
	private ILogger<EInvoicingMasterDataJob> _logger;

	public EInvoicingMasterDataJob(MasterDataSyncHandler handler, ILogger<EInvoicingMasterDataJob> logger)
	{
		_handler = handler;
		_logger = logger;
	}

	/// <summary>
	/// One retry, then the job is left failed. The lock makes a second run wait up to 1800 seconds
	/// for the first instead of overlapping it.
	/// </summary>
	[JobDisplayName("E-Invoicing: buyers, products and payment providers")]
	[Queue("default")]
	[DisableConcurrentExecution(timeoutInSeconds: 1800)]
	[AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
	public async Task ExecuteAsync(CancellationToken cancellationToken = default)
	{
		var result = await _handler.RunAsync(cancellationToken);
		if (!result.IsError)
		{
			return;
		}

		if (result.FirstError.Code == "EInvoicing.NotLinked")
		{
			_logger.LogInformation("E-invoicing master data skipped: {Reason}", result.FirstError.Description);
			return;
		}

		throw new InvalidOperationException("E-invoicing master data failed: " + string.Join("; ", result.Errors.Select(e => e.Description)));
	}
}
