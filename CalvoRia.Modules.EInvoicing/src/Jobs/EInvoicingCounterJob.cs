using CalvoRia.Modules.EInvoicing.Features.Counter;

using Hangfire;

using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.EInvoicing.Jobs;

/// <summary>Runs the counter transactions and posts the missed ones.</summary>
public class EInvoicingCounterJob
{
	private CounterTransactionsHandler _handler;
	private ILogger<EInvoicingCounterJob> _logger;

	public EInvoicingCounterJob(CounterTransactionsHandler handler, ILogger<EInvoicingCounterJob> logger)
	{
		_handler = handler;
		_logger = logger;
	}

	/// <remarks>
	/// No automatic retry: a failed run is picked up by the next schedule, and the per-document
	/// attempt counts survive in the local store rather than in Hangfire's.
	/// </remarks>
	[JobDisplayName("E-Invoicing: post counter payments")]
	[Queue("default")]
	[DisableConcurrentExecution(timeoutInSeconds: 600)]
	[AutomaticRetry(Attempts = 0)]
	public async Task ExecuteAsync(CancellationToken cancellationToken = default)
	{
		// Not being linked ends the run quietly at information level. Any other error throws, so
		// Hangfire records the run as failed.
		var result = await _handler.RunAsync(cancellationToken);
		if (!result.IsError)
		{
			return;
		}

		if (result.FirstError.Code == "EInvoicing.NotLinked")
		{
			_logger.LogInformation("E-invoicing counter run skipped: {Reason}", result.FirstError.Description);
			return;
		}

		// Joins every error's description, not just the first, into the failure message.
		throw new InvalidOperationException("E-invoicing counter run failed: " + string.Join("; ", result.Errors.Select(e => e.Description)));
	}
}
