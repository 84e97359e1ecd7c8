/*
 * Stores one summary row for each tax line and each payment of a receipt through the state store,
 * keyed by device and fiscal day. At close it reads those rows back to build the day's counters
 * and the list of delivered receipt numbers. The class keeps no data of its own, so all results
 * come from whatever the store holds. Receipts are recorded during the day, then counters are
 * read, and CleanupAsync removes the rows once they are no longer needed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Services;

/// <summary>
/// Records per-line fiscal counter amounts when receipts are persisted and derives the
/// <see cref="FiscalDayCounter"/> reporting lines required by FiscalDayClose. Tax counters are
/// grouped by currency, tax id and tax percent; money-type balances are summed from the
/// payments recorded.
/// </summary>
internal sealed class FiscalCounterAccumulator : IFiscalCounterAccumulator
{
    /// <summary>
    /// The only place rows live; every method reads from or writes to it.
    /// </summary>
    private readonly IFdmsStateStore _stateStore;

    public FiscalCounterAccumulator(IFdmsStateStore stateStore)
    {
        _stateStore = stateStore;
    }

    public async Task RecordReceiptAsync(
        int deviceId,
        int fiscalDayNo,
        Receipt receipt,
        CancellationToken cancellationToken = default)
    {
        // Reads the rows already stored for the day so a receipt that has already been recorded is
        // not stored again.
        var existing = await _stateStore
            .GetFiscalDaySummariesAsync(deviceId, fiscalDayNo, cancellationToken)
            .ConfigureAwait(false);

        // Recording the same ReceiptGlobalNo a second time does nothing. This makes a retry safe
        // as long as the first save finished.
        if (existing.Any(s => s.ReceiptGlobalNo == receipt.ReceiptGlobalNo))
            return;

        var summaries = new List<FiscalDayReceiptSummary>();

        // Tax rows store the tax id, percent and amounts but not the TaxCode, so later counters
        // group only by currency, id and percent.
        foreach (var tax in receipt.ReceiptTaxes)
        {
            summaries.Add(new FiscalDayReceiptSummary
            {
                DeviceId = deviceId,
                FiscalDayNo = fiscalDayNo,
                ReceiptGlobalNo = receipt.ReceiptGlobalNo,
                ReceiptType = (int)receipt.ReceiptType,
                Currency = receipt.ReceiptCurrency,
                EntryType = "Tax",
                TaxId = tax.TaxId,
                TaxPercent = tax.TaxPercent,
                TaxAmount = tax.TaxAmount,
                SalesAmountWithTax = tax.SalesAmountWithTax,
            });
        }

        foreach (var payment in receipt.ReceiptPayments)
        {
            summaries.Add(new FiscalDayReceiptSummary
            {
                DeviceId = deviceId,
                FiscalDayNo = fiscalDayNo,
                ReceiptGlobalNo = receipt.ReceiptGlobalNo,
                ReceiptType = (int)receipt.ReceiptType,
                Currency = receipt.ReceiptCurrency,
                EntryType = "Payment",
                MoneyType = (int)payment.MoneyTypeCode,
                PaymentAmount = payment.PaymentAmount,
            });
        }

        // All rows for the receipt are saved in one call. A receipt with no taxes and no payments
        // saves an empty list.
        await _stateStore.SaveReceiptSummariesAsync(summaries, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<int>> GetDeliveredGlobalNosAsync(
        int deviceId,
        int fiscalDayNo,
        CancellationToken cancellationToken = default)
    {
        var summaries = await _stateStore
            .GetFiscalDaySummariesAsync(deviceId, fiscalDayNo, cancellationToken)
            .ConfigureAwait(false);

        // A receipt has several rows, so Distinct reduces them to one number each. Numbers of 0 or
        // less are dropped, and the rest are returned in ascending order.
        return summaries.Select(s => s.ReceiptGlobalNo).Where(g => g > 0).Distinct().OrderBy(g => g).ToList();
    }

    public async Task<List<FiscalDayCounter>> GetFiscalDayCountersAsync(
        int deviceId,
        int fiscalDayNo,
        CancellationToken cancellationToken = default)
    {
        var summaries = await _stateStore
            .GetFiscalDaySummariesAsync(deviceId, fiscalDayNo, cancellationToken)
            .ConfigureAwait(false);

        var counters = new List<FiscalDayCounter>();
        var taxEntries = summaries.Where(s => s.EntryType == "Tax").ToList();

        // Only invoice, credit note and debit note rows become tax counters; rows with any other
        // receipt type are ignored here.
        AddTaxCounters(counters, taxEntries, (int)ReceiptType.FiscalInvoice,
            FiscalCounterType.SaleByTax, FiscalCounterType.SaleTaxByTax);
        AddTaxCounters(counters, taxEntries, (int)ReceiptType.CreditNote,
            FiscalCounterType.CreditNoteByTax, FiscalCounterType.CreditNoteTaxByTax);
        AddTaxCounters(counters, taxEntries, (int)ReceiptType.DebitNote,
            FiscalCounterType.DebitNoteByTax, FiscalCounterType.DebitNoteTaxByTax);

        // Payments are grouped by currency and money type across all receipt types, and stored
        // amounts are added with their signs as saved. A null amount counts as 0.
        foreach (var group in summaries.Where(s => s.EntryType == "Payment")
                     .ToList()
                     .GroupBy(p => new { p.Currency, p.MoneyType }))
        {
            var balance = group.Sum(p => p.PaymentAmount ?? 0m);
            // A group whose payments cancel out to zero gives no counter.
            if (balance is not 0m)
            {
                counters.Add(new FiscalDayCounter
                {
                    FiscalCounterType = FiscalCounterType.BalanceByMoneyType,
                    FiscalCounterCurrency = group.Key.Currency,
                    FiscalCounterMoneyType = (MoneyType?)(group.Key.MoneyType ?? 0),
                    FiscalCounterValue = balance,
                });
            }
        }

        // Counters come out as sales, credit notes, debit notes, then balances. The signature
        // builder sorts them again, so this order does not affect the signed text.
        return counters;
    }

    public async Task CleanupAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken = default)
    {
        await _stateStore.ClearFiscalDaySummariesAsync(deviceId, fiscalDayNo, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For each currency, tax id and percent, sales and tax give two separate counters, each added
    /// only when non-zero. For example, two invoice lines in USD for tax 1 at 15% with sales 115
    /// and 230 and tax 15 and 30 give SaleByTax 345 and SaleTaxByTax 45.
    /// </summary>
    private static void AddTaxCounters(
        List<FiscalDayCounter> counters,
        List<FiscalDayReceiptSummary> taxEntries,
        int receiptType,
        FiscalCounterType saleCounterType,
        FiscalCounterType taxCounterType)
    {
        var perTaxGroups = taxEntries
            .Where(t => t.ReceiptType == receiptType)
            .GroupBy(t => new { t.Currency, t.TaxId, t.TaxPercent });

        foreach (var group in perTaxGroups)
        {
            var sales = group.Sum(t => t.SalesAmountWithTax ?? 0m);
            var tax = group.Sum(t => t.TaxAmount ?? 0m);

            if (sales != 0m)
            {
                counters.Add(new FiscalDayCounter
                {
                    FiscalCounterType = saleCounterType,
                    FiscalCounterCurrency = group.Key.Currency,
                    FiscalCounterTaxId = group.Key.TaxId,
                    FiscalCounterTaxPercent = group.Key.TaxPercent,
                    FiscalCounterValue = sales,
                });
            }

            // A zero-rated group can still report sales while its tax counter is skipped.
            if (tax is not 0m)
            {
                counters.Add(new FiscalDayCounter
                {
                    FiscalCounterType = taxCounterType,
                    FiscalCounterCurrency = group.Key.Currency,
                    FiscalCounterTaxId = group.Key.TaxId,
                    FiscalCounterTaxPercent = group.Key.TaxPercent,
                    FiscalCounterValue = tax,
                });
            }
        }
    }
}
