/*
 * Chainable setters for one tax summary entry: tax ID and code, percent, and the taxable, tax and
 * sales amounts.
 */
namespace Telvonex.FDMS.Contracts.Builders
{
    public interface ITaxSummaryBuilder
    {
        ITaxSummaryBuilder WithTaxId(int taxId);
        ITaxSummaryBuilder WithPercent(decimal percent);
        ITaxSummaryBuilder WithTaxableAmount(decimal amount);
        ITaxSummaryBuilder WithTaxAmount(decimal amount);
        ITaxSummaryBuilder WithSalesAmount(decimal amount);
        ITaxSummaryBuilder WithTaxCode(string taxCode);
    }
}
