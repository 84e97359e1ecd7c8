/*
 * Plain tenant profile data holders with no behavior of their own. EntityId starts as Guid.Empty,
 * and Capabilities starts as an empty list rather than null.
 */
namespace CalvoRia.SharedKernel.Configuration;

public class TenantConfig
{
    public Guid EntityId { get; set; }
    public string TenantName { get; set; } = string.Empty;
    public string TenantType { get; set; } = string.Empty;
    public string TenantStatus { get; set; } = string.Empty;
    public string EntityName { get; set; } = string.Empty;
    public string EntityNumber { get; set; } = string.Empty;
    public string ShortCode { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public bool ECommerce { get; set; }
    public bool Payroll { get; set; }
    public bool PaymentsInstruction { get; set; }
    public List<TenantPaymentCapability> Capabilities { get; set; } = new();
    public DateTimeOffset FetchedAt { get; set; }
}

public class TenantPaymentCapability
{
    /// <summary>
    /// A raw integer; nothing here gives meaning to its values.
    /// </summary>
    public int PaymentType { get; set; }
    public string Currency { get; set; } = string.Empty;
}
