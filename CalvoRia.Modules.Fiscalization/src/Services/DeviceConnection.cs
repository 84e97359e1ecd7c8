namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Bundles the API URL, the device model identification and the certificate
/// source used when talking to the fiscal device service.
/// </summary>
public sealed record DeviceConnection(
    string ApiUrl,
    string ModelName,
    string ModelVersion,
    string CertificateSource);

/// <summary>
/// Bundle of the per-queue receipt counters.
/// </summary>
/// <param name="LastReceiptCounter">
/// Highest counter already committed to the queue.
/// </param>
/// <param name="LastReceiptGlobalNo">
/// Highest globalNo already committed to the queue.
/// </param>
/// <param name="InFlightGlobalNo">
/// Reserved globalNo not yet committed, if any.
/// </param>
/// <param name="LastSubmittedAt">
/// Timestamp of the most recent submission on the queue, or <c>null</c> when
/// there is none.
/// </param>
/// <param name="HashChainStarted">
/// True when the queue has a committed prior receipt the next signing needs
/// to chain to.
/// </param>
public sealed record ReceiptCounters(
    int LastReceiptCounter,
    int LastReceiptGlobalNo,
    int? InFlightGlobalNo,
    DateTime? LastSubmittedAt,
    bool HashChainStarted);
