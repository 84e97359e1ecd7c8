/*
 * Hangfire job that reconciles the previous local calendar day. It derives that day from the
 * injected clock and hands it to the reconciliation handler. When the install is not linked it
 * logs and returns; any other error throws, so Hangfire's two automatic retries apply.
 */
using CalvoRia.Modules.EInvoicing.Features.Reconciliation;

using Hangfire;

using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.EInvoicing.Jobs;

/// <summary>Reconciles yesterday's counter transactions against the platform.</summary>
public class EInvoicingReconciliationJob
{
	private CounterReconciliationHandler _handler;
	private TimeProvider _clock;
	private ILogger<EInvoicingReconciliationJob> _logger;

	public EInvoicingReconciliationJob(CounterReconciliationHandler handler, TimeProvider clock, ILogger<EInvoicingReconciliationJob> logger)
	{
		_handler = handler;
		_clock = clock;
		_logger = logger;
	}

	[JobDisplayName("E-Invoicing: nightly reconciliation")]
	[Queue("default")]
	[DisableConcurrentExecution(timeoutInSeconds: 1800)]
	[AutomaticRetry(Attempts = 2)]
	public async Task ExecuteAsync(CancellationToken cancellationToken = default)
	{
		// Uses local time, not UTC: a run at 01:30 local time on the 15th passes the 14th,
		// whatever the UTC date is at that moment.
		var yesterday = DateOnly.FromDateTime(_clock.GetLocalNow().Date).AddDays(-1);

		var result = await _handler.RunAsync(yesterday, cancellationToken);
		if (!result.IsError)
		{
			return;
		}

		if (result.FirstError.Code == "EInvoicing.NotLinked")
		{
			_logger.LogInformation("E-invoicing reconciliation skipped: {Reason}", result.FirstError.Description);
			return;
		}

		throw new InvalidOperationException("E-invoicing reconciliation failed: " + string.Join("; ", result.Errors.Select(e => e.Description)));
	}
}
