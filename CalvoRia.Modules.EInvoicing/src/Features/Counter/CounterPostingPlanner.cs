using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.Modules.EInvoicing.Features.Counter;

/// <summary>
/// Turns one fiscalised counter-transaction document into the Sage postings
/// the feed's contract expects — or declines the document.
///
///   • a receipt on a named account settles that customer's invoices, bills
///     paid first;
///   • each service line books a debit under its own <c>ServiceCode</c>;
///   • a walk-in sale debits the sundry debtor configured for its fund and
///     ISO-4217 code;
///   • a credit note against a walk-in sale is declined, not posted — Sage
///     needs a debtor's code to reverse the debit.
/// </summary>
public static class CounterPostingPlanner
{
    /// <summary>
    /// The only thing that distinguishes a receipt's consequences from a credit
    /// note's, so it is named, not inlined.
    /// </summary>
    private const string Kind_Receipt = "Receipt";
    private const string Kind_CreditNote = "CreditNote";

    /// <summary>
    /// The line shapes the dispatch contract defines, in the feed's own
    /// PascalCase (<c>DocumentLine.Kind</c>).
    /// </summary>
    private const string LineKind_Service = "Service";
    private const string LineKind_Bill = "Bill";
    private const string LineKind_OnAccount = "OnAccount";

    /// <summary>
    /// The longest reference Sage will hold; a longer one declines the document
    /// rather than have Sage reject the batch whole.
    /// </summary>
    public const int MaxReferenceLength = 47;

    /// <summary>
    /// Marks an allocation that settles a debit posted in the same batch,
    /// rather than an invoice Sage already holds.
    /// </summary>
    public const string DebitPlaceholder = "@";

    /// <summary>The error code every declined document surfaces.</summary>
    public const string UnpostableCode = "EInvoicing.Unpostable";

    /// <param name="doc">What the platform fiscalised.</param>
    /// <param name="productFunds"><c>EInvoicing:ProductFunds</c>: a service code mapped to the funding code its
    /// sales run from.</param>
    /// <param name="sundryDebtors"><c>EInvoicing:SundryDebtors</c> keyed by <c>"&lt;funding code&gt;|&lt;ISO-4217&gt;"</c>.</param>
    public static ErrorOr<IReadOnlyList<ErpCounterPostingDto>> Plan(
        CounterTransactionDocument doc,
        IReadOnlyDictionary<string, string> productFunds,
        IReadOnlyDictionary<string, string> sundryDebtors)
    {
        // Checked first: every later message and every posting reference is built from the
        // document number.
        if (string.IsNullOrWhiteSpace(doc.DocumentNo))
        {
            return Problem("The document has no number.");
        }

        if (doc.Payments.Count == 0)
        {
            return Problem($"Document {doc.DocumentNo} carries no payments.");
        }

        // Payments must be positive even on a credit note, and refunds are posted with that
        // positive amount.
        if (doc.Payments.Any(p => string.IsNullOrWhiteSpace(p.Provider) || p.Amount <= 0m))
        {
            return Problem($"Document {doc.DocumentNo} has a payment with no provider or a non-positive amount.");
        }

        // The payments must add up to the document's total.
        var paid = doc.Payments.Sum(p => p.Amount);
        // Total is compared by magnitude because a credit note may carry a negative total while
        // its payments stay positive.
        if (Math.Abs(paid - Math.Abs(doc.Total)) > Tolerance)
        {
            return Problem($"Document {doc.DocumentNo} payments total " +
                           $"{paid} but the document totals {doc.Total}.");
        }

        var isCreditNote = string.Equals(doc.Type, Kind_CreditNote, StringComparison.OrdinalIgnoreCase);
        if (!isCreditNote && !string.Equals(doc.Type, Kind_Receipt, StringComparison.OrdinalIgnoreCase))
        {
            return Problem($"Document {doc.DocumentNo} is a '{doc.Type}', which the counter integration does not post.");
        }

        var services = doc.Lines.Where(l => Is(l, LineKind_Service)).ToList();
        // The account is resolved before the credit-note branch, so a credit note that names no
        // account must still resolve a sundry debtor here to be posted.
        var account = ResolveAccount(doc, services, productFunds, sundryDebtors);
        if (account.IsError)
        {
            return account.Errors;
        }

        var fiscalisedBy = $"e-invoicing device {doc.Fiscal?.DeviceId ?? "unknown"}";
        // Without a verification code, the device id and global receipt number stand in. With no
        // fiscal record at all this yields just "/".
        var fiscalReference = string.IsNullOrWhiteSpace(doc.Fiscal?.VerificationCode)
            ? $"{doc.Fiscal?.DeviceId}/{doc.Fiscal?.ReceiptGlobalNo}"
            : doc.Fiscal.VerificationCode;

        // Every posting shares the resolved account, the trimmed upper-cased currency and the
        // fiscalisation time. Callers vary only kind, reference, amount and description.
        ErpCounterPostingDto Posting(string kind, string reference, decimal amount, string description) =>
            new()
            {
                Kind = kind,
                Reference = reference,
                AccountNumber = account.Value,
                Currency = doc.Currency.Trim().ToUpperInvariant(),
                Amount = amount,
                Date = doc.FiscalisedAt,
                Description = description,
                Location = doc.Location,
                FiscalisedBy = fiscalisedBy,
                FiscalReference = fiscalReference,
            };

        var postings = new List<ErpCounterPostingDto>();

        if (isCreditNote)
        {
            if (services.Count > 0)
            {
                return Problem("Credit note " + doc.DocumentNo + " reverses an ad hoc sale; Sage needs a code " +
                               "to reverse its debit (finance, Q10).");
            }

            for (var i = 0; i < doc.Payments.Count; i++)
            {
                var payment = doc.Payments[i];
                var description = "Reversal of " + (doc.OriginalDocumentNo ?? "counter receipt") +
                                  (string.IsNullOrWhiteSpace(doc.Reason) ? string.Empty : ": " + doc.Reason.Trim());
                // Refunds carry no allocations, and a credit note's lines are never checked
                // against its total.
                postings.Add(Posting("Refund", Reference(doc, "P", i, doc.Payments.Count), payment.Amount, description) with { Provider = payment.Provider.Trim() });
            }

            return CheckReferences(doc, postings);
        }

        var lineTotal = doc.Lines.Sum(l => l.Amount);
        // Unlike the payment check above, this compares signed amounts.
        if (Math.Abs(lineTotal - doc.Total) > Tolerance)
        {
            return Problem($"Document {doc.DocumentNo} lines total {lineTotal} but the document totals {doc.Total}.");
        }

        if (doc.Lines.Any(l => !Is(l, LineKind_Bill) && !Is(l, LineKind_Service) && !Is(l, LineKind_OnAccount)))
        {
            return Problem($"Document {doc.DocumentNo} has a line of a kind the integration does not know.");
        }

        if (doc.Lines.Any(l => Is(l, LineKind_Bill) && string.IsNullOrWhiteSpace(l.BillId)))
        {
            return Problem($"Document {doc.DocumentNo} pays a bill without naming it.");
        }

        if (services.Any(l => string.IsNullOrWhiteSpace(l.ServiceCode)))
        {
            return Problem($"Document {doc.DocumentNo} sells a service without its code.");
        }

        // OnAccount lines are exempt because they get no application, so the share of a payment
        // matching them stays unallocated. Positive bill and service amounts also guarantee that
        // the allocation loop below ends.
        if (doc.Lines.Any(l => (Is(l, LineKind_Bill) || Is(l, LineKind_Service)) && l.Amount <= 0m))
        {
            return Problem($"Document {doc.DocumentNo} has a bill or service line with a zero or negative amount.");
        }

        // The receipt settles the customer's invoices, bills paid first.
        var applications = doc.Lines.Where(l => Is(l, LineKind_Bill)).Select(l => (Bill: l.BillId!.Trim(), l.Amount)).ToList();

        for (var i = 0; i < services.Count; i++)
        {
            var service = services[i];
            // A debit's reference always carries its ordinal, so it never
            // coincides with a single payment's bare document number.
            var reference = Reference(doc, "D", i, services.Count, alwaysSuffix: true);
            postings.Add(Posting("Debit", reference, service.Amount, service.Description ?? service.ServiceCode!) with
            {
                ServiceCode = service.ServiceCode!.Trim(),
            });
            // Debits follow the bills in the application list, so payments reach service debits
            // only after every bill is settled. The "@" prefix marks a debit posted in this same
            // batch.
            applications.Add(("@" + reference, service.Amount));
        }

        // Spread each payment over the debits it settles; a payment larger than
        // the invoices it reaches is an on-account receipt and stops where they
        // run out.
        var allocated = 0;
        // cursor is what is still owed on applications[allocated], carried across payments. With a
        // bill of 60, one service of 40 and payments of 70 and 30, payment one allocates bill 60
        // and @N/D1 10, and payment two allocates @N/D1 30.
        var cursor = applications.Count > 0 ? applications[0].Amount : 0m;
        for (var p = 0; p < doc.Payments.Count; p++)
        {
            var payment = doc.Payments[p];
            var remaining = payment.Amount;
            var allocations = new List<ErpCounterAllocationDto>();
            while (remaining > 0m && allocated < applications.Count)
            {
                var apply = Math.Min(remaining, cursor);
                allocations.Add(new ErpCounterAllocationDto(applications[allocated].Bill, apply));
                remaining -= apply;
                cursor -= apply;
                // Reached when this allocation cleared the application exactly. Past the last
                // application, cursor stays 0 and the while condition stops the loop.
                if (cursor <= 0m)
                {
                    if (++allocated < applications.Count)
                    {
                        cursor = applications[allocated].Amount;
                    }
                }
            }

            // Each receipt posts the full payment amount even when only part of it was allocated.
            postings.Add(Posting("Receipt", Reference(doc, "P", p, doc.Payments.Count), payment.Amount,
                "Counter receipt " + doc.DocumentNo) with
            {
                Provider = payment.Provider.Trim(),
                Allocations = allocations,
            });
        }

        // Checked once all postings exist, since suffixed references are longer than the bare
        // number.
        return CheckReferences(doc, postings);
    }

    /// <summary>
    /// The debit's account. A document may name one outright; otherwise a walk-in
    /// sale's fund follows from what it sells, and its sundry debtor from that
    /// fund and the document's currency.
    /// </summary>
    private static ErrorOr<string> ResolveAccount(
        CounterTransactionDocument doc,
        IReadOnlyList<CounterLine> services,
        IReadOnlyDictionary<string, string> productFunds,
        IReadOnlyDictionary<string, string> sundryDebtors)
    {
        // A named account wins even for a walk-in sale.
        if (!string.IsNullOrWhiteSpace(doc.AccountNo))
        {
            return doc.AccountNo.Trim();
        }

        if (doc.Lines.Any(l => Is(l, LineKind_Bill)))
        {
            return Problem($"Document {doc.DocumentNo} pays bills but names no account.");
        }

        // An unknown service code maps to the empty fund, so mixing known and unknown codes counts
        // as several funds. A document with no services yields no fund at all.
        var funds = services.Select(l => productFunds.TryGetValue(l.ServiceCode?.Trim() ?? string.Empty, out var f) ? f : string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (funds.Count != 1 || funds[0].Length == 0)
        {
            return Problem($"Walk-in sale {doc.DocumentNo} sells services of " +
                           $"{(funds.Count > 1 ? "several funds" : "no known fund")}; " +
                           $"a walk-in sale posts to one fund's sundry debtor.");
        }

        var key = funds[0] + "|" + doc.Currency.Trim();
        if (!sundryDebtors.TryGetValue(key, out var sundryDebtor) || string.IsNullOrWhiteSpace(sundryDebtor))
        {
            return Problem($"Walk-in sale {doc.DocumentNo}: no sundry debtor configured for {key} (EInvoicing:SundryDebtors).");
        }

        return sundryDebtor.Trim();
    }

    /// <summary>
    /// A posting's reference: the bare document number when it is the only one
    /// of its kind, otherwise the document number with the kind and ordinal
    /// appended. <paramref name="alwaysSuffix"/> appends them regardless.
    /// </summary>
    private static string Reference(CounterTransactionDocument doc, string kind, int index, int count,
                                    bool alwaysSuffix = false)
    {
        // index is zero-based and the ordinal one-based, so two payments on "N" get the references
        // "N/P1" and "N/P2".
        return count == 1 && !alwaysSuffix
            ? doc.DocumentNo.Trim()
            : $"{doc.DocumentNo.Trim()}/{kind}{index + 1}";
    }

    private static ErrorOr<IReadOnlyList<ErpCounterPostingDto>> CheckReferences(
        CounterTransactionDocument doc, List<ErpCounterPostingDto> postings)
    {
        // Only the first over-long reference is reported, and any one of them declines the whole
        // document.
        var tooLong = postings.FirstOrDefault(p => p.Reference.Length > MaxReferenceLength);
        return tooLong is null
            ? postings
            : Problem($"Document number {doc.DocumentNo} is too long for an ERP reference ({tooLong.Reference.Length} > {MaxReferenceLength}).");
    }

    /// <summary>
    /// Case-insensitive, and a null kind matches nothing.
    /// </summary>
    private static bool Is(CounterLine line, string kind) => string.Equals(line.Kind, kind, StringComparison.OrdinalIgnoreCase);

    private static Error Problem(string message) => Error.Validation(UnpostableCode, message);

    /// <summary>
    /// Sums within 0.005 of each other count as equal, absorbing rounding at two decimal places.
    /// </summary>
    private static readonly decimal Tolerance = 0.005m;
}
