namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// What the fiscalisation module needs to know about a ticket line to tax it correctly
/// on the receipt — the percentage, the service code, or the VAT amount to derive the
/// rate from. See <see cref="LineTaxResolver"/>.
/// </summary>
/// <param name="DeclaredRate">
/// The rate the ERP said this line is taxed at, as a percentage (15.5, 0). Null when the
/// ERP sent no rate — which is not the same as 0%, so it is never defaulted here.
/// </param>
/// <param name="ServiceCode">The line's product code, used to find its configured tax mapping.</param>
public sealed record LineTaxInput(
    string Description,
    string? ServiceCode,
    decimal? DeclaredRate,
    decimal Amount,
    decimal? VatAmount);
