/*
 * Defines the JSON shapes exchanged with Soltevik, plus a helper that masks bank account numbers.
 * The outgoing bodies cover instance sync status, bulk bills, accounts and rates, and account-sync
 * finalization. The incoming shapes cover the update manifest, processor settlements with their
 * lines, and tenant configuration. Every property carries a JsonPropertyName, so the camelCase
 * wire names stay fixed even if a C# property is renamed. The types hold data only; none of them
 * validates or computes values.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Options;
using CalvoRia.SharedKernel.Models;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using Microsoft.Extensions.Logging;
using ErrorOr;
using System.Collections.Generic;

namespace CalvoRia.Modules.Payments.Infrastructure.Soltevik;

/// <summary>
/// Masks a bank account number. Shows only the last <see cref="VisibleDigits"/> characters;
/// a blank account number comes back null and a short one comes back fully masked.
/// </summary>
internal static class BankAccountMask
{
    /// <summary>
    /// Serves as both the length threshold for full masking and the length of the visible tail, so
    /// changing it shifts both rules together.
    /// </summary>
    private const int VisibleDigits = 4;

    public static string? Mask(string? accountNumber)
    {
        if (string.IsNullOrWhiteSpace(accountNumber))
            return null;

        // The string is trimmed before measuring, so surrounding spaces neither count toward the
        // length nor show in the output.
        var trimmed = accountNumber.Trim();
        // An input of four characters or fewer is fully starred; for example, "123" becomes "***".
        // The output has the same length as the trimmed input.
        if (trimmed.Length <= VisibleDigits)
            return new string('*', trimmed.Length);

        // For "1234567890" (length 10) this gives six stars plus "7890", which is "******7890".
        return new string('*', trimmed.Length - VisibleDigits) + trimmed[^VisibleDigits..];
    }
}

/// <summary>
/// The request body that reports this instance's identity, version, update state, component health
/// and load.
/// </summary>
internal sealed class SoltevikSyncStatusApiRequest
{
    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; }

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("machine")]
    public string? Machine { get; set; }

    [JsonPropertyName("reportedAt")]
    public DateTimeOffset ReportedAt { get; set; }

    [JsonPropertyName("startedAt")]
    public DateTimeOffset? StartedAt { get; set; }

    [JsonPropertyName("startupTime")]
    public DateTimeOffset? StartupTime { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("buildSha")]
    public string? BuildSha { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("operatingSystem")]
    public string? OperatingSystem { get; set; }

    [JsonPropertyName("activeErpProvider")]
    public string? ActiveErpProvider { get; set; }

    [JsonPropertyName("updateAvailability")]
    public string? UpdateAvailability { get; set; }

    [JsonPropertyName("updateStatus")]
    public string? UpdateStatus { get; set; }

    [JsonPropertyName("lastUpdateAttemptAt")]
    public DateTimeOffset? LastUpdateAttemptAt { get; set; }

    [JsonPropertyName("lastUpdateFailure")]
    public string? LastUpdateFailure { get; set; }

    /// <summary>
    /// This defaults to "Healthy" unless the caller sets it.
    /// </summary>
    [JsonPropertyName("overallStatus")]
    public string OverallStatus { get; set; } = "Healthy";

    /// <summary>
    /// Initialized to an empty list so an unset value serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("components")]
    public List<SoltevikSyncComponentApiModel> Components { get; set; } = [];

    [JsonPropertyName("activeJobCount")]
    public int ActiveJobCount { get; set; }

    [JsonPropertyName("workerCount")]
    public int WorkerCount { get; set; }

    [JsonPropertyName("memoryUsageMB")]
    public int MemoryUsageMB { get; set; }

    [JsonPropertyName("isProcessing")]
    public bool IsProcessing { get; set; }

    /// <summary>
    /// Like Components, this starts empty so an unset value serializes as an empty array.
    /// </summary>
    [JsonPropertyName("supportedCapabilities")]
    public List<string> SupportedCapabilities { get; set; } = [];
}

/// <summary>Update manifest as returned by Soltevik.</summary>
internal sealed class SyncUpdateManifestApiDto
{
    /// <summary>
    /// When the response omits channel, the deserializer leaves this initializer value of "stable"
    /// in place.
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    [JsonPropertyName("approvedVersion")]
    public string? ApprovedVersion { get; set; }

    [JsonPropertyName("minimumVersion")]
    public string? MinimumVersion { get; set; }

    [JsonPropertyName("rollbackVersion")]
    public string? RollbackVersion { get; set; }

    [JsonPropertyName("installerUrl")]
    public string? InstallerUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }

    [JsonPropertyName("updateRequired")]
    public bool UpdateRequired { get; set; }

    [JsonPropertyName("rollbackRequired")]
    public bool RollbackRequired { get; set; }

    /// <summary>
    /// A response without a status field deserializes to "NoPolicy".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "NoPolicy";
}

/// <summary>A processor settlement as returned by Soltevik, with its lines.</summary>
internal sealed class SoltevikProcessorSettlementApiDto
{
    /// <summary>
    /// The amounts use decimal, so gross, fee and net keep exact decimal values. IsBalanced is
    /// taken as sent by the service, not recomputed here.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("paymentProcessorId")]
    public Guid PaymentProcessorId { get; set; }

    [JsonPropertyName("paymentProcessorName")]
    public string PaymentProcessorName { get; set; } = string.Empty;

    [JsonPropertyName("paymentProcessorCode")]
    public string PaymentProcessorCode { get; set; } = string.Empty;

    /// <summary>
    /// SettlementDate and ReconDate are plain dates with no time part. TimeZone arrives only as a
    /// separate string.
    /// </summary>
    [JsonPropertyName("settlementDate")]
    public DateOnly SettlementDate { get; set; }

    [JsonPropertyName("timeZone")]
    public string TimeZone { get; set; } = string.Empty;

    [JsonPropertyName("reconDate")]
    public DateOnly ReconDate { get; set; }

    [JsonPropertyName("creditedAccountNumber")]
    public string? CreditedAccountNumber { get; set; }

    [JsonPropertyName("creditedAccountRecognised")]
    public bool CreditedAccountRecognised { get; set; }

    [JsonPropertyName("transferReference")]
    public string TransferReference { get; set; } = string.Empty;

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("grossAmount")]
    public decimal GrossAmount { get; set; }

    [JsonPropertyName("feeAmount")]
    public decimal FeeAmount { get; set; }

    [JsonPropertyName("netAmount")]
    public decimal NetAmount { get; set; }

    [JsonPropertyName("isBalanced")]
    public bool IsBalanced { get; set; }

    /// <summary>
    /// A DateTime with no offset, unlike the DateTimeOffset fields in the sync status request.
    /// </summary>
    [JsonPropertyName("submittedAt")]
    public DateTime SubmittedAt { get; set; }

    [JsonPropertyName("lines")]
    public List<SoltevikProcessorSettlementLineApiDto> Lines { get; set; }
}

/// <summary>
/// Each settlement line carries only its rrn and an outcome string. The outcome values are not
/// constrained by this type.
/// </summary>
internal sealed class SoltevikProcessorSettlementLineApiDto
{
    [JsonPropertyName("rrn")]
    public string Rrn { get; set; } = string.Empty;

    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = string.Empty;
}

internal sealed class SoltevikBulkBillApiRequest
{
    /// <summary>
    /// Nullable, so a bulk bill request may be sent without a key.
    /// </summary>
    [JsonPropertyName("idempotencyKey")]
    public string? IdempotencyKey { get; set; }

    [JsonPropertyName("bills")]
    public List<SoltevikApiBillDetails> Bills { get; set; } = [];
}

internal sealed class SoltevikBulkAccountApiRequest
{
    /// <summary>
    /// Bulk account requests carry the same syncGeneration field that the finalize body below holds
    /// as its only member.
    /// </summary>
    [JsonPropertyName("syncGeneration")]
    public long SyncGeneration { get; set; }

    [JsonPropertyName("accounts")]
    public List<SoltevikApiAccountDetails> Accounts { get; set; } = [];
}

internal sealed class SoltevikFinalizeAccountSyncApiRequest
{
    /// <summary>
    /// The finalize body holds nothing but the generation number.
    /// </summary>
    [JsonPropertyName("syncGeneration")]
    public long SyncGeneration { get; set; }
}

internal sealed class SoltevikBulkRateApiRequest
{
    [JsonPropertyName("rates")]
    public List<SoltevikApiRateDetails> Rates { get; set; } = [];
}

internal sealed class SoltevikApiRateDetails
{
    [JsonPropertyName("currencyCode")]
    public string CurrencyCode { get; set; } = string.Empty;

    /// <summary>
    /// A decimal rate avoids binary floating-point rounding in transit.
    /// </summary>
    [JsonPropertyName("rate")]
    public decimal Rate { get; set; }

    [JsonPropertyName("baseCurrency")]
    public string BaseCurrency { get; set; } = string.Empty;

    /// <summary>
    /// A DateTime without an offset, so how it is read depends on the serializer's DateTime
    /// handling.
    /// </summary>
    [JsonPropertyName("effectiveDate")]
    public DateTime EffectiveDate { get; set; }
}

/// <summary>
/// The tenant's configuration as Soltevik holds it: tenant, entity, features and capabilities.
/// </summary>
internal sealed class SoltevikTenantConfigResponse
{
    /// <summary>
    /// Each section is nullable, so a response missing tenant, entity, features or capabilities
    /// deserializes with that member null. Consumers must check each one.
    /// </summary>
    [JsonPropertyName("tenant")]
    public SoltevikTenantIdentity? Tenant { get; set; }

    [JsonPropertyName("entity")]
    public SoltevikTenantEntity? Entity { get; set; }

    [JsonPropertyName("features")]
    public SoltevikTenantFeatures? Features { get; set; }

    [JsonPropertyName("capabilities")]
    public List<SoltevikPaymentCapability>? Capabilities { get; set; }
}
