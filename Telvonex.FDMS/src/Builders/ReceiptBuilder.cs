/*
 * Collects the parts of a fiscal receipt through chained calls and turns them into a Receipt in
 * Build. Build first builds the configured line builders, then appends directly added lines,
 * sharing one running line number. It takes tax summaries either computed from those lines or from
 * the configured tax builders, derives the total, and replaces pay-in-full payments with that
 * total. ReceiptLineBuilder gives each built line a tax id by matching its rate against the cached
 * taxes. If no tax matches, it falls back to a zero-rated tax and records the swap in the caller's
 * substitution list. The counter and global number come from the caller of Build.
 */
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Extensions;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Builders;

internal sealed class ReceiptBuilder : IReceiptBuilder
{
    /// <summary>
    /// Build replaces any payment carrying exactly this amount with the receipt total.
    /// </summary>
    private const decimal PayInFullSentinel = -1m;

    private ReceiptType _receiptType = ReceiptType.FiscalInvoice;
    private string _currency = "ZWL";
    private string _invoiceNo = string.Empty;
    /// <summary>
    /// Field initializer, so the date is taken when the builder is created, not when Build runs,
    /// unless WithDate overrides it.
    /// </summary>
    private DateTime _receiptDate = CatTimeZone.Now;
    private bool _taxInclusive = true;

    /// <summary>
    /// Configured lines are always built before direct lines, whatever order AddLine calls were
    /// made in.
    /// </summary>
    private readonly List<ReceiptLineBuilder> _lineBuilders = new();
    private readonly List<ReceiptLine> _directLines = new();
    /// <summary>
    /// Used only when automatic tax calculation is off, or when it is on but the receipt has no
    /// lines.
    /// </summary>
    private readonly List<TaxSummaryBuilder> _taxBuilders = new();
    private readonly List<Payment> _payments = new();
    private BuyerBuilder? _buyerBuilder;
    private string? _username;
    private string? _userFullName;
    private ReceiptPrintForm? _printForm;
    private string? _notes;
    private CreditDebitNote? _creditDebitNote;
    /// <summary>
    /// Set by WithCalculatedTaxes; no member resets it to false.
    /// </summary>
    private bool _autoCalculateTaxes;

    public IReceiptBuilder ForFiscalInvoice()
    {
        _receiptType = ReceiptType.FiscalInvoice;
        // Only the original-receipt reference is dropped; a reason stored in the notes by an
        // earlier note call stays.
        _creditDebitNote = null;
        return this;
    }

    [Obsolete("A global number alone cannot identify the original receipt: FDMS rejects the note with RCPT015/RCPT032. Use ForCreditNote(OriginalReceiptReference, string).")]
    public IReceiptBuilder ForCreditNote(int originalReceiptGlobalNo, string reason)
    {
        _receiptType = ReceiptType.CreditNote;
        _creditDebitNote = new CreditDebitNote { ReceiptGlobalNo = originalReceiptGlobalNo };
        // The reason is the receipt notes, so a later WithNotes call overwrites it and vice versa.
        _notes = reason;
        return this;
    }

    public IReceiptBuilder ForCreditNote(OriginalReceiptReference original, string reason)
    {
        // Throws before any field changes, so a null reference leaves the builder as it was.
        ArgumentNullException.ThrowIfNull(original);
        _receiptType = ReceiptType.CreditNote;
        _creditDebitNote = original.ToCreditDebitNote();
        _notes = reason;
        return this;
    }

    [Obsolete("A global number alone cannot identify the original receipt: FDMS rejects the note with RCPT015/RCPT032. Use ForDebitNote(OriginalReceiptReference, string).")]
    public IReceiptBuilder ForDebitNote(int originalReceiptGlobalNo, string reason)
    {
        _receiptType = ReceiptType.DebitNote;
        _creditDebitNote = new CreditDebitNote { ReceiptGlobalNo = originalReceiptGlobalNo };
        _notes = reason;
        return this;
    }

    public IReceiptBuilder ForDebitNote(OriginalReceiptReference original, string reason)
    {
        ArgumentNullException.ThrowIfNull(original);
        _receiptType = ReceiptType.DebitNote;
        _creditDebitNote = original.ToCreditDebitNote();
        _notes = reason;
        return this;
    }

    public IReceiptBuilder WithCurrency(string currencyCode)
    {
        // Invariant upper-casing, e.g. "usd" becomes "USD"; a null code throws
        // NullReferenceException here.
        _currency = currencyCode.ToUpperInvariant();
        return this;
    }

    public IReceiptBuilder WithInvoiceNo(string invoiceNo)
    {
        _invoiceNo = invoiceNo;
        return this;
    }

    public IReceiptBuilder WithDate(DateTime receiptDate)
    {
        _receiptDate = receiptDate;
        return this;
    }

    public IReceiptBuilder WithTaxInclusive(bool inclusive = true)
    {
        _taxInclusive = inclusive;
        return this;
    }

    public IReceiptBuilder AddLine(Action<IReceiptLineBuilder> configure)
    {
        // The configure callback runs at once on a fresh builder; if it throws, no line is added.
        var b = new ReceiptLineBuilder();
        configure(b);
        _lineBuilders.Add(b);
        return this;
    }

    public IReceiptBuilder AddLine(ReceiptLine line)
    {
        // Kept as given; Build only renumbers it when ReceiptLineNo is 0.
        _directLines.Add(line);
        return this;
    }

    public IReceiptBuilder AddTax(Action<ITaxSummaryBuilder> configure)
    {
        var b = new TaxSummaryBuilder();
        configure(b);
        _taxBuilders.Add(b);
        return this;
    }

    public IReceiptBuilder WithCalculatedTaxes()
    {
        _autoCalculateTaxes = true;
        return this;
    }

    public IReceiptBuilder AddPayment(MoneyType moneyType, decimal amount)
    {
        // Payments accumulate; each call adds another row.
        _payments.Add(new Payment { MoneyTypeCode = moneyType, PaymentAmount = amount });
        return this;
    }

    // ReceiptTotal is not known until every line has been built, so a payment can
    // not be written with a real amount at the point the caller names it. The
    // sentinel is resolved to ReceiptTotal once the receipt is complete, which
    // keeps "one amount, derived from the lines" as true for the payment rows as
    // it is for the total itself.
    public IReceiptBuilder WithCashPayment()
    {
        // Clearing makes this the only payment, discarding earlier AddPayment rows; AddPayment
        // calls made after it still append.
        _payments.Clear();
        _payments.Add(new Payment { MoneyTypeCode = MoneyType.Cash, PaymentAmount = PayInFullSentinel });
        return this;
    }

    public IReceiptBuilder WithBuyer(Action<IBuyerBuilder> configure)
    {
        // Each call replaces the previous buyer, so only the last configuration is used.
        _buyerBuilder = new BuyerBuilder();
        configure(_buyerBuilder);
        return this;
    }

    public IReceiptBuilder WithUser(string username, string? fullName = null)
    {
        _username = username;
        _userFullName = fullName;
        return this;
    }

    public IReceiptBuilder WithPrintForm(ReceiptPrintForm printForm)
    {
        _printForm = printForm;
        return this;
    }

    public IReceiptBuilder WithNotes(string? notes)
    {
        _notes = notes;
        return this;
    }

    /// <summary>
    /// cachedTaxes and substitutions are handed to every line builder, and cachedTaxes also goes to
    /// the tax summaries; substitutions gains one entry per line whose rate was swapped.
    /// </summary>
    internal Receipt Build(int counter, int globalNo, IReadOnlyList<ApplicableTax>? cachedTaxes = null,
        ICollection<TaxRateSubstitution>? substitutions = null)
    {
        var lines = new List<ReceiptLine>();
        // Shared by both loops and incremented for every configured line, even one with its own
        // WithLineNo. Example: two configured lines get 1 and 2, and an unnumbered direct line
        // gets 3.
        var autoLineNo = 1;

        foreach (var b in _lineBuilders)
            lines.Add(b.Build(autoLineNo++, cachedTaxes, substitutions));

        foreach (var line in _directLines)
        {
            // A non-zero number is kept as is, even if another line already has it.
            if (line.ReceiptLineNo == 0)
                lines.Add(line with { ReceiptLineNo = autoLineNo++ });
            else
                lines.Add(line);
        }

        var taxes = new List<ReceiptTax>();
        // With no lines, the configured tax builders are used even if WithCalculatedTaxes was
        // called.
        if (_autoCalculateTaxes && lines.Count > 0)
        {
            taxes = CalculateTaxSummaries(lines, cachedTaxes);
        }
        else
        {
            foreach (var t in _taxBuilders)
                taxes.Add(t.Build(cachedTaxes));
        }

        var subtotal = lines.Sum(l => l.ReceiptLineTotal);
        var total = _taxInclusive ? subtotal : subtotal + taxes.Sum(t => t.TaxAmount);

        // A copy, so the builder keeps the sentinel and a second Build resolves it against that
        // build's total.
        var resolvedPayments = _payments.ToList();
        for (var i = 0; i < resolvedPayments.Count; i++)
        {
            if (resolvedPayments[i].PaymentAmount == PayInFullSentinel)
                resolvedPayments[i] = resolvedPayments[i] with { PaymentAmount = total };
        }

        return new Receipt
        {
            ReceiptType = _receiptType,
            ReceiptCurrency = _currency,
            ReceiptCounter = counter,
            ReceiptGlobalNo = globalNo,
            InvoiceNo = _invoiceNo,
            ReceiptDate = _receiptDate,
            ReceiptLinesTaxInclusive = _taxInclusive,
            ReceiptLines = lines,
            ReceiptTaxes = taxes,
            ReceiptPayments = resolvedPayments,
            ReceiptTotal = total,
            BuyerData = _buyerBuilder?.Build(),
            Username = _username,
            UserNameSurname = _userFullName,
            ReceiptPrintForm = _printForm,
            ReceiptNotes = _notes,
            CreditDebitNote = _creditDebitNote,
            ReceiptDeviceSignature = new SignatureData { Hash = [], Signature = [] }
        };
    }

    private List<ReceiptTax> CalculateTaxSummaries(List<ReceiptLine> lines, IReadOnlyList<Telvonex.FDMS.Contracts.Data.Entities.ApplicableTax>? cachedTaxes)
    {
        // Lines without a tax id are left out of every summary; a group is one (TaxId, TaxPercent)
        // pair, so the same id with two rates gives two summaries.
        var groupedByRate = lines
            .Where(l => l.TaxId.HasValue)
            .GroupBy(l => new { l.TaxId, l.TaxPercent })
            .ToList();

        var taxSummaries = new List<ReceiptTax>();

        foreach (var group in groupedByRate)
        {
            var salesAmountWithTax = group.Sum(l => l.ReceiptLineTotal);
            var taxPercent = group.Key.TaxPercent;

            // A missing, zero or negative rate gives a zero tax amount; the tax code is taken from
            // the group's first line.
            if (!taxPercent.HasValue || taxPercent.Value <= 0)
            {
                taxSummaries.Add(new ReceiptTax
                {
                    TaxId = group.Key.TaxId!.Value,
                    TaxPercent = taxPercent,
                    TaxAmount = 0,
                    SalesAmountWithTax = Math.Round(salesAmountWithTax, 2),
                    TaxCode = group.FirstOrDefault()?.TaxCode
                });
                continue;
            }

            decimal taxAmount;
            decimal taxableAmount;

            if (_taxInclusive)
            {
                // Tax is extracted from the gross amount, e.g. 115 at 15% gives taxable 100 and
                // tax 15.
                taxableAmount = salesAmountWithTax / (1 + taxPercent.Value / 100m);
                taxAmount = salesAmountWithTax - taxableAmount;
            }
            else
            {
                taxableAmount = salesAmountWithTax;
                // Tax is added on top, e.g. 100 at 15% gives tax 15 and sales amount 115.
                taxAmount = salesAmountWithTax * taxPercent.Value / 100m;
                salesAmountWithTax += taxAmount;
            }

            taxSummaries.Add(new ReceiptTax
            {
                TaxId = group.Key.TaxId!.Value,
                TaxPercent = taxPercent,
                TaxAmount = Math.Round(taxAmount, 2),
                SalesAmountWithTax = Math.Round(salesAmountWithTax, 2),
                TaxCode = group.FirstOrDefault()?.TaxCode
            });
        }

        return taxSummaries;
    }
}

internal sealed class ReceiptLineBuilder : IReceiptLineBuilder
{
    private ReceiptLineType _lineType = ReceiptLineType.Sale;
    private string _description = string.Empty;
    /// <summary>
    /// Quantity defaults to 1, so a line with only a price totals that price.
    /// </summary>
    private decimal _quantity = 1;
    private decimal _price;
    private int? _taxId;
    private decimal? _taxPercent;
    private string? _hsCode;
    private string? _taxCode;
    private int? _lineNo;

    public IReceiptLineBuilder ForSale(string description)
    {
        _lineType = ReceiptLineType.Sale;
        _description = description;
        return this;
    }

    public IReceiptLineBuilder ForDiscount(string description)
    {
        _lineType = ReceiptLineType.Discount;
        _description = description;
        return this;
    }

    public IReceiptLineBuilder WithQuantity(decimal quantity)
    {
        _quantity = quantity;
        return this;
    }

    public IReceiptLineBuilder WithPrice(decimal price)
    {
        _price = price;
        return this;
    }

    public IReceiptLineBuilder WithTaxId(int taxId)
    {
        _taxId = taxId;
        return this;
    }

    public IReceiptLineBuilder WithTaxPercent(decimal taxPercent)
    {
        _taxPercent = taxPercent;
        return this;
    }

    public IReceiptLineBuilder WithHsCode(string hsCode)
    {
        _hsCode = hsCode;
        return this;
    }

    public IReceiptLineBuilder WithTaxCode(string taxCode)
    {
        _taxCode = taxCode;
        return this;
    }

    public IReceiptLineBuilder WithLineNo(int lineNo)
    {
        _lineNo = lineNo;
        return this;
    }

    internal ReceiptLine Build(int autoLineNo, IReadOnlyList<Telvonex.FDMS.Contracts.Data.Entities.ApplicableTax>? cachedTaxes = null,
        ICollection<TaxRateSubstitution>? substitutions = null)
    {
        // A discount is forced negative, e.g. quantity 2 at price 5 gives -10; a total that is
        // already negative is kept.
        var total = _quantity * _price;
        if (_lineType == ReceiptLineType.Discount && total > 0)
            total = -total;

        int? resolvedTaxId = _taxId;
        decimal? resolvedTaxPercent = _taxPercent;

        // Lookup runs only for a rate with no explicit id and a non-empty cache; an explicit tax
        // id is never checked against the cache.
        if (_taxPercent.HasValue && !_taxId.HasValue && cachedTaxes is { Count: > 0 })
        {
            // ValidFrom is inclusive and ValidTo exclusive; a null ValidTo means the tax has no
            // end.
            var now = DateTime.UtcNow;
            var validTaxMatch = cachedTaxes
                .Where(t => t.TaxPercent == _taxPercent.Value &&
                            t.ValidFrom <= now &&
                            (!t.ValidTo.HasValue || t.ValidTo.Value > now))
                .FirstOrDefault();

            if (validTaxMatch != null)
            {
                resolvedTaxId = validTaxMatch.TaxId;
            }
            else
            {
                // The fallback is the first in-force zero-rated, non-exempt tax, else the first
                // cached tax of any rate or validity. The line then takes that tax's rate instead
                // of the requested one.
                var zeroRate = ResolveZeroRated(cachedTaxes, now)
                    ?? cachedTaxes.FirstOrDefault();

                if (zeroRate != null)
                {
                    resolvedTaxId = zeroRate.TaxId;
                    resolvedTaxPercent = zeroRate.TaxPercent;

                    substitutions?.Add(new TaxRateSubstitution(
                        LineName: _description,
                        LineNo: _lineNo ?? autoLineNo,
                        RequestedTaxPercent: _taxPercent.Value,
                        SubstitutedTaxPercent: zeroRate.TaxPercent,
                        SubstitutedTaxId: zeroRate.TaxId,
                        SubstitutedTaxName: zeroRate.TaxName));
                }
            }
        }

        return new ReceiptLine
        {
            ReceiptLineType = _lineType,
            ReceiptLineNo = _lineNo ?? autoLineNo,
            ReceiptLineName = _description,
            ReceiptLineQuantity = _quantity,
            ReceiptLinePrice = _price,
            ReceiptLineTotal = total,
            TaxPercent = resolvedTaxPercent,
            ReceiptLineHSCode = _hsCode,
            TaxCode = _taxCode,
            TaxId = resolvedTaxId
        };
    }

    /// <summary>
    /// First registered tax in force at <paramref name="asOf"/> whose rate is zero
    /// and whose name does not mark it as exempt.
    /// </summary>
    internal static ApplicableTax? ResolveZeroRated(
        IReadOnlyList<ApplicableTax> taxes, DateTime asOf)
    {
        // A tax with a null rate never counts as zero-rated.
        return taxes
            .Where(t => t.TaxPercent is decimal v && v == 0)
            .Where(t => t.ValidFrom <= asOf && (!t.ValidTo.HasValue || t.ValidTo > asOf))
            .Where(t => !t.TaxName.Contains("exempt", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
    }
}
