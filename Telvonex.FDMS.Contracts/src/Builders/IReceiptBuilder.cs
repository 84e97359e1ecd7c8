using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Models.Dtos;
using System;

namespace Telvonex.FDMS.Contracts.Builders
{
    /// <summary>
    /// Fluent SDK entry point for building FDMS receipts.
    /// Creates and validates receipt DTOs — does NOT perform HTTP submission,
    /// signing, persistence, retries, or UI operations.
    ///
    /// Example:
    /// <code>
    /// var receipt = fdms.Receipt()
    ///     .ForFiscalInvoice()
    ///     .WithCurrency("USD")
    ///     .WithTaxInclusive()
    ///     .AddLine(line => line
    ///         .ForSale("Light bulb")
    ///         .WithHsCode("85363000")
    ///         .WithTaxId(514)
    ///         .WithQuantity(1)
    ///         .WithPrice(1.4m))
    ///     .AddTax(tax => tax.WithTaxId(514).WithPercent(15.50m))
    ///     .AddPayment(MoneyType.Cash, 1.4m)
    ///     .WithUser("user1", "user1")
    ///     .Build();
    /// </code>
    /// </summary>
    public interface IReceiptBuilder
    {
        /// <summary>Marks this as a fiscal invoice (the default).</summary>
        IReceiptBuilder ForFiscalInvoice();

        /// <summary>
        /// Marks this as a credit note referencing the given original receipt reference.
        /// Credit notes reduce fiscal day counters by the original receipt amounts, so a
        /// valid original reference is a correctness requirement. Reference+reason are
        /// required for credit note validation.
        /// </summary>
        IReceiptBuilder ForCreditNote(OriginalReceiptReference original, string reason);

        /// <summary>
        /// Marks this as a debit note referencing the given original receipt reference.
        /// Reference+reason are required for debit note validation.
        /// </summary>
        IReceiptBuilder ForDebitNote(OriginalReceiptReference original, string reason);

        /// <summary> Obsolete: a global number alone cannot satisfy FDMS credit-note validation.</summary>
        [Obsolete("A global number alone cannot identify the original receipt: FDMS rejects the note with RCPT015/RCPT032. Use ForCreditNote(OriginalReceiptReference, string).")]
        IReceiptBuilder ForCreditNote(int originalReceiptGlobalNo, string reason);

        /// <summary> Obsolete: prefer the overload that also provides device ID and fiscal day number.</summary>
        [Obsolete("A global number alone cannot identify the original receipt: FDMS rejects the note with RCPT015/RCPT032. Use ForDebitNote(OriginalReceiptReference, string).")]
        IReceiptBuilder ForDebitNote(int originalReceiptGlobalNo, string reason);

        /// <summary>
        /// Currency code carried on the receipt, e.g. "USD" as in the example above.
        /// </summary>
        IReceiptBuilder WithCurrency(string currencyCode);
        /// <summary>
        /// Caller's own invoice number; FindByInvoiceNoAsync on the offline queue looks receipts up
        /// by it per device.
        /// </summary>
        IReceiptBuilder WithInvoiceNo(string invoiceNo);

        /// <summary>
        /// Sets <c>receiptDate</c>. Optional.
        /// </summary>
        IReceiptBuilder WithDate(DateTime receiptDate);
        /// <summary>
        /// Chooses whether line prices already include tax; calling it with no argument turns
        /// inclusive mode on.
        /// </summary>
        IReceiptBuilder WithTaxInclusive(bool inclusive = true);

        /// <summary>Adds a receipt line via a configuration action.</summary>
        IReceiptBuilder AddLine(Action<IReceiptLineBuilder> configure);

        /// <summary>Adds a pre-built receipt line directly.</summary>
        IReceiptBuilder AddLine(ReceiptLine line);

        /// <summary>Adds a receipt tax summary via a configuration action.</summary>
        IReceiptBuilder AddTax(Action<ITaxSummaryBuilder> configure);

        /// <summary> Recalculates tax summaries from current lines using the FDMS date-versioned rates. </summary>
        IReceiptBuilder WithCalculatedTaxes();

        /// <summary> Adds a payment with the official MoneyType enum. </summary>
        IReceiptBuilder AddPayment(MoneyType moneyType, decimal amount);

        /// <summary>Replaces payments with a single cash payment equal to the receipt total.</summary>
        IReceiptBuilder WithCashPayment();

        /// <summary>
        /// Sets <c>buyerData</c>. Optional: FDMS allows omitting the entire section
        /// ("null is preferred"), so a receipt that never calls this — or one that sets
        /// only invoiceNo — submits without buyerData instead of a body rejected with
        /// RCPT031 (invalid buyer TIN). Supplying a buyer with an invalid TIN is still sent as given.
        /// </summary>
        IReceiptBuilder WithBuyer(Action<IBuyerBuilder> configure);

        /// <summary>
        /// Sets <c>userName</c>. Optional: FDMS assigns a default user when omitted.
        /// </summary>
        IReceiptBuilder WithUser(string username, string? fullName = null);
        /// <summary>
        /// Print form hint; Receipt48 is ZIMRA value 0 and InvoiceA4 is ZIMRA value 1.
        /// </summary>
        IReceiptBuilder WithPrintForm(ReceiptPrintForm printForm);
        /// <summary>
        /// Free-text notes carried on the receipt.
        /// </summary>
        IReceiptBuilder WithNotes(string notes);
    }
}
