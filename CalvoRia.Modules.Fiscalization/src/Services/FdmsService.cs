/*
 * Fiscalises ERP transactions and reports their state, with the local history ledger as the record
 * all three methods read. FiscalizeTransactionAsync returns a ledger hit unchanged; otherwise it
 * reads config, the ERP transaction and the device taxes in that order, resolves every line,
 * records service-code sightings, signs through the SDK, queues the receipt and writes a ledger
 * row. FindExistingFiscalizationAsync falls back to the SDK's signed-receipt store.
 * GetFiscalDeliveryAsync asks the SDK queue until a ZIMRA id is stored, then writes that id back.
 */
using System.Text.Json;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Operations;
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Infrastructure.Repositories;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Fiscalises one ERP transaction with ZIMRA: reads the full transaction from the ERP, resolves
/// each line's tax against the device's registered taxes, signs the receipt locally through the
/// SDK and queues it in the SDK outbox (drained by <c>fdms-outbox-processing</c>), then records
/// the fiscalised receipt in the local ledger. A transaction with a negative total is a credit
/// note against the transaction named by <c>AdditionalFiscalData["OriginalTransactionId"]</c>.
/// </summary>
internal sealed class FdmsService(
    IFdmsSdk sdk,
    IErpService erpService,
    FdmsConfigurationService configurationService,
    IDeviceTaxCatalog taxCatalog,
    IFiscalizationHistoryRepository history,
    IServiceTaxObservationRepository observations,
    ILogger<FdmsService> logger) : IFdmsService
{
    /// <summary>
    /// Key callers must use in AdditionalFiscalData to name a credit note's original transaction;
    /// its value is read back with ToString.
    /// </summary>
    public const string OriginalTransactionIdKey = "OriginalTransactionId";

    public bool IsEnabled => true;

    /// <summary>
    /// Each step that fails returns its errors at once, so nothing after it runs; a configuration
    /// error is returned before the ERP is called.
    /// </summary>
    public async Task<ErrorOr<FiscalizationResultDto>> FiscalizeTransactionAsync(FiscalizationRequestDto fiscalizationRequest, CancellationToken cancellationToken = default)
    {
        var transactionId = fiscalizationRequest.TransactionId;
        // Idempotent: a transaction is fiscalised once; a repeat returns the recorded receipt.
        if (await history.FindByTransactionIdAsync(transactionId, cancellationToken) is { } existing)
            return ToResult(existing);

        var config = configurationService.GetFdmsConfiguration();
        if (config.IsError)
            return config.Errors;
        var deviceId = config.Value.DeviceId;

        var erp = await erpService.GetFullTransactionAsync(transactionId, cancellationToken);
        if (erp.IsError)
            return erp.Errors;
        var transaction = erp.Value;

        // The device's registered taxes serve twice: as the resolver's candidates and, in
        // Configure, as the source of each line's PosTaxCode.
        var taxes = await taxCatalog.GetAsync(deviceId, cancellationToken);
        if (taxes.IsError)
            return taxes.Errors;

        // Resolution collects errors from every line instead of stopping at the first, so one
        // response lists all unresolvable lines.
        var resolutions = new List<(TransactionLineItem Line, TaxResolution Tax)>();
        var errors = new List<Error>();
        var sightings = new List<ServiceTaxSighting>();
        foreach (var line in transaction.LineItems)
        {
            var resolved = LineTaxResolver.Resolve(
                new LineTaxInput(line.Description, line.ServiceCode, line.TaxRate, line.Amount, line.VatAmount),
                taxes.Value, config.Value.ServiceTaxes, config.Value.UnresolvedTaxPolicy, DateTime.UtcNow);
            if (resolved.IsError)
                errors.AddRange(resolved.Errors);
            else
                resolutions.Add((line, resolved.Value));

            // Only lines with a non-blank service code produce a sighting, trimmed so padding
            // cannot create a second row under the observation table's unique code index.
            if (!string.IsNullOrWhiteSpace(line.ServiceCode))
            {
                // A failed resolution still yields a sighting, with null source, tax name and id,
                // keeping the code and declared rate.
                var tax = resolved.IsError ? null : resolved.Value;
                sightings.Add(new ServiceTaxSighting(line.ServiceCode.Trim(), line.Description, line.TaxRate, tax?.Source, tax?.TaxName, tax?.TaxId));
            }
        }

        // Recorded whether or not the lines resolved, so unmapped codes show up for mapping.
        await observations.RecordAsync(sightings, cancellationToken);
        // Returning here leaves nothing signed, queued or stored, though the sightings above are
        // already recorded.
        if (errors.Count > 0)
            return errors;

        OriginalReceiptReference? original = null;
        // The sign of the ERP total alone picks the receipt type: -50 makes a credit note, while 0
        // or above makes an invoice.
        var isCreditNote = transaction.Amount < 0;
        if (isCreditNote)
        {
            var originalId = fiscalizationRequest.AdditionalFiscalData.GetValueOrDefault(OriginalTransactionIdKey)?.ToString();
            var originalRecord = string.IsNullOrWhiteSpace(originalId) ? null : await history.FindByTransactionIdAsync(originalId, cancellationToken);
            // Fails when the key is missing or blank, when no ledger row exists for it, or when
            // that row lacks a ZIMRA receipt id or fiscal day, meaning the original is not yet
            // accepted.
            if (originalRecord?.ZimraReceiptId is null || originalRecord.FiscalDayNo is null)
            {
                return Error.Validation("Fdms.OriginalReceiptNotFound",
                    $"Credit note '{transactionId}' needs an original receipt accepted by ZIMRA (transaction '{originalId}').");
            }

            original = new OriginalReceiptReference(originalRecord.ZimraReceiptId, deviceId,
                (int)originalRecord.GlobalReceiptNumber, originalRecord.FiscalDayNo.Value);
        }

        // Every line resolved by this point, so this sums all line amounts: lines of 100 and 15
        // give one payment of 115.
        var total = resolutions.Sum(r => r.Line.Amount);
        // The SDK runs this callback on its own receipt builder. Both the invoice and credit-note
        // calls below pass it, so it reads the captured original, resolutions, taxes and total.
        void Configure(IReceiptBuilder receipt)
        {
            if (original is not null)
                receipt.ForCreditNote(original, transaction.ReceiptInfo.Description ?? $"Refund of {original.ReceiptGlobalNo}");
            receipt.WithCurrency(transaction.ReceiptInfo.Currency).WithInvoiceNo(transactionId).WithTaxInclusive();
            foreach (var (line, tax) in resolutions)
            {
                receipt.AddLine(l =>
                {
                    // Each ERP line becomes quantity 1 at the line amount, so the line total
                    // equals its price.
                    l.ForSale(line.Description).WithQuantity(1).WithPrice(line.Amount).WithTaxId(tax.TaxId);
                    if (tax.TaxPercent is { } percent)
                        l.WithTaxPercent(percent);
                    // The device's own code for the tax, which the receipt signature covers.
                    if (taxes.Value.FirstOrDefault(t => t.TaxId == tax.TaxId)?.PosTaxCode is { Length: > 0 } code)
                        l.WithTaxCode(code);
                });
            }

            // Parsing is case-insensitive and falls back to Other for unmatched text.
            // Enum.TryParse also accepts a numeric string, which maps to that underlying value.
            var moneyType = Enum.TryParse<MoneyType>(transaction.Type, ignoreCase: true, out var parsed) ? parsed : MoneyType.Other;
            receipt.WithCalculatedTaxes().AddPayment(moneyType, total);

            // ZIMRA takes buyer data all or nothing: name and TIN together, else a cash sale.
            var customer = transaction.Customer;
            // A name with a blank TIN, or a TIN with a blank name, produces no buyer block; the
            // VAT number is added only inside a buyer block.
            if (!string.IsNullOrWhiteSpace(customer.Name) && customer.TaxRegistration?.TaxIdNumber is { Length: > 0 } tin)
            {
                receipt.WithBuyer(b =>
                {
                    b.WithName(customer.Name).WithTin(tin);
                    if (customer.TaxRegistration.VatRegistrationNumber is { Length: > 0 } vat)
                        b.WithVatNumber(vat);
                });
            }
        }

        var fiscalized = original is null
            ? await sdk.Receipts.FiscalizeInvoiceAsync(deviceId, Configure, cancellationToken)
            : await sdk.Receipts.FiscalizeCreditNoteAsync(deviceId, Configure, original.ToCreditDebitNote(), cancellationToken);
        if (fiscalized.IsFailure)
            return SdkErrorMapper.Map(fiscalized.Errors, "Fiscalization");
        var signed = fiscalized.Value!;

        // A failure here or in signing returns before any ledger row is written, so the
        // idempotency check above will not find this transaction.
        var queued = await sdk.OfflineQueue.EnqueueFiscalizedAsync(deviceId, signed.Receipt, cancellationToken);
        if (queued.IsFailure)
            return SdkErrorMapper.Map(queued.Errors, "Fiscalization.Queue");

        // Amounts come from the signed receipt rather than the ERP. The summary joins one part per
        // line: the description, the tax name, then the rate and resolution source in parentheses.
        var record = FiscalizedTransactionHistory.Create(
            transactionId,
            signed.QrCodeUrl,
            signed.VerificationCode,
            signed.ReceiptCounter,
            signed.GlobalNo,
            // The host's local date, the same day the fiscal-day jobs open, close and total.
            DateOnly.FromDateTime(DateTime.Today),
            signed.Receipt.ReceiptTotal,
            signed.Receipt.ReceiptTaxes.Sum(t => t.TaxAmount),
            string.Join("; ", resolutions.Select(r => $"{r.Line.Description}: {r.Tax.TaxName} ({LineTaxRate(r.Tax)}, {r.Tax.Source})")),
            JsonSerializer.Serialize(signed.Receipt));
        await history.AddAsync(record, cancellationToken);

        logger.LogInformation("Fiscalised transaction {TransactionId} as {ReceiptType} {GlobalNo}, queued for ZIMRA",
            transactionId, signed.Receipt.ReceiptType, signed.GlobalNo);
        return ToResult(record);
    }

    /// <summary>
    /// Checks the ledger first, then the SDK store. Returns null when configuration fails, when the
    /// SDK has no receipt for that invoice number, or when its JSON reads as null.
    /// </summary>
    public async Task<FiscalizationResultDto?> FindExistingFiscalizationAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        if (await history.FindByTransactionIdAsync(transactionId, cancellationToken) is { } record)
            return ToResult(record);

        // No local record: the SDK's own store still holds every receipt it signed, by invoice number.
        var config = configurationService.GetFdmsConfiguration();
        if (config.IsError)
            return null;
        var signed = await sdk.OfflineQueue.FindByInvoiceNoAsync(config.Value.DeviceId, transactionId, cancellationToken);
        if (signed is null || JsonSerializer.Deserialize<Receipt>(signed.ReceiptJson) is not { } receipt)
            return null;

        // Built from the SDK's receipt: the QR URL is empty when absent, the verification code is
        // derived for this device, and the stored CreatedAt is taken as UTC.
        return new FiscalizationResultDto
        {
            QrCodeUrl = receipt.ReceiptQrCode ?? string.Empty,
            VerificationCode = Telvonex.FDMS.Contracts.Extensions.ReceiptExtensions.GetVerificationCode(receipt, config.Value.DeviceId),
            GlobalReceiptNumber = receipt.ReceiptGlobalNo,
            ReceiptCounter = receipt.ReceiptCounter,
            FiscalizedAt = new DateTimeOffset(signed.CreatedAt, TimeSpan.Zero)
        };
    }

    /// <summary>
    /// No row means Pending. A stored ZIMRA id answers without calling the SDK; otherwise the SDK
    /// queue is asked by global receipt number.
    /// </summary>
    public async Task<FiscalDelivery> GetFiscalDeliveryAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        var record = await history.FindByTransactionIdAsync(transactionId, cancellationToken);
        if (record is null)
            return new FiscalDelivery(FiscalDeliveryState.Pending, $"No fiscal receipt is recorded for transaction '{transactionId}'.");
        // Accepted by ZIMRA: nothing left to wait for (the kernel's states have no "delivered" member).
        if (record.ZimraReceiptId is not null)
            return new FiscalDelivery(FiscalDeliveryState.NotApplicable, $"Accepted by ZIMRA as receipt {record.ZimraReceiptId}.");

        var config = configurationService.GetFdmsConfiguration();
        if (config.IsError)
            return new FiscalDelivery(FiscalDeliveryState.Pending, config.FirstError.Description);

        var status = await sdk.OfflineQueue.GetDeliveryStatusAsync(config.Value.DeviceId, (int)record.GlobalReceiptNumber, cancellationToken);
        // A null status falls through to default, so an unknown receipt reads as Pending.
        switch (status?.State)
        {
            case ReceiptDeliveryState.Submitted:
                // Storing the ZIMRA id and saving makes later calls return at the ZimraReceiptId
                // check without asking the SDK.
                record.RecordSubmission(status.ZimraReceiptId, null);
                await history.SaveChangesAsync(cancellationToken);
                return new FiscalDelivery(FiscalDeliveryState.NotApplicable, $"Accepted by ZIMRA as receipt {status.ZimraReceiptId}.");
            // The record is left unchanged, so each later call asks the SDK again.
            case ReceiptDeliveryState.Rejected or ReceiptDeliveryState.StoredInvalid:
                return new FiscalDelivery(FiscalDeliveryState.Failed,
                    $"ZIMRA did not accept fiscal receipt {record.GlobalReceiptNumber} ({status.State}): {status.LastError}.");
            default:
                return new FiscalDelivery(FiscalDeliveryState.Pending,
                    $"Fiscal receipt {record.GlobalReceiptNumber} is waiting to be accepted by ZIMRA.");
        }
    }

    /// <summary>
    /// Formats the resolved percent for the summary: 15 gives "15%", and a null percent gives
    /// "exempt".
    /// </summary>
    private static string LineTaxRate(TaxResolution tax) => tax.TaxPercent is { } p ? $"{p}%" : "exempt";

    /// <summary>
    /// Shared by the idempotent hit, the new record and FindExistingFiscalizationAsync's ledger
    /// hit, so all three return the same fields.
    /// </summary>
    private static FiscalizationResultDto ToResult(FiscalizedTransactionHistory record) => new()
    {
        QrCodeUrl = record.QrCodeUrl,
        VerificationCode = record.VerificationCode,
        GlobalReceiptNumber = record.GlobalReceiptNumber,
        ReceiptCounter = record.ReceiptCounter,
        FiscalizedAt = record.FiscalizedAt
    };
}
