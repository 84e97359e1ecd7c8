using System.Text.Json.Serialization;

namespace CalvoRia.Modules.Payments.Infrastructure.Soltevik;

/// <summary>One component's health in a sync status report.</summary>
internal sealed class SoltevikSyncComponentApiModel
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "Healthy";

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>A bill as Soltevik takes it; the document number is left to Soltevik.</summary>
internal sealed class SoltevikApiBillDetails
{
    [JsonPropertyName("accountNumber")]
    public string AccountNumber { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal? Amount { get; set; }

    [JsonPropertyName("dueDate")]
    public DateTimeOffset? DueDate { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("billData")]
    public Dictionary<string, object?> BillData { get; set; } = [];
}

/// <summary>One account of the tenant directory with its balance.</summary>
internal sealed class SoltevikApiAccountDetails
{
    [JsonPropertyName("accountNumber")]
    public string AccountNumber { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("balance")]
    public decimal Balance { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("customerReference")]
    public string? CustomerReference { get; set; }
}

internal sealed class SoltevikTenantIdentity
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

internal sealed class SoltevikTenantEntity
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("number")]
    public string? Number { get; set; }

    [JsonPropertyName("shortCode")]
    public string? ShortCode { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("phoneNumber")]
    public string? PhoneNumber { get; set; }
}

internal sealed class SoltevikTenantFeatures
{
    [JsonPropertyName("eCommerce")]
    public bool ECommerce { get; set; }

    [JsonPropertyName("payroll")]
    public bool Payroll { get; set; }

    [JsonPropertyName("paymentsInstruction")]
    public bool PaymentsInstruction { get; set; }
}

internal sealed class SoltevikPaymentCapability
{
    [JsonPropertyName("paymentType")]
    public int PaymentType { get; set; }

    [JsonPropertyName("currency")]
    public string? Currency { get; set; }
}

/// <summary>The client-credentials token answer.</summary>
internal sealed class SoltevikTokenResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}
