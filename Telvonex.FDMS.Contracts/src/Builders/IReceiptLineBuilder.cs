using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Builders
{
    /// <summary>
    /// Builds one receipt line; ForSale or ForDiscount sets the line type and the required
    /// description.
    /// </summary>
    public interface IReceiptLineBuilder
    {
        /// <summary>Sets lineType = Sale and description (required).</summary>
        IReceiptLineBuilder ForSale(string description);

        /// <summary>Sets lineType = Discount and description (required).</summary>
        IReceiptLineBuilder ForDiscount(string description);

        /// <summary>
        /// Quantity and price are decimals, e.g. quantity 1 at price 1.4 as in the receipt example.
        /// </summary>
        IReceiptLineBuilder WithQuantity(decimal quantity);
        IReceiptLineBuilder WithPrice(decimal price);
        /// <summary>
        /// Tax can be named by id, percent or code; these values are what the receipt's tax
        /// summaries are matched against.
        /// </summary>
        IReceiptLineBuilder WithTaxId(int taxId);
        IReceiptLineBuilder WithTaxPercent(decimal taxPercent);
        IReceiptLineBuilder WithHsCode(string hsCode);
        IReceiptLineBuilder WithTaxCode(string taxCode);

        /// <summary>Explicit lineNo (1, 2, 3, …). Optional — if omitted the SDK assigns positional numbers later.</summary>
        IReceiptLineBuilder WithLineNo(int lineNo);
    }
}
