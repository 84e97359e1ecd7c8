using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.SharedKernel.Telemetry;

/// <summary>The sync engine's activity source for traces (written from the Payments callers).</summary>
public static class SoltevikActivitySource
{
    public static readonly ActivitySource Source = new(SoltevikMeter.Name);
}

/// <summary>The "erp" metric tag: the configured active ERP provider, lower-cased ("none" when unset).</summary>
public sealed class ErpMetricTag(IConfiguration configuration)
{
    public string Value { get; } = (configuration["ErpSettings:ActiveProvider"] is { Length: > 0 } provider ? provider.Trim() : "none").ToLowerInvariant();

    /// <summary>The tag's value; "unknown" when no tag was given.</summary>
    public static string ValueOf(ErpMetricTag? tag) => tag?.Value ?? "unknown";
}
