/*
 * Builds the plain text strings that are signed for a receipt and for a fiscal day closure. Fields
 * are joined with no separators, text is upper-cased with invariant rules, and numbers and dates
 * use the invariant culture. Money is written as whole cents through ToCents. Lists of tax lines
 * and counters are sorted first, so the same data always gives the same string whatever order it
 * arrives in.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Services;

internal class DefaultSignatureStringBuilder : ISignatureStringBuilder
{
    /// <summary>
    /// Maps each counter type to a fixed name instead of calling ToString, so the signed text
    /// depends only on this table. A value missing from the table throws instead of adding unknown
    /// text.
    /// </summary>
    private static string FiscalCounterTypeToString(FiscalCounterType type) =>
        type switch
        {
            FiscalCounterType.SaleByTax => "SaleByTax",
            FiscalCounterType.SaleTaxByTax => "SaleTaxByTax",
            FiscalCounterType.CreditNoteByTax => "CreditNoteByTax",
            FiscalCounterType.CreditNoteTaxByTax => "CreditNoteTaxByTax",
            FiscalCounterType.DebitNoteByTax => "DebitNoteByTax",
            FiscalCounterType.DebitNoteTaxByTax => "DebitNoteTaxByTax",
            FiscalCounterType.BalanceByMoneyType => "BalanceByMoneyType",
            FiscalCounterType.PayoutByTax => "PayoutByTax",
            FiscalCounterType.PayoutTaxByTax => "PayoutTaxByTax",
            _ => throw new InvalidOperationException($"Unknown FiscalCounterType: {type}")
        };

    private static string MoneyTypeToString(MoneyType type) =>
        type switch
        {
            MoneyType.Cash => "Cash",
            MoneyType.Card => "Card",
            MoneyType.MobileWallet => "MobileWallet",
            MoneyType.Coupon => "Coupon",
            MoneyType.Credit => "Credit",
            MoneyType.BankTransfer => "BankTransfer",
            MoneyType.Other => "Other",
            _ => throw new InvalidOperationException($"Unknown MoneyType: {type}")
        };

    /// <summary>
    /// The previous receipt's hash is the last field, so each receipt's string links to the one
    /// before it.
    /// </summary>
    public string BuildReceiptSignatureString(
        Receipt receipt,
        int deviceId,
        string? previousReceiptHash)
    {
        var sb = new StringBuilder();

        sb.Append(deviceId);
        sb.Append(receipt.ReceiptType.ToString().ToUpperInvariant());
        sb.Append(receipt.ReceiptCurrency.ToUpperInvariant());
        sb.Append(receipt.ReceiptGlobalNo);
        // The date is formatted to whole seconds with no time zone, so any fractions of a second
        // are dropped.
        sb.Append(receipt.ReceiptDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        sb.Append(ToCents(receipt.ReceiptTotal));

        // Sorting by TaxId, then ordinal TaxCode, then TaxPercent gives one fixed order for tax
        // lines however they were entered.
        foreach (var tax in receipt.ReceiptTaxes.OrderBy(t => t.TaxId).ThenBy(t => t.TaxCode, StringComparer.Ordinal).ThenBy(t => t.TaxPercent))
        {
            // A tax line with no TaxCode stops the whole build with an exception instead of being
            // skipped.
            sb.Append((tax.TaxCode ?? throw new InvalidOperationException($"TaxCode is required for tax entry with TaxId {tax.TaxId}")).ToUpperInvariant());
            // A null percent adds nothing, so an exempt line goes straight from its code to its
            // amounts; 15 is written as "15.00".
            sb.Append(tax.TaxPercent?.ToString("F2", CultureInfo.InvariantCulture) ?? string.Empty);
            sb.Append(ToCents(tax.TaxAmount));
            sb.Append(ToCents(tax.SalesAmountWithTax));
        }

        // The hash is added only from the second receipt on and only when it is not empty.
        if (receipt.ReceiptCounter > 1 && !string.IsNullOrEmpty(previousReceiptHash))
        {
            sb.Append(previousReceiptHash);
        }

        return sb.ToString();
    }

    public string BuildFiscalDaySignatureString(FiscalDayClosureData data)
    {
        var sb = new StringBuilder();

        sb.Append(data.DeviceId);
        sb.Append(data.FiscalDayNo);
        sb.Append(data.FiscalDayOpenedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        // Counters with a value of zero are left out. Missing tax ids and money types sort as 0,
        // and currency is compared without regard to case.
        foreach (var counter in data.FiscalDayCounters
                     .Where(c => c.FiscalCounterValue != 0)
                     .OrderBy(c => c.FiscalCounterType)
                     .ThenBy(c => c.FiscalCounterCurrency, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(c => c.FiscalCounterTaxId ?? 0)
                     .ThenBy(c => c.FiscalCounterMoneyType ?? (MoneyType?)0))
        {
            sb.Append(FiscalCounterTypeToString(counter.FiscalCounterType).ToUpperInvariant());
            sb.Append(counter.FiscalCounterCurrency.ToUpperInvariant());

            // Balance counters name the money type in place of a percent, and a balance counter
            // with no money type throws when its Value is read.
            if (counter.FiscalCounterType == FiscalCounterType.BalanceByMoneyType)
                sb.Append(MoneyTypeToString(counter.FiscalCounterMoneyType!.Value).ToUpperInvariant());
            else if (counter.FiscalCounterTaxPercent.HasValue)
                sb.Append(counter.FiscalCounterTaxPercent.Value.ToString("F2", CultureInfo.InvariantCulture));

            sb.Append(ToCents(counter.FiscalCounterValue));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rounds half away from zero: 12.345 becomes 1235 and -12.345 becomes -1235.
    /// </summary>
    internal static long ToCents(decimal amount) =>
        (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
}
