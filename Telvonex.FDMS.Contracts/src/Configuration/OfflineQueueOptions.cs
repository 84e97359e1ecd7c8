namespace Telvonex.FDMS.Contracts.Configuration;

/// <summary>
/// Configuration options for the offline receipt queue.
/// </summary>
public sealed class OfflineQueueOptions
{
    /// <summary>
    /// When <c>true</c>, the SDK automatically enqueues the receipt the moment a real
    /// submission fails with an infrastructure-level error (network timeout, circuit-breaker
    /// rejection, or a 5xx upstream response). The failure is swallowed and a
    /// <see cref="FiscalDayStatus.SubmissionBuffered"/> placeholder result is returned so
    /// callers never have to handle exceptions for transient outages.
    /// Business-logic rejections (4xx) are still re-thrown regardless of this setting.
    /// Default: <c>false</c> — enqueueing is opt-in so existing callers are unaffected.
    /// </summary>
    public bool AutoEnqueueOnFailure { get; set; } = false;

    /// <summary>
    /// Number of times the background processor will retry a failing item before
    /// marking it as permanently <see cref="Data.Entities.OfflineReceiptStatus.Failed"/>.
    /// Default: 10.
    /// </summary>
    public int MaxRetries { get; set; } = 10;

    /// <summary>
    /// How often the background processor wakes up to process pending items.
    /// Default: 30 seconds.
    /// </summary>
    public TimeSpan ProcessingInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum number of receipts processed per device per processing cycle.
    /// Default: 10.
    /// </summary>
    public int BatchSize { get; set; } = 10;

    /// <summary>
    /// Optional callback invoked when a receipt reaches <c>Failed</c> status
    /// after exhausting all retries. Use this to alert your team, forward to a dead-letter
    /// queue, or escalate to a human operator.
    /// </summary>
    public Action<OfflineReceiptFailedEvent>? OnPermanentFailure { get; set; }

    /// <summary>
    /// How long a receipt may remain in <c>Processing</c> status before it is
    /// assumed to be orphaned (e.g. the process crashed mid-submission) and is
    /// reset back to <c>Pending</c> for reprocessing. Default: 5 minutes.
    /// </summary>
    public TimeSpan StaleRecordThreshold { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Maximum number of devices whose queues are processed concurrently in a single
    /// processor cycle. Each device still processes its own receipts sequentially so
    /// counter ordering is preserved, but different devices no longer block each other.
    /// Set to 1 to restore fully sequential behaviour. Default: 4.
    /// </summary>
    public int MaxParallelDevices { get; set; } = 4;

    /// <summary>
    /// Controls whether the background processor runs automatically inside the host.
    /// Set to <c>false</c> in multi-instance deployments to ensure exactly one instance
    /// processes the queue, avoiding submission storms. Use a distributed lock or cron job
    /// instead to call <c>FdmsSdk.OfflineQueue.ProcessAsync()</c> from a single worker.
    /// Default: <c>true</c>.
    /// </summary>
    public bool RunHostedProcessor { get; set; } = true;

    /// <summary>
    /// How long a <see cref="Data.Entities.OfflineReceiptStatus.Failed"/> receipt
    /// may remain without being removed by the retry queue before it is
    /// automatically purged. Purging a receipt also expires its
    /// <see cref="Data.Entities.OfflineReceipt.ReservedCounter"/> reservation,
    /// allowing the device counter state to self-heal.
    /// Default: <c>null</c> (disabled — failed receipts are retained until
    /// <see cref="Operations.IOfflineQueueOperations.RemoveFailedAsync"/> is called explicitly).
    /// </summary>
    public TimeSpan? FailedReceiptRetention { get; set; }
}

/// <summary>
/// Passed to OnPermanentFailure. It carries the raw ReceiptData so a handler can forward the
/// payload elsewhere without reading the store again.
/// </summary>
public sealed record OfflineReceiptFailedEvent(
    Guid ReceiptId,
    int DeviceId,
    string Error,
    int AttemptCount,
    string ReceiptData);
