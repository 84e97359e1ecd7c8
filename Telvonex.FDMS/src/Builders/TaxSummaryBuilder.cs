/*
 * Builds one tax summary row for a receipt from values the caller sets. Build resolves a missing
 * tax id by finding a cached tax with the same rate that is in force now. It throws
 * InvalidOperationException when no id results.
 */
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Builders;

internal sealed class TaxSummaryBuilder : ITaxSummaryBuilder
{
    private int? _taxId;
    private decimal? _percent;
    private decimal _taxableAmount;
    private decimal _taxAmount;
    private decimal _salesAmount;
    private string? _taxCode;

    public ITaxSummaryBuilder WithTaxId(int taxId)
    {
        _taxId = taxId;
        return this;
    }

    public ITaxSummaryBuilder WithPercent(decimal percent)
    {
        _percent = percent;
        return this;
    }

    public ITaxSummaryBuilder WithTaxableAmount(decimal amount)
    {
        _taxableAmount = amount;
        return this;
    }

    public ITaxSummaryBuilder WithTaxAmount(decimal amount)
    {
        _taxAmount = amount;
        return this;
    }

    public ITaxSummaryBuilder WithSalesAmount(decimal amount)
    {
        _salesAmount = amount;
        return this;
    }

    public ITaxSummaryBuilder WithTaxCode(string taxCode)
    {
        _taxCode = taxCode;
        return this;
    }

    internal ReceiptTax Build(IReadOnlyList<ApplicableTax>? cachedTaxes = null)
    {
        var taxId = _taxId;

        // An explicit id skips the lookup and is not checked against the cache.
        if (!taxId.HasValue && cachedTaxes is { Count: > 0 })
        {
            var now = DateTime.UtcNow;
            var resolved = cachedTaxes
                .Where(t => t.TaxPercent == _percent &&
                            t.ValidFrom <= now &&
                            (!t.ValidTo.HasValue || t.ValidTo.Value > now))
                .FirstOrDefault();

            if (resolved != null)
                taxId = resolved.TaxId;
        }

        if (!taxId.HasValue)
            throw new InvalidOperationException(
                _percent is { } p
                    ? $"No registered tax matches {p}% for this device. Set the tax id explicitly " +
                      "with WithTaxId, or correct the rate."
                : "A tax entry needs either a tax id (WithTaxId) or a rate (WithPercent) that resolves against the device configuration.");

        return new ReceiptTax
        {
            TaxId = taxId.Value,
            TaxPercent = _percent,
            TaxAmount = _taxAmount,
            SalesAmountWithTax = _salesAmount > 0 ? _salesAmount : _taxableAmount + _taxAmount,
            TaxCode = _taxCode
        };
    }
}
