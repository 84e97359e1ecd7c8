namespace Telvonex.FDMS.Contracts.Models.Dtos;

/// <summary>
/// Notes one substitution applied to a receipt line: the product asked for a
/// VAT rate that has no committed row in this device's applicable-taxes cache,
/// so the line was declared under a different tax instead.
/// </summary>
public sealed record TaxRateSubstitution(
    string LineName,
    int LineNo,
    decimal RequestedTaxPercent,
    decimal? SubstitutedTaxPercent,
    int? SubstitutedTaxId,
    string? SubstitutedTaxName)
{
    /// <summary>
    /// Human-readable note describing the substitution.
    /// </summary>
    public override string ToString() =>
        $"line {LineNo} '{LineName}': requested tax {RequestedTaxPercent}% is not registered on this device — " +
        $"declared as {(SubstitutedTaxName ?? "unknown")} ({SubstitutedTaxPercent}%, taxID {SubstitutedTaxId})";
}
