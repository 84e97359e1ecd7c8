/*
 * Fiscal counter kinds with explicit values 0 to 8, so each keeps its number if members are
 * reordered.
 */
namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>Canonical FDMS fiscal counter types (9 values)</summary>
public enum FiscalCounterType
{
    SaleByTax = 0, SaleTaxByTax = 1,
    CreditNoteByTax = 2, CreditNoteTaxByTax = 3,
    DebitNoteByTax = 4, DebitNoteTaxByTax = 5,
    BalanceByMoneyType = 6, PayoutByTax = 7, PayoutTaxByTax = 8
}
