using System.Text.Json;

namespace CalvoRia.Modules.Payments.Domain;

/// <summary>Reads fields back out of a workflow's stored Soltevik payment JSON.</summary>
public static class StoredPaymentData
{
    /// <summary>The payment's Soltevik Id: a JSON string holding a non-empty GUID, else null (also for unreadable JSON).</summary>
    public static Guid? SoltevikPaymentGuid(string? originalPaymentDataJson)
    {
        if (string.IsNullOrEmpty(originalPaymentDataJson))
            return null;
        try
        {
            using var document = JsonDocument.Parse(originalPaymentDataJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("Id", out var id)
                   && id.ValueKind == JsonValueKind.String
                   && id.TryGetGuid(out var guid)
                   && guid != Guid.Empty
                ? guid
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
