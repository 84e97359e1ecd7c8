/*
 * Checks a Receipt against a fixed sequence of built-in rule groups, then against any injected
 * custom rules, and gathers every failure into one ValidationResult instead of stopping at the
 * first. ValidateAsync creates the result and passes it through each private check in turn. The
 * custom rules run last and share one ValidationContext. Each built-in check tests the collections
 * it reads for null itself, so a missing collection is reported once by the presence check and the
 * later checks still run. Money amounts are compared within a one-cent tolerance (Epsilon), not
 * exactly.
 */
using System.Text.RegularExpressions;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Models.Validation;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Validation;

namespace Telvonex.FDMS.Services;

/// <summary>
/// Validates a receipt against business rules and FDMS specific validations.
/// </summary>
public class ReceiptValidator : IReceiptValidator
{
    /// <summary>
    /// Rules run in enumeration order, after all built-in checks.
    /// </summary>
    private readonly IEnumerable<IReceiptValidationRule> _customRules;
    private readonly Func<int, DeviceConfig?> _deviceConfigResolver;

    /// <summary>
    /// Creates a receipt validator.
    /// </summary>
    /// <param name="customRules">The configured validation rules applied after the built-in receipt checks.</param>
    /// <param name="deviceConfigResolver">
    /// A resolver for a device's <see cref="DeviceConfig"/> by device id; the default returns null.
    /// Custom rules currently receive no <c>DeviceConfig</c>, which leaves the config-dependent
    /// rules (receipt-type and taxation-type checks) unappliable.
    /// </param>
    public ReceiptValidator(IEnumerable<IReceiptValidationRule>? customRules = null, Func<int, DeviceConfig?>? deviceConfigResolver = null)
    {
        // Replacing null with an empty sequence lets ExecuteCustomRules call Any and enumerate
        // without a null check.
        _customRules = customRules ?? Enumerable.Empty<IReceiptValidationRule>();
        _deviceConfigResolver = deviceConfigResolver ?? (_ => null);
    }

    /// <summary>
    /// Validates a receipt against business rules and FDMS specific validations.
    /// </summary>
    /// <param name="receipt">The receipt to validate.</param>
    /// <returns>A task containing the validation result.</returns>
    public async Task<ValidationResult> ValidateAsync(Receipt receipt)
    {
        // Every check below shares this one instance and appends to it, so one receipt can report
        // several rule codes at once.
        var result = new ValidationResult();

        // Presence errors come first, but the later checks still run when a collection is missing
        // or empty.
        ValidateDocumentPresence(receipt, result);
        ValidateDocumentTotals(receipt, result);
        ValidateDocumentTypeRules(receipt, result);
        ValidateLines(receipt, result);
        ValidateTaxCalculations(receipt, result);
        ValidateTaxCodes(receipt, result);
        ValidateHSCodes(receipt, result);

        // Custom rules run even when built-in checks have already recorded errors.
        await ExecuteCustomRules(receipt, result);

        return result;
    }

    private async Task ExecuteCustomRules(Receipt receipt, ValidationResult result)
    {
        // Skips building a ValidationContext when no rules are configured.
        if (!_customRules.Any())
        {
            return;
        }

        DeviceConfig? config = null;
        // The same context object is passed to every rule.
        var context = new ValidationContext(receipt, config);

        foreach (var rule in _customRules)
        {
            // Rules are awaited one after another, not in parallel. If a rule throws, the loop
            // ends and the exception propagates out of ValidateAsync. ValidateAsync takes no
            // token, so rules cannot be cancelled from here.
            var ruleResult = await rule.ValidateAsync(context, CancellationToken.None);
            result.AddFromCustomRule(ruleResult);
        }
    }

    /// <summary>
    /// The property pattern treats a null collection and an empty one the same way, so each of the
    /// three collections yields at most one error.
    /// </summary>
    private static void ValidateDocumentPresence(Receipt receipt, ValidationResult result)
    {
        if (receipt.ReceiptLines is not { Count: > 0 })
        {
            result.AddError(nameof(receipt.ReceiptLines), "Receipt must contain at least one line item (RCPT016).");
        }

        if (receipt.ReceiptTaxes is not { Count: > 0 })
        {
            result.AddError(nameof(receipt.ReceiptTaxes), "Receipt must contain at least one tax summary (RCPT017).");
        }

        if (receipt.ReceiptPayments is not { Count: > 0 })
        {
            result.AddError(nameof(receipt.ReceiptPayments), "Receipt must contain at least one payment method (RCPT018).");
        }
    }

    private static void ValidateDocumentTotals(Receipt receipt, ValidationResult result)
    {
        // RCPT039: ReceiptTotal must equal the sum of all payments
        var paymentSum = receipt.ReceiptPayments?.Sum(p => p.PaymentAmount) ?? 0m;
        // Example: payments of 60 and 40.005 sum to 100.005. A ReceiptTotal of 100 differs by
        // 0.005 and passes, while 99.98 differs by 0.025 and fails.
        if (Math.Abs(receipt.ReceiptTotal - paymentSum) > Epsilon)
        {
            result.AddError(nameof(receipt.ReceiptTotal), $"ReceiptTotal ({receipt.ReceiptTotal:F2}) must equal the sum of all payment amounts ({paymentSum:F2}) (RCPT039).");
        }

        // Without lines, neither RCPT019 nor RCPT037 can be computed, so only the payment check
        // above applies.
        if (receipt.ReceiptLines == null)
        {
            return;
        }

        // RCPT037 / RCPT019
        var lineTotalSum = receipt.ReceiptLines.Sum(l => l.ReceiptLineTotal);

        // In inclusive mode the line totals already contain tax, so no tax amounts are added.
        if (receipt.ReceiptLinesTaxInclusive)
        {
            // RCPT019: if inclusive, ReceiptTotal must equal sum of Line Totals
            if (Math.Abs(receipt.ReceiptTotal - lineTotalSum) > Epsilon)
            {
                result.AddError(nameof(receipt.ReceiptTotal), $"When tax is inclusive, ReceiptTotal ({receipt.ReceiptTotal:F2}) must equal the sum of line totals ({lineTotalSum:F2}) (RCPT019).");
            }
        }
        else
        {
            // Exclusive mode - Fdms basically checks if sum of line totals + tax amounts = total
            var taxSum = receipt.ReceiptTaxes?.Sum(t => t.TaxAmount) ?? 0m;
            // A null tax list counts as zero tax. Example: lines of 100 and 50 with a tax of 22.50
            // expect a total of 172.50.
            var expectedTotal = lineTotalSum + taxSum;

            if (Math.Abs(receipt.ReceiptTotal - expectedTotal) > Epsilon)
            {
                result.AddError(nameof(receipt.ReceiptTotal), $"When tax is exclusive, ReceiptTotal ({receipt.ReceiptTotal:F2}) must equal the sum of line totals ({lineTotalSum:F2}) plus tax amounts ({taxSum:F2}) (RCPT037).");
            }
        }
    }

    private static void ValidateDocumentTypeRules(Receipt receipt, ValidationResult result)
    {
        // RCPT040: ReceiptTotal sign by receipt type
        if ((receipt.ReceiptType == ReceiptType.FiscalInvoice || receipt.ReceiptType == ReceiptType.DebitNote)
            && receipt.ReceiptTotal < 0)
        {
            // Both sign checks use strict comparisons, so a total of exactly zero passes for every
            // receipt type.
            result.AddError(nameof(receipt.ReceiptTotal), "ReceiptTotal must be >= 0 for FiscalInvoice and DebitNote (RCPT040).");
        }

        if (receipt.ReceiptType == ReceiptType.CreditNote && receipt.ReceiptTotal > 0)
        {
            result.AddError(nameof(receipt.ReceiptTotal), "ReceiptTotal must be <= 0 for CreditNote (RCPT040).");
        }

        // RCPT015, RCPT033, RCPT034
        if (receipt.ReceiptType == ReceiptType.CreditNote || receipt.ReceiptType == ReceiptType.DebitNote)
        {
            // Notes made only of whitespace are rejected too, not just null or empty ones.
            if (string.IsNullOrWhiteSpace(receipt.ReceiptNotes))
            {
                result.AddError(nameof(receipt.ReceiptNotes), "ReceiptNotes are mandatory for Credit/Debit notes (RCPT034).");
            }

            // When the reference object is absent, only RCPT015 is reported, because the identity
            // checks below need the object.
            if (receipt.CreditDebitNote == null)
            {
                result.AddError(nameof(receipt.CreditDebitNote), "CreditDebitNote object is mandatory for Credit/Debit notes (RCPT015).");
            }
            else
            {
                var noteRef = receipt.CreditDebitNote;
                // FDMS resolves the original either by receiptID, or by the full identity
                // deviceID + receiptGlobalNo + fiscalDayNo — it requires all three together when
                // receiptID is absent (RCPT015 when none is given, RCPT032 when the partial identity
                // doesn't resolve to an existing receipt).
                if (noteRef.ReceiptId is null or <= 0)
                {
                    // Null and non-positive values both count as missing. Example: with no
                    // receiptID, deviceID 12, receiptGlobalNo 0 and fiscalDayNo null, one error
                    // lists receiptGlobalNo and fiscalDayNo. A positive receiptID skips this block
                    // entirely.
                    var missing = new List<string>();
                    if (noteRef.DeviceId is null or <= 0) { missing.Add("deviceID"); }
                    if (noteRef.ReceiptGlobalNo is null or <= 0) { missing.Add("receiptGlobalNo"); }
                    if (noteRef.FiscalDayNo is null or <= 0) { missing.Add("fiscalDayNo"); }
                    if (missing.Count > 0)
                    {
                        result.AddError(nameof(receipt.CreditDebitNote), "CreditDebitNote has no receiptID and is missing " + string.Join(", ", missing)
                            + ". FDMS resolves the original from receiptID, or from deviceID + receiptGlobalNo + fiscalDayNo together; "
                            + "a partial reference is rejected with RCPT015/RCPT032 — build it from the original SubmissionResult via OriginalReceiptReference.");
                    }
                }
            }
        }
        else if (receipt.CreditDebitNote != null)
        {
            // Every receipt type other than CreditNote or DebitNote reaches this branch, not only
            // FiscalInvoice.
            result.AddError(nameof(receipt.CreditDebitNote), "CreditDebitNote object should not be provided for a FiscalInvoice (RCPT029).");
        }
    }

    private static void ValidateLines(Receipt receipt, ValidationResult result)
    {
        if (receipt.ReceiptLines is not { Count: > 0 })
        {
            return;
        }

        // A credit note reverses the expected price signs: Sale prices must be zero or negative,
        // and Discount prices must be zero or positive.
        var isCreditNote = receipt.ReceiptType == ReceiptType.CreditNote;

        for (int i = 0; i < receipt.ReceiptLines.Count; i++)
        {
            var line = receipt.ReceiptLines[i];
            var prefix = $"{nameof(receipt.ReceiptLines)}[{i}]";

            // RCPT023
            if (line.ReceiptLineQuantity <= 0)
            {
                // Quantity has no credit-note exception and must be positive for every receipt
                // type, so the sign is carried by the price.
                result.AddError($"{prefix}.{nameof(line.ReceiptLineQuantity)}", $"Line {i + 1}: Quantity must be positive (RCPT023).");
            }

            // RCPT022
            if (line.ReceiptLinePrice != null)
            {
                // A line without a price skips both the sign checks and the RCPT024 total check.
                var price = line.ReceiptLinePrice.Value;
                if (line.ReceiptLineType == ReceiptLineType.Sale)
                {
                    if (!isCreditNote && price < 0)
                    {
                        result.AddError($"{prefix}.{nameof(line.ReceiptLinePrice)}", $"Line {i + 1}: Sale price must be positive (RCPT022).");
                    }
                    else if (isCreditNote && price > 0)
                    {
                        result.AddError($"{prefix}.{nameof(line.ReceiptLinePrice)}", $"Line {i + 1}: Sale price must be negative for a credit note (RCPT022).");
                    }
                }

                if (line.ReceiptLineType == ReceiptLineType.Discount)
                {
                    if (!isCreditNote && price > 0)
                    {
                        result.AddError($"{prefix}.{nameof(line.ReceiptLinePrice)}", $"Line {i + 1}: Discount price must be negative (RCPT022).");
                    }
                    else if (isCreditNote && price < 0)
                    {
                        result.AddError($"{prefix}.{nameof(line.ReceiptLinePrice)}", $"Line {i + 1}: Discount price must be positive for a credit note (RCPT022).");
                    }
                }

                // RCPT024
                var expectedTotal = price * line.ReceiptLineQuantity;
                // Example: a price of 2.499 times quantity 3 gives 7.497. A ReceiptLineTotal of
                // 7.50 differs by 0.003 and passes.
                if (Math.Abs(line.ReceiptLineTotal - expectedTotal) > Epsilon)
                {
                    result.AddError($"{prefix}.{nameof(line.ReceiptLineTotal)}", $"Line {i + 1}: Total ({line.ReceiptLineTotal:F2}) must equal price ({price:F2}) * quantity ({line.ReceiptLineQuantity}) (RCPT024).");
                }
            }
        }
    }

    private static void ValidateTaxCalculations(Receipt receipt, ValidationResult result)
    {
        if (receipt.ReceiptTaxes == null || receipt.ReceiptLines == null)
        {
            return;
        }

        // Each summary is compared only with the lines sharing its TaxId. Lines whose TaxId
        // matches no summary are not checked here. Two summaries with the same TaxId are each
        // compared with the same set of lines.
        foreach (var taxSummary in receipt.ReceiptTaxes)
        {
            var prefix = $"{nameof(receipt.ReceiptTaxes)}[TaxId:{taxSummary.TaxId}]";

            // Sum lines for this tax
            var linesForTax = receipt.ReceiptLines.Where(l => l.TaxId == taxSummary.TaxId).ToList();

            // A summary with no matching lines is skipped entirely, so neither its
            // SalesAmountWithTax nor its TaxAmount is checked.
            if (linesForTax.Count == 0)
            {
                continue; 
            }

            var lineSum = linesForTax.Sum(l => l.ReceiptLineTotal);

            // RCPT038
            if (Math.Abs(lineSum - taxSummary.SalesAmountWithTax) > Epsilon)
            {
                result.AddError($"{prefix}.{nameof(taxSummary.SalesAmountWithTax)}", $"SalesAmountWithTax for TaxId {taxSummary.TaxId} ({taxSummary.SalesAmountWithTax:F2}) must equal sum of its lines ({lineSum:F2}) (RCPT038).");
            }

            // RCPT026 - taxPercent validation
            var taxPercentLine = linesForTax.FirstOrDefault(l => l.TaxPercent != null);
            // Only the first line with a TaxPercent sets the rate. The percentages on other lines
            // under the same TaxId are not compared.
            if (taxPercentLine != null && taxPercentLine.TaxPercent.HasValue)
            {
                var rate = taxPercentLine.TaxPercent.Value / 100m;
                decimal expectedTaxAmount;
                if (receipt.ReceiptLinesTaxInclusive)
                {
                    // The tax is extracted from a gross amount. Example: a lineSum of 115 at 15%
                    // gives a rate of 0.15 and a tax of 115 × 0.15 / 1.15 = 15. A rate of zero or
                    // below expects zero tax.
                    expectedTaxAmount = rate <= 0 ? 0 : lineSum * rate / (1 + rate);
                }
                else
                {
                    // The tax is added on top of a net amount. Example: a lineSum of 100 at 15%
                    // expects a tax of 15.
                    expectedTaxAmount = rate <= 0 ? 0 : lineSum * rate;
                }

                // The tolerance is still Epsilon, even though the message prints four decimals.
                if (Math.Abs(expectedTaxAmount - taxSummary.TaxAmount) > Epsilon)
                {
                    result.AddError($"{prefix}.{nameof(taxSummary.TaxAmount)}", $"TaxAmount for TaxId {taxSummary.TaxId} is incorrect. Expected ~{expectedTaxAmount:F4}, but got {taxSummary.TaxAmount:F4} (RCPT026).");
                }
            }
        }
    }

    private static void ValidateTaxCodes(Receipt receipt, ValidationResult result)
    {
        if (receipt.ReceiptLines is not { Count: > 0 })
        {
            return;
        }

        // If any line has TaxCode, all lines must have TaxCode
        var linesWithTaxCode = receipt.ReceiptLines.Where(l => !string.IsNullOrEmpty(l.TaxCode)).ToList();
        // When no line has a TaxCode, no TaxCode rule applies at all.
        if (linesWithTaxCode.Count == 0)
        {
            return;
        }

        // Empty strings count as unset here, as in the filter above.
        if (linesWithTaxCode.Count != receipt.ReceiptLines.Count)
        {
            result.AddError(nameof(ReceiptLine.TaxCode), "If any line has TaxCode set, ALL lines must have TaxCode set (all-or-nothing rule).");
            // Returning here means the length and match checks run only once every line has a
            // code.
            return;
        }

        // TaxCode max length is 3
        foreach (var line in receipt.ReceiptLines)
        {
            // The error paths in this method use ReceiptLineNo, not the list index that
            // ValidateLines uses.
            if (line.TaxCode != null && line.TaxCode.Length > 3)
            {
                result.AddError($"{nameof(receipt.ReceiptLines)}[{line.ReceiptLineNo}].{nameof(line.TaxCode)}", $"Line {line.ReceiptLineNo}: TaxCode must be at most 3 characters.");
            }
        }

        // TaxCode must match TaxCode from ReceiptTaxes
        if (receipt.ReceiptTaxes != null && receipt.ReceiptTaxes.Count > 0)
        {
            foreach (var line in receipt.ReceiptLines)
            {
                if (string.IsNullOrEmpty(line.TaxCode))
                {
                    continue;
                }

                // TaxId & TaxCode validation if a line has both
                if (line.TaxId != null)
                {
                    // The line is compared with the first summary that has its TaxId. No error is
                    // raised when there is no such summary or when that summary has no TaxCode.
                    var matchingTaxSummary = receipt.ReceiptTaxes.FirstOrDefault(t => t.TaxId == line.TaxId.Value);
                    if (matchingTaxSummary != null && !string.IsNullOrEmpty(matchingTaxSummary.TaxCode) && matchingTaxSummary.TaxCode != line.TaxCode)
                    {
                        result.AddError($"{nameof(receipt.ReceiptLines)}[{line.ReceiptLineNo}].{nameof(line.TaxCode)}", $"Line {line.ReceiptLineNo}: TaxCode '{line.TaxCode}' does not match ReceiptTax TaxCode '{matchingTaxSummary.TaxCode}' for TaxId {line.TaxId}.");
                    }
                }
            }
        }
    }

    private static void ValidateHSCodes(Receipt receipt, ValidationResult result)
    {
        if (receipt.ReceiptLines is not { Count: > 0 })
        {
            return;
        }

        foreach (var line in receipt.ReceiptLines)
        {
            // Only Sale lines with a non-empty HS code are checked; Discount lines and lines
            // without a code pass.
            if (!string.IsNullOrEmpty(line.ReceiptLineHSCode) && line.ReceiptLineType == ReceiptLineType.Sale)
            {
                if (!HsCodeRegex.IsMatch(line.ReceiptLineHSCode))
                {
                    result.AddError($"{nameof(receipt.ReceiptLines)}[{line.ReceiptLineNo}].{nameof(line.ReceiptLineHSCode)}", $"Line {line.ReceiptLineNo}: HS code '{line.ReceiptLineHSCode}' must be 4 or 8 digits.");
                }
            }
        }
    }

    /// <summary>
    /// Every comparison uses strictly-greater-than, so a difference of exactly 0.01 still passes.
    /// </summary>
    private static readonly decimal Epsilon = 0.01m;
    /// <summary>
    /// Matches exactly four or exactly eight digits, anchored at both ends. For example, 8471 and
    /// 84713000 match, while 847130 does not.
    /// </summary>
    private static readonly Regex HsCodeRegex = new Regex(@"^\d{4}(\d{4})?$", RegexOptions.Compiled);
}
