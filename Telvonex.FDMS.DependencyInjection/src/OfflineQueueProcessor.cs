/*
 * Runs the offline receipt queue on a timer and builds a fresh DI scope for each pass. Each pass
 * first signs stored unsigned receipts device by device, stopping a device at its first failure.
 * It then drains the outbox and raises OnPermanentFailure for each outbox entry that newly failed
 * during the drain. Signing rebuilds each stored receipt through the receipt builder and writes
 * the assigned counter, global number and fiscal day back to its row.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Operations;

namespace Telvonex.FDMS.DependencyInjection;

/// <summary>
/// Hosted offline-queue worker (registered by AddFdmsSdk when <see cref="OfflineQueueOptions.RunHostedProcessor"/> is
/// set). Every <see cref="OfflineQueueOptions.ProcessingInterval"/> it re-arms stale Processing rows, drops failed rows
/// older than <see cref="OfflineQueueOptions.FailedReceiptRetention"/>, fiscalises and signs the receipts that
/// EnqueueAsync stored unsigned, then drains the outbox (which keeps each device's receipts in order).
/// </summary>
internal sealed class OfflineQueueProcessor(
    IServiceScopeFactory scopeFactory,
    OfflineQueueOptions options,
    ILogger<OfflineQueueProcessor> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.ProcessingInterval);
        // The do-while runs one pass at once at startup, then one pass per tick. Ticks missed
        // during a slow pass are not queued, so passes never overlap.
        do
        {
            // A failed pass is logged and the loop goes on. Once stopping has been requested, the
            // exception propagates instead and ends ExecuteAsync.
            try
            {
                await ProcessOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(ex, "Offline queue processing run failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// Performs one whole pass and depends on nothing set up by ExecuteAsync.
    /// </summary>
    internal async Task ProcessOnceAsync(CancellationToken ct)
    {
        // Scoped services are created for this pass only and are disposed when it ends.
        using var scope = scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IFdmsStateStore>();
        var receipts = scope.ServiceProvider.GetRequiredService<IReceiptOperations>();
        var outbox = scope.ServiceProvider.GetRequiredService<IOutboxProcessor>();

        await store.ResetStaleProcessingReceiptsAsync(options.StaleRecordThreshold, ct);
        // Old failed rows are deleted only when a retention is configured; a null retention keeps
        // them.
        if (options.FailedReceiptRetention is { } retention)
            await store.CleanupExpiredFailedReceiptsAsync(retention, ct);

        // Unsigned rows: one device at a time (up to MaxParallelDevices devices per run), oldest first.
        var unsigned = (await store.GetProcessableOfflineReceiptsAsync(options.BatchSize, ct))
            .Where(r => !r.IsSigned)
            .GroupBy(r => r.DeviceId)
            .Take(options.MaxParallelDevices);
        // BatchSize limits the fetch before the IsSigned filter, so with BatchSize 50 and 30
        // signed rows fetched, at most 20 rows are signed. Take limits the number of devices, not
        // rows.
        foreach (var device in unsigned)
        {
            // Oldest first within a device, which keeps its counters in creation order.
            foreach (var row in device.OrderBy(r => r.CreatedAt))
            {
                if (!await SignAsync(store, receipts, row, ct))
                    break; // later receipts of this device wait, so none overtakes this one
            }
        }

        // Ids that have already failed are captured before the drain, so the callback below fires
        // only for entries this drain newly fails, not for failures from earlier passes.
        var failedBefore = (await outbox.GetFailedAsync(ct)).Select(e => e.Id).ToHashSet();
        // A failed drain result is not logged here. Counts are logged only when the drain
        // processed at least one entry.
        var drained = await outbox.ProcessAllAsync(ct);
        if (drained.IsSuccess && drained.Value.Processed > 0)
            logger.LogInformation("Offline queue drained: {Succeeded} submitted, {Failed} failed",
                drained.Value.Succeeded, drained.Value.Failed);
        // Outbox entry ids have to be Guid strings for Guid.Parse, and a missing FailureReason is
        // reported as an empty string.
        foreach (var entry in (await outbox.GetFailedAsync(ct)).Where(e => !failedBefore.Contains(e.Id)))
            options.OnPermanentFailure?.Invoke(new OfflineReceiptFailedEvent(
                Guid.Parse(entry.Id), entry.DeviceId, entry.FailureReason ?? string.Empty, entry.RetryCount, entry.ReceiptJson));
    }

    /// <summary>
    /// Returns true only when the receipt was fiscalised and its row saved as signed. False means
    /// the row was saved with its error and either a retry time or a permanent failure.
    /// </summary>
    private async Task<bool> SignAsync(IFdmsStateStore store, IReceiptOperations receipts, OfflineReceipt row, CancellationToken ct)
    {
        // ReceiptData holds the receipt as it was queued; after a successful signing it is
        // replaced by the signed receipt.
        var queued = JsonSerializer.Deserialize<Receipt>(row.ReceiptData)!;
        Action<IReceiptBuilder> configure = b => Rebuild(b, queued);
        // Credit and debit notes also pass their note reference. Every other receipt type goes
        // through FiscalizeInvoiceAsync.
        var result = queued.ReceiptType switch
        {
            ReceiptType.CreditNote => await receipts.FiscalizeCreditNoteAsync(row.DeviceId, configure, queued.CreditDebitNote!, ct),
            ReceiptType.DebitNote => await receipts.FiscalizeDebitNoteAsync(row.DeviceId, configure, queued.CreditDebitNote!, ct),
            _ => await receipts.FiscalizeInvoiceAsync(row.DeviceId, configure, ct)
        };

        if (result.IsSuccess)
        {
            var state = await store.GetDeviceStateAsync(row.DeviceId, ct);
            row.ReceiptData = JsonSerializer.Serialize(result.Value.Receipt);
            row.ReservedCounter = result.Value.ReceiptCounter;
            row.ReservedGlobalNo = result.Value.Receipt.ReceiptGlobalNo;
            // A fiscal day of 0, or no device state at all, is stored as null: day 12 stores 12,
            // and day 0 stores null.
            row.FiscalDayNo = state?.CurrentFiscalDayNo > 0 ? state.CurrentFiscalDayNo : null;
            // Signed rows are skipped by the filter above, so later passes do not sign this row
            // again.
            row.IsSigned = true;
            row.LastError = null;
            await store.SaveOfflineReceiptAsync(row, ct);
            return true;
        }

        row.AttemptCount++;
        row.LastError = string.Join("; ", result.Errors.Select(e => $"{e.Code}: {e.Message}"));
        // With MaxRetries 3, the first two failures schedule a retry and the third marks the row
        // permanently failed and fires the callback.
        if (row.AttemptCount >= options.MaxRetries)
        {
            row.Status = OfflineReceiptStatus.Failed;
            row.IsPermanentFailure = true;
            row.CompletedAt = DateTime.UtcNow;
            // This event carries the row's own Guid and its unsigned receipt JSON.
            options.OnPermanentFailure?.Invoke(new OfflineReceiptFailedEvent(
                row.Id, row.DeviceId, row.LastError, row.AttemptCount, row.ReceiptData));
        }
        else
        {
            // The retry falls due one ProcessingInterval after this failure.
            row.NextRetryAt = DateTime.UtcNow.Add(options.ProcessingInterval);
        }
        logger.LogWarning("Queued receipt {ReceiptId} for device {DeviceId} could not be fiscalised: {Error}",
            row.Id, row.DeviceId, row.LastError);
        // The row is saved in both branches, so the attempt count and error persist.
        await store.SaveOfflineReceiptAsync(row, ct);
        // False makes the caller stop this device for the current pass.
        return false;
    }

    /// <summary>Feeds a queued (unsigned) receipt back through the receipt builder.</summary>
    private static void Rebuild(IReceiptBuilder b, Receipt r)
    {
        // Note references are applied only to credit and debit notes; a fiscal invoice's
        // CreditDebitNote is not used.
        if (r.CreditDebitNote is { } n && r.ReceiptType != ReceiptType.FiscalInvoice)
        {
            // A missing device id, global number or fiscal day in the note becomes 0.
            var original = new OriginalReceiptReference(n.ReceiptId, n.DeviceId ?? 0, n.ReceiptGlobalNo ?? 0, n.FiscalDayNo ?? 0);
            if (r.ReceiptType == ReceiptType.CreditNote) b.ForCreditNote(original, r.ReceiptNotes ?? string.Empty);
            else b.ForDebitNote(original, r.ReceiptNotes ?? string.Empty);
        }
        // The core fields are always set, whether or not they have values.
        b.WithCurrency(r.ReceiptCurrency).WithInvoiceNo(r.InvoiceNo).WithDate(r.ReceiptDate)
            .WithTaxInclusive(r.ReceiptLinesTaxInclusive);
        // Lines are added unchanged, while taxes are rebuilt field by field through the tax
        // builder.
        foreach (var line in r.ReceiptLines) b.AddLine(line);
        foreach (var tax in r.ReceiptTaxes)
            b.AddTax(t =>
            {
                t.WithTaxId(tax.TaxId).WithTaxAmount(tax.TaxAmount).WithSalesAmount(tax.SalesAmountWithTax);
                // A percent or code is set only when present, and is otherwise left unset rather
                // than given a zero.
                if (tax.TaxPercent is { } p) t.WithPercent(p);
                if (tax.TaxCode is { } c) t.WithTaxCode(c);
            });
        // Payments are re-added in the order they were stored.
        foreach (var p in r.ReceiptPayments) b.AddPayment(p.MoneyTypeCode, p.PaymentAmount);
        if (r.BuyerData is { } buyer)
            b.WithBuyer(x =>
            {
                x.WithName(buyer.BuyerRegisterName).WithTin(buyer.BuyerTIN);
                // A VAT number is set only when the buyer has one.
                if (buyer.VatNumber is { } vat) x.WithVatNumber(vat);
            });
        // User, print form and notes are applied only when present, so the builder's defaults
        // stand for the rest.
        if (r.Username is { } user) b.WithUser(user, r.UserNameSurname);
        if (r.ReceiptPrintForm is { } form) b.WithPrintForm(form);
        if (r.ReceiptNotes is { } notes) b.WithNotes(notes);
    }
}
