/*
 * Handles outbox callbacks from the FDMS SDK. When a submitted entry carries a global receipt
 * number that matches a fiscalisation history, it stores the ZIMRA receipt ID and fiscal day on
 * that history and saves it. An entry is skipped, with only a log line, if it has no global
 * number, no matching history or no receipt ID. Permanent failures are only logged and nothing is
 * persisted.
 */
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Operations;
using CalvoRia.Modules.Fiscalization.Application;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Records the ZIMRA receipt ID against the fiscalisation history once a receipt is accepted.
///
/// The SDK hands the ID over on the persisted <see cref="OutboxEntry"/> rather than as a
/// return value, so it is recorded through this handler.
/// </summary>
public sealed class FiscalReceiptSubmissionRecorder : IOutboxEventHandler
{
    private readonly IFiscalizationHistoryRepository repository;
    private readonly ILogger<FiscalReceiptSubmissionRecorder> logger;

    public FiscalReceiptSubmissionRecorder(
        IFiscalizationHistoryRepository repository,
        ILogger<FiscalReceiptSubmissionRecorder> logger)
    {
        this.repository = repository;
        this.logger = logger;
    }

    public async Task OnSubmittedAsync(OutboxEntry entry, CancellationToken cancellationToken = default)
    {
        // An entry without a global receipt number cannot be tied to a history record, so it is
        // ignored without logging.
        if (entry.ReceiptGlobalNo is not int globalNo)
            return;

        var history = await repository.FindByGlobalReceiptNumberAsync(globalNo, cancellationToken);
        if (history is null)
        {
            logger.LogDebug("No fiscalisation history for global receipt number {GlobalNo}; nothing to record.", globalNo);
            return;
        }

        // This check comes after the lookup, so the warning fires only for receipts that have a
        // history here.
        if (entry.ReceiptId is null)
        {
            logger.LogWarning(
                "Receipt {GlobalNo} was submitted without a ZIMRA receipt ID. A credit or debit " +
                "note cannot be raised against it, since FDMS resolves the original from that ID.",
                globalNo);
            return;
        }

        // RecordSubmission only changes the loaded entity, and nothing is stored until
        // SaveChangesAsync runs.
        history.RecordSubmission(entry.ReceiptId, entry.FiscalDayNo);
        await repository.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "Recorded ZIMRA receipt ID {ReceiptId} (fiscal day {FiscalDayNo}) for global receipt number {GlobalNo}.",
            entry.ReceiptId, entry.FiscalDayNo, globalNo);
    }

    public Task OnPermanentFailureAsync(OutboxEntry entry, string reason, CancellationToken cancellationToken = default)
    {
        logger.LogWarning(
            "Outbox entry {EntryId} for device {DeviceId} failed permanently: {Reason}",
            entry.Id, entry.DeviceId, reason);
        // Completes synchronously, and the failure is not written to the history.
        return Task.CompletedTask;
    }
}
