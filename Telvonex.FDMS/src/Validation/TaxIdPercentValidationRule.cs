/*
 * Checks a receipt's tax usage against the tax rates cached in the device configuration. If no
 * rates are cached it returns a single warning and skips all checks. Otherwise it compares each
 * line that carries a TaxId, and each tax summary, against the configured pairs, and collects
 * every mismatch as an RCPT025 error instead of stopping at the first.
 */
using Telvonex.FDMS.Contracts.Validation;
using Telvonex.FDMS.Contracts.Models.Validation;

namespace Telvonex.FDMS.Validation;

/// <summary>
/// Checks that every receipt line and tax summary uses a TaxId/TaxPercent pair
/// found in the cached device configuration.
/// Without cached config, we can only warn.
/// </summary>
internal sealed class TaxIdPercentValidationRule : IReceiptValidationRule
{
    public Task<ValidationRuleResult> ValidateAsync(ValidationContext context, CancellationToken cancellationToken = default)
    {
        var errors = new List<ValidationError>();
        var taxRates = context.DeviceConfig?.TaxRates;

        // An empty rate list is treated the same as a missing config, so validation never fails
        // the receipt in that case.
        if (taxRates == null || taxRates.Count == 0)
        {
            // No config cached - emit warning only (not a hard error)
            return Task.FromResult(ValidationRuleResult.WithWarnings(new ValidationError(
                "DeviceConfig",
                "No tax configuration cached. Call GetConfigAsync() to enable RCPT025 validation.",
                ValidationSeverity.Warning,
                "RCPT025_WARNING"
            )));
        }

        // Validate ReceiptLines
        if (context.Receipt.ReceiptLines != null)
        {
            foreach (var line in context.Receipt.ReceiptLines)
            {
                // Lines with no TaxId are not checked at all, whatever their TaxPercent.
                if (line.TaxId.HasValue)
                {
                    // A match needs both values to be exactly equal. For example, TaxId 1 at 15%
                    // fails if the config only has TaxId 1 at 14.5%.
                    var matchingTax = taxRates.FirstOrDefault(t =>
                        t.TaxId == line.TaxId.Value &&
                        t.TaxPercent == line.TaxPercent);

                    if (matchingTax == null)
                    {
                        // The message lists every configured rate so the caller can see which
                        // valid pairs exist.
                        var available = string.Join(", ",
                            taxRates.Select(t => $"{t.TaxPercent}% (TaxId={t.TaxId})"));
                        errors.Add(new ValidationError(
                            $"ReceiptLines[{line.ReceiptLineNo}]",
                            $"Line {line.ReceiptLineNo}: TaxId {line.TaxId} with TaxPercent {line.TaxPercent}% " +
                            $"not found in device configuration. Available rates: {available}",
                            ValidationSeverity.Error,
                            "RCPT025"
                        ));
                    }
                }
            }
        }

        // Validate ReceiptTaxes
        if (context.Receipt.ReceiptTaxes != null)
        {
            // Unlike lines, every tax summary is checked, with no skip for a missing TaxId.
            foreach (var tax in context.Receipt.ReceiptTaxes)
            {
                var matchingTax = taxRates.FirstOrDefault(t =>
                    t.TaxId == tax.TaxId &&
                    t.TaxPercent == tax.TaxPercent);

                if (matchingTax == null)
                {
                    var available = string.Join(", ",
                        taxRates.Select(t => $"{t.TaxPercent}% (TaxId={t.TaxId})"));
                    errors.Add(new ValidationError(
                        $"ReceiptTaxes[TaxId={tax.TaxId}]",
                        $"Tax summary: TaxId {tax.TaxId} with TaxPercent {tax.TaxPercent}% " +
                        $"not found in device configuration. Available rates: {available}",
                        ValidationSeverity.Error,
                        "RCPT025"
                    ));
                }
            }
        }

        // Any error at all makes the whole rule fail, and all collected errors are returned
        // together.
        return Task.FromResult(errors.Count > 0
            ? ValidationRuleResult.WithErrors(errors)
            : ValidationRuleResult.Success());
    }
}
