/*
 * Holds one component's health check result for JSON output; Status stays "Unknown" until
 * something assigns it.
 */
using System.Text.Json.Serialization;

namespace CalvoRia.SharedKernel.Configuration;

public class ComponentHealthInfo
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "Unknown";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }
}
