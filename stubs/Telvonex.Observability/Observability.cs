// Stand-in for the maker's Telvonex.Observability library: instead of shipping logs to the maker's backends it
// keeps the latest events in memory (tagged with the service and the biller identity), counts them by level, and
// serves that live state, with the identity, from the endpoints the web app maps. Settings, all optional:
// Observability:RecentEventCapacity (default 500) and Observability:MinimumLevel (default Information).
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Telvonex.Observability;

public static class ObservabilityLoggerConfigurationExtensions
{
    /// <summary>
    /// Sends the logger's events to the observability store as <paramref name="serviceKey"/>
    /// (<paramref name="serviceName"/> for display).
    /// </summary>
    public static LoggerConfiguration WriteToTelvonexObservability(
        this LoggerConfiguration logger,
        IConfiguration configuration,
        string serviceKey,
        string serviceName)
    {
        var sink = new RecentEventsSink(serviceKey, serviceName, configuration.GetValue("Observability:RecentEventCapacity", 500));
        RecentEventsSink.Current = sink;
        var minimum = configuration.GetValue("Observability:MinimumLevel", LogEventLevel.Information);
        return logger.WriteTo.Logger(sub => sub
            .Enrich.With(sink)
            .WriteTo.Sink(sink, minimum));
    }
}

/// <summary>
/// The biller this installation logs as: the short code the tenant setup offers, else the configured
/// <c>Soltevik:ServiceProviderShortCode</c>.
/// </summary>
public static class BillerObservabilityIdentity
{
    public const string ConfigurationKey = "Soltevik:ServiceProviderShortCode";

    public static string? Current { get; private set; }

    public static void OfferFromConfiguration(IConfiguration configuration) => Set(configuration[ConfigurationKey]);

    public static void Offer(string? shortCode, IConfiguration configuration, Microsoft.Extensions.Logging.ILogger logger)
    {
        var previous = Current;
        Set(string.IsNullOrWhiteSpace(shortCode) ? configuration[ConfigurationKey] : shortCode);
        if (Current != previous)
        {
            logger.LogInformation("Observability identity changed from {Previous} to {Biller}", previous ?? "(none)", Current ?? "(none)");
        }
    }

    private static void Set(string? shortCode) => Current = string.IsNullOrWhiteSpace(shortCode) ? null : shortCode.Trim();
}

public static class ObservabilityEndpointRouteBuilderExtensions
{
    /// <summary>
    /// GET /observability: identity, uptime, memory and event counts by level.
    /// GET /observability/logs?level=Warning&amp;take=50: the latest events, newest first.
    /// </summary>
    public static IEndpointRouteBuilder MapTelvonexObservabilityEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/observability");
        group.MapGet("/", () =>
        {
            var sink = RecentEventsSink.Current;
            var process = Process.GetCurrentProcess();
            return Results.Ok(new
            {
                service = sink?.ServiceKey,
                name = sink?.ServiceName,
                biller = BillerObservabilityIdentity.Current,
                machine = Environment.MachineName,
                processId = Environment.ProcessId,
                startedAt = process.StartTime.ToUniversalTime(),
                uptime = DateTime.Now - process.StartTime,
                workingSetMB = process.WorkingSet64 / (1024 * 1024),
                events = sink?.Counts.ToDictionary(c => c.Key.ToString(), c => c.Value),
            });
        });
        group.MapGet("/logs", (LogEventLevel? level, int? take) =>
        {
            var events = RecentEventsSink.Current?.Recent(level ?? LogEventLevel.Verbose, Math.Clamp(take ?? 100, 1, 1000));
            return Results.Ok(events ?? []);
        });
        return endpoints;
    }
}

internal sealed class RecentEventsSink(string serviceKey, string serviceName, int capacity) : ILogEventSink, ILogEventEnricher
{
    public static RecentEventsSink? Current { get; set; }

    private readonly ConcurrentQueue<LogEvent> _events = new();

    public string ServiceKey => serviceKey;
    public string ServiceName => serviceName;
    public ConcurrentDictionary<LogEventLevel, long> Counts { get; } = new();

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
    {
        logEvent.AddPropertyIfAbsent(factory.CreateProperty("Service", serviceKey));
        if (BillerObservabilityIdentity.Current is { } biller)
        {
            logEvent.AddPropertyIfAbsent(factory.CreateProperty("Biller", biller));
        }
    }

    public void Emit(LogEvent logEvent)
    {
        Counts.AddOrUpdate(logEvent.Level, 1, (_, n) => n + 1);
        _events.Enqueue(logEvent);
        while (_events.Count > capacity && _events.TryDequeue(out _))
        {
        }
    }

    public object[] Recent(LogEventLevel minimum, int take) => _events
        .Where(e => e.Level >= minimum)
        .Reverse()
        .Take(take)
        .Select(e => (object)new
        {
            timestamp = e.Timestamp,
            level = e.Level.ToString(),
            message = e.RenderMessage(),
            exception = e.Exception?.ToString(),
            properties = e.Properties.ToDictionary(p => p.Key, p => p.Value.ToString()),
        })
        .ToArray();
}
