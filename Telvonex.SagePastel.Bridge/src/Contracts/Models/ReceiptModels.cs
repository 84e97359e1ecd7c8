/*
 * Plain records for the receipt calls of the bridge API: a create request with its line items, the
 * short answers to a create and a post, and a nested read-back of a whole receipt with its
 * customer, lines, VAT and audit parts. They hold data only and run no logic. Non-nullable strings
 * start as empty strings, and collections and nested parts start as new empty instances, so an
 * instance built without them still has non-null values. CreateTransactionResponse is also the
 * transaction line type of StatementResponse.
 */
namespace Telvonex.SagePastel.Bridge.Contracts.Models;

/// <summary>A receipt to book against a Sage customer account.</summary>
public sealed record CreateTransactionRequest
{
    /// <summary>
    /// Matches the {soltevikPaymentId} placeholder of BridgeRoutes.Receipt and ReceiptByPayment.
    /// BridgeRoutes.Fill puts it into the path through Uri.EscapeDataString, so a '/' in it becomes
    /// %2F instead of starting a new path segment.
    /// </summary>
    public string SoltevikPaymentId { get; init; } = string.Empty;
    public string? TransactionId { get; init; }
    public string AccountNumber { get; init; } = string.Empty;
    /// <summary>
    /// Left unset, Amount is 0, and nothing in the record rejects a zero or negative value.
    /// </summary>
    public decimal Amount { get; init; }
    public string Currency { get; init; } = string.Empty;
    /// <summary>
    /// CustomerCurrency and ExchangeRate are optional and independent of each other, so the record
    /// does not require a rate when CustomerCurrency is set.
    /// </summary>
    public string? CustomerCurrency { get; init; }
    public decimal? ExchangeRate { get; init; }
    /// <summary>
    /// Left unset, this is default(DateTimeOffset), which is 0001-01-01 at offset zero.
    /// </summary>
    public DateTimeOffset TransactionDate { get; init; }
    public string? CustomerReference { get; init; }
    public string? Description { get; init; }
    public string? TransactionType { get; init; }
    public List<LineItem> LineItems { get; init; } = [];
    /// <summary>
    /// Starts empty, and its object values have no fixed shape in these contracts.
    /// </summary>
    public Dictionary<string, object> AdditionalErpData { get; init; } = [];
    public string? PaymentMethod { get; init; }
    public string? OperatorCode { get; init; }
    public string? MachineNumber { get; init; }
    public string? IncomeCode { get; init; }
    public string? ExternalReference { get; init; }
    public string? RRN { get; init; }
}

public sealed record LineItem
{
    public string? Description { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    /// <summary>
    /// Amount is its own field. Nothing in this record computes it from Quantity × UnitPrice or
    /// checks that the three agree, so a line with 2 × 10.00 and an Amount of 25.00 is held as
    /// sent.
    /// </summary>
    public decimal Amount { get; init; }
}

/// <summary>The bridge's answer to a receipt create; also one transaction line of a statement.</summary>
public sealed record CreateTransactionResponse
{
    /// <summary>
    /// Success defaults to false, so a response built without setting it reads as a failure, and
    /// ErrorMessage is optional text beside it.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Its name matches the {erpTransactionId} placeholder of BridgeRoutes.PostReceipt and
    /// FullReceipt. When unset it is an empty string, not null, and Fill would then give a path
    /// with an empty segment, such as /receipts//post.
    /// </summary>
    public string ErpTransactionId { get; init; } = string.Empty;
    public string? ErpReference { get; init; }
    /// <summary>
    /// IsPosted is separate from Success, so a created receipt can report true for Success and
    /// false for IsPosted.
    /// </summary>
    public bool IsPosted { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset ProcessedAt { get; init; }
}

public sealed record PostTransactionResponse
{
    public bool Success { get; init; }
    public string? PostingReference { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// PostedAt is default(DateTimeOffset) if never set, just like ProcessedAt on the create
    /// answer.
    /// </summary>
    public DateTimeOffset PostedAt { get; init; }
}

/// <summary>A receipt as Sage holds it, with its customer, lines, VAT and audit trail.</summary>
public sealed record FullTransactionResponse
{
    /// <summary>
    /// ReceiptInfo, Customer and TaxInfo start as new empty instances, so they are non-null unless
    /// someone sets them to null. AuditInfo has no default and is null when absent.
    /// </summary>
    public ReceiptDetail ReceiptInfo { get; init; } = new();
    public CustomerDetail Customer { get; init; } = new();
    public List<LineDetail> LineItems { get; init; } = [];
    public TaxDetail TaxInfo { get; init; } = new();
    public AuditDetail? AuditInfo { get; init; }
}

public sealed record ReceiptDetail
{
    public string TransactionId { get; init; } = string.Empty;
    public decimal TotalAmount { get; init; }
    /// <summary>
    /// This total and TaxDetail.TotalVatAmount are two separate fields, and these records keep no
    /// link between them.
    /// </summary>
    public decimal TotalVatAmount { get; init; }
    public string Currency { get; init; } = string.Empty;
    public DateTimeOffset TransactionDate { get; init; }
    public string PaymentMethod { get; init; } = string.Empty;
    public string? MachineNumber { get; init; }
    public string? OperatorCode { get; init; }
    public string? ReceiptReference { get; init; }
    public string? ExternalReference { get; init; }
    public string? Description { get; init; }
}

public sealed record CustomerDetail
{
    public string AccountNumber { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Address starts as an empty AddressDetail, while Contact and TaxRegistration stay null until
    /// they are set.
    /// </summary>
    public AddressDetail Address { get; init; } = new();
    public ContactDetail? Contact { get; init; }
    public TaxRegistrationDetail? TaxRegistration { get; init; }
    public string? CustomerType { get; init; }
}

public sealed record AddressDetail
{
    public string? AddressLine1 { get; init; }
    public string? AddressLine2 { get; init; }
    public string? AddressLine3 { get; init; }
    public string? PostalCode { get; init; }
    public string? City { get; init; }
    public string? Province { get; init; }
    public string? Country { get; init; }
    public string? PropertyReference { get; init; }
}

public sealed record ContactDetail
{
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? Fax { get; init; }
}

public sealed record TaxRegistrationDetail
{
    public string? VatRegistrationNumber { get; init; }
    public string? TaxIdNumber { get; init; }
    public string? CompanyRegistrationNumber { get; init; }
}

public sealed record LineDetail
{
    public string ServiceType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal VatAmount { get; init; }
    /// <summary>
    /// Amount and VatAmount are plain decimals that default to 0. TaxRate, Quantity and UnitPrice
    /// are nullable, so a line can leave them out instead of sending zeros.
    /// </summary>
    public decimal? TaxRate { get; init; }
    public decimal? Quantity { get; init; }
    public decimal? UnitPrice { get; init; }
    public string? GLAccount { get; init; }
    public string? ServiceCode { get; init; }
    public string? AllocationTarget { get; init; }
    public int? LineNumber { get; init; }
    /// <summary>
    /// Metadata starts as an empty dictionary, unlike AuditDetail.AuditFields, which stays null
    /// until it is set.
    /// </summary>
    public Dictionary<string, object> Metadata { get; init; } = [];
}

public sealed record TaxDetail
{
    public decimal TotalVatAmount { get; init; }
    /// <summary>
    /// VatByRates groups VAT by numeric rate and VatByCategories groups it by category name. Both
    /// lists start empty, and nothing here checks that their VatAmount sums match TotalVatAmount.
    /// </summary>
    public List<VatRateDetail> VatByRates { get; init; } = [];
    public List<VatCategoryDetail> VatByCategories { get; init; } = [];
    public ComplianceDetail? ComplianceFlags { get; init; }
}

public sealed record VatRateDetail
{
    public decimal Rate { get; init; }
    public decimal BaseAmount { get; init; }
    public decimal VatAmount { get; init; }
}

public sealed record VatCategoryDetail
{
    public string Category { get; init; } = string.Empty;
    public decimal BaseAmount { get; init; }
    public decimal VatAmount { get; init; }
    /// <summary>
    /// EffectiveRate is stored as sent and is not computed here from VatAmount and BaseAmount.
    /// </summary>
    public decimal EffectiveRate { get; init; }
}

public sealed record ComplianceDetail
{
    public bool RequiresFiscalization { get; init; }
    public bool CustomerVatRegistered { get; init; }
    public bool HasZeroRatedItems { get; init; }
    public bool HasExemptItems { get; init; }
}

public sealed record AuditDetail
{
    /// <summary>
    /// Every date is nullable, so an unknown date can be left null instead of showing as
    /// 0001-01-01.
    /// </summary>
    public DateTimeOffset? CreatedDate { get; init; }
    public DateTimeOffset? PostedDate { get; init; }
    public DateTimeOffset? LastModifiedDate { get; init; }
    public string? Status { get; init; }
    public string? ProcessingLocation { get; init; }
    public Dictionary<string, object>? AuditFields { get; init; }
}
