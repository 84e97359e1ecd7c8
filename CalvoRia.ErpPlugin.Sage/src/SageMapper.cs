/*
 * Converts between the plugin's shared ERP DTOs and the Sage bridge contract models in both
 * directions. The request builders turn a transaction-create DTO and a statement filter into
 * bridge requests, and the result builders turn bridge responses into DTOs: create, full
 * transaction, post, single statement, statement list and billing period. Every method builds a
 * new object and copies fields one by one, with no rounding, conversion or validation. The methods
 * share no state and need no call order. The only link between them is that the single-statement
 * mapper passes each of its transactions through the create-result mapper.
 */
using System.Collections.Generic;
using System.Linq;
using CalvoRia.SharedKernel.Models;
using Telvonex.SagePastel.Bridge.Contracts.Models;

namespace CalvoRia.ErpPlugin.Sage {
    /// <summary>
    /// None of the methods checks its argument for null, so a null src throws a
    /// NullReferenceException at the first property read.
    /// </summary>
    internal static class SageMapper {
        /// <summary>
        /// Builds the bridge request for creating a transaction. Amount, ExchangeRate and both
        /// currency fields are passed through as they are, so any conversion between Currency and
        /// CustomerCurrency happens outside this method.
        /// </summary>
        public static CreateTransactionRequest ToCreateRequest(ErpTransactionCreateDto src) {
            // LineItems and AdditionalErpData must be non-null, because Select and the Dictionary
            // copy constructor both throw ArgumentNullException on null. ToList runs the
            // projection at once, so the request holds its own list and not a deferred query over
            // src. The dictionary gets its own entries, but the object values in it are the same
            // instances.
            return new CreateTransactionRequest {
                SoltevikPaymentId = src.SoltevikPaymentId,
                TransactionId = src.TransactionId,
                AccountNumber = src.AccountNumber,
                Amount = src.Amount,
                Currency = src.Currency,
                CustomerCurrency = src.CustomerCurrency,
                ExchangeRate = src.ExchangeRate,
                TransactionDate = src.TransactionDate,
                CustomerReference = src.CustomerReference,
                Description = src.Description,
                TransactionType = src.TransactionType,
                LineItems = src.LineItems.Select(l => new LineItem {
                    Description = l.Description, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Amount = l.Amount
                }).ToList(),
                AdditionalErpData = new Dictionary<string,object>(src.AdditionalErpData),
                PaymentMethod = src.PaymentMethod,
                OperatorCode = src.OperatorCode,
                MachineNumber = src.MachineNumber,
                IncomeCode = src.IncomeCode,
                ExternalReference = src.ExternalReference,
                RRN = src.RRN
            };
        }

        /// <summary>
        /// Copies the statement filter exactly, without defaulting or range-checking anything. The
        /// bridge receives whatever mix of single account, account list, account range, period and
        /// date range the caller set.
        /// </summary>
        public static StatementsQueryRequest ToStatementsQuery(ErpStatementFilterDto src) {
            // IncludeZeroBalance and ExcludeZeroBalance are both passed through unchanged, so when
            // both are true the bridge decides which one wins.
            return new StatementsQueryRequest {
                Currency = src.Currency,
                AccountNumber = src.AccountNumber,
                AccountNumbers = src.AccountNumbers,
                StartAccountNumber = src.StartAccountNumber,
                EndAccountNumber = src.EndAccountNumber,
                PeriodYear = src.PeriodYear,
                PeriodMonth = src.PeriodMonth,
                StartDate = src.StartDate,
                EndDate = src.EndDate,
                MaxResults = src.MaxResults,
                MinimumBalance = src.MinimumBalance,
                RequireTransactionActivity = src.RequireTransactionActivity,
                IncludeZeroBalance = src.IncludeZeroBalance,
                ExcludeZeroBalance = src.ExcludeZeroBalance,
                Language = src.Language,
                IgnorePrintFlag = src.IgnorePrintFlag,
                DueDate = src.DueDate
            };
        }

        /// <summary>
        /// This is a one-to-one mapping that keeps the bridge's own Success, IsPosted and
        /// ErrorMessage. It is also the per-transaction converter used by ToErpStatementResult.
        /// </summary>
        public static ErpTransactionResultDto ToErpTransactionResult(CreateTransactionResponse src) {
            return new ErpTransactionResultDto {
                Success = src.Success,
                ErpTransactionId = src.ErpTransactionId,
                ErpReference = src.ErpReference,
                IsPosted = src.IsPosted,
                ErrorMessage = src.ErrorMessage,
                ProcessedAt = src.ProcessedAt
            };
        }

        /// <summary>
        /// Builds a transaction result from a full transaction read instead of a create response.
        /// Only ReceiptInfo is read, so ReceiptInfo must be non-null.
        /// </summary>
        public static ErpTransactionResultDto ToErpTransactionResultFromFull(FullTransactionResponse src) {
            // Success and IsPosted are always true here, whatever the response held, and
            // ErrorMessage keeps its default. ProcessedAt takes the receipt's TransactionDate, so
            // it gives the transaction's date, not the time the mapping ran.
            return new ErpTransactionResultDto {
                Success = true,
                ErpTransactionId = src.ReceiptInfo.TransactionId,
                ErpReference = src.ReceiptInfo.ReceiptReference,
                IsPosted = true,
                ProcessedAt = src.ReceiptInfo.TransactionDate
            };
        }

        /// <summary>
        /// A one-to-one copy of the posting outcome that keeps the bridge's Success and
        /// ErrorMessage as given.
        /// </summary>
        public static ErpPostingResultDto ToErpPostingResult(PostTransactionResponse src) {
            return new ErpPostingResultDto {
                Success = src.Success,
                PostingReference = src.PostingReference,
                ErrorMessage = src.ErrorMessage,
                PostedAt = src.PostedAt
            };
        }

        /// <summary>
        /// Maps one account's statement. Transactions must be non-null. Each item is a
        /// CreateTransactionResponse that goes through ToErpTransactionResult, so statement entries
        /// have the same shape as a fresh create result.
        /// </summary>
        public static ErpStatementResultDto ToErpStatementResult(StatementResponse src) {
            // TransactionCount and TotalAmount are copied from the response, not counted or summed
            // from Transactions. For example, a response reporting 5 transactions but carrying 3
            // still yields TransactionCount 5.
            return new ErpStatementResultDto {
                AccountNumber = src.AccountNumber,
                StatementPeriod = src.StatementPeriod,
                StatementDate = src.StatementDate,
                Balance = src.Balance,
                Transactions = src.Transactions.Select(ToErpTransactionResult).ToList(),
                StatementJsonData = src.StatementJsonData,
                TransactionCount = src.TransactionCount,
                TotalAmount = src.TotalAmount,
                ErpDueDate = src.ErpDueDate,
                CurrencyCode = src.CurrencyCode,
                ErpPeriod = src.ErpPeriod
            };
        }

        /// <summary>
        /// Maps the multi-account statement list. Statements must be non-null, or Select throws
        /// ArgumentNullException.
        /// </summary>
        public static ErpStatementsResultDto ToErpStatementsResult(StatementsResponse src) {
            // Each summary becomes a new ErpStatementSummaryDto in the same order as the source.
            // TotalCount and TotalAmount come from the response's own totals, not from the mapped
            // list.
            return new ErpStatementsResultDto {
                Statements = src.Statements.Select(s => new ErpStatementSummaryDto {
                    AccountNumber = s.AccountNumber,
                    CustomerName = s.CustomerName,
                    StatementDate = s.StatementDate,
                    TotalAmount = s.TotalAmount,
                    CurrentBalance = s.CurrentBalance,
                    ArrearsBalance = s.ArrearsBalance,
                    TransactionCount = s.TransactionCount,
                    StatementJsonData = s.StatementJsonData,
                    ErpDueDate = s.ErpDueDate,
                    CurrencyCode = s.CurrencyCode,
                    ErpPeriod = s.ErpPeriod
                }).ToList(),
                TotalCount = src.TotalCount,
                TotalAmount = src.TotalAmount,
                PeriodStart = src.PeriodStart,
                PeriodEnd = src.PeriodEnd,
                GeneratedAt = src.GeneratedAt
            };
        }

        /// <summary>
        /// Copies a billing period. Year and Month are taken as given and not derived from
        /// StartDate or Period, and both message fields are carried across unchanged.
        /// </summary>
        public static ErpBillingPeriodDto ToErpBillingPeriod(BillingPeriod src) {
            // No dates are checked against each other, so a due date earlier than the start date
            // passes through as it is.
            return new ErpBillingPeriodDto {
                Period = src.Period,
                Description = src.Description,
                StartDate = src.StartDate,
                EndDate = src.EndDate,
                DueDate = src.DueDate,
                BillDate = src.BillDate,
                CycleCode = src.CycleCode,
                MessageEnglish = src.MessageEnglish,
                MessageAfrikaans = src.MessageAfrikaans,
                Year = src.Year,
                Month = src.Month
            };
        }

        /// <summary>
        /// Rebuilds the full transaction as the generic DTO, creating a new instance for each
        /// nested object. Contact, TaxRegistration, ComplianceFlags and AuditInfo are null-checked
        /// and become null when the source value is null. ReceiptInfo, Customer, Customer.Address,
        /// TaxInfo, LineItems, each line's Metadata, VatByRates and VatByCategories are not
        /// checked, so a null in any of them throws. LineNumber is copied, not renumbered, and
        /// Select keeps the source order of lines and VAT breakdowns. TotalVatAmount is copied both
        /// on ReceiptInfo and on TaxInfo without being recomputed from the lines or rates, so the
        /// two totals match only if the source's did.
        /// </summary>
        public static GenericErpTransactionDto ToGenericErpTransaction(FullTransactionResponse src) {
            // Metadata is copied into a new dictionary, while AuditFields is assigned as the same
            // reference.
            return new GenericErpTransactionDto {
                ReceiptInfo = new ReceiptInfo {
                    TransactionId = src.ReceiptInfo.TransactionId,
                    TotalAmount = src.ReceiptInfo.TotalAmount,
                    TotalVatAmount = src.ReceiptInfo.TotalVatAmount,
                    Currency = src.ReceiptInfo.Currency,
                    TransactionDate = src.ReceiptInfo.TransactionDate,
                    PaymentMethod = src.ReceiptInfo.PaymentMethod,
                    MachineNumber = src.ReceiptInfo.MachineNumber,
                    OperatorCode = src.ReceiptInfo.OperatorCode,
                    ReceiptReference = src.ReceiptInfo.ReceiptReference,
                    ExternalReference = src.ReceiptInfo.ExternalReference,
                    Description = src.ReceiptInfo.Description
                },
                Customer = new CustomerInfo {
                    AccountNumber = src.Customer.AccountNumber,
                    Name = src.Customer.Name,
                    Address = new AddressInfo {
                        AddressLine1 = src.Customer.Address.AddressLine1,
                        AddressLine2 = src.Customer.Address.AddressLine2,
                        AddressLine3 = src.Customer.Address.AddressLine3,
                        PostalCode = src.Customer.Address.PostalCode,
                        City = src.Customer.Address.City,
                        Province = src.Customer.Address.Province,
                        Country = src.Customer.Address.Country,
                        PropertyReference = src.Customer.Address.PropertyReference
                    },
                    Contact = src.Customer.Contact == null ? null : new ContactInfo {
                        Phone = src.Customer.Contact.Phone,
                        Mobile = src.Customer.Contact.Mobile,
                        Email = src.Customer.Contact.Email,
                        Fax = src.Customer.Contact.Fax
                    },
                    TaxRegistration = src.Customer.TaxRegistration == null ? null : new TaxRegistrationInfo {
                        VatRegistrationNumber = src.Customer.TaxRegistration.VatRegistrationNumber,
                        TaxIdNumber = src.Customer.TaxRegistration.TaxIdNumber,
                        CompanyRegistrationNumber = src.Customer.TaxRegistration.CompanyRegistrationNumber
                    },
                    CustomerType = src.Customer.CustomerType
                },
                LineItems = src.LineItems.Select(li => new TransactionLineItem {
                    ServiceType = li.ServiceType,
                    Description = li.Description,
                    Amount = li.Amount,
                    VatAmount = li.VatAmount,
                    TaxRate = li.TaxRate,
                    Quantity = li.Quantity,
                    UnitPrice = li.UnitPrice,
                    GLAccount = li.GLAccount,
                    ServiceCode = li.ServiceCode,
                    AllocationTarget = li.AllocationTarget,
                    LineNumber = li.LineNumber,
                    Metadata = new Dictionary<string,object>(li.Metadata)
                }).ToList(),
                TaxInfo = new TaxInfo {
                    TotalVatAmount = src.TaxInfo.TotalVatAmount,
                    VatByRates = src.TaxInfo.VatByRates.Select(r => new VatByRate {
                        Rate = r.Rate,
                        BaseAmount = r.BaseAmount,
                        VatAmount = r.VatAmount
                    }).ToList(),
                    VatByCategories = src.TaxInfo.VatByCategories.Select(c => new VatByCategory {
                        Category = c.Category,
                        BaseAmount = c.BaseAmount,
                        VatAmount = c.VatAmount,
                        EffectiveRate = c.EffectiveRate
                    }).ToList(),
                    ComplianceFlags = src.TaxInfo.ComplianceFlags == null ? null : new TaxComplianceFlags {
                        RequiresFiscalization = src.TaxInfo.ComplianceFlags.RequiresFiscalization,
                        CustomerVatRegistered = src.TaxInfo.ComplianceFlags.CustomerVatRegistered,
                        HasZeroRatedItems = src.TaxInfo.ComplianceFlags.HasZeroRatedItems,
                        HasExemptItems = src.TaxInfo.ComplianceFlags.HasExemptItems
                    }
                },
                AuditInfo = src.AuditInfo == null ? null : new AuditInfo {
                    CreatedDate = src.AuditInfo.CreatedDate,
                    PostedDate = src.AuditInfo.PostedDate,
                    LastModifiedDate = src.AuditInfo.LastModifiedDate,
                    Status = src.AuditInfo.Status,
                    ProcessingLocation = src.AuditInfo.ProcessingLocation,
                    AuditFields = src.AuditInfo.AuditFields
                }
            };
        }
    }
}
