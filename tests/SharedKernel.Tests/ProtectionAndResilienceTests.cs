/*
 * Covers four shared-kernel pieces with no outside services. Secret protection round-trips through
 * a key ring kept in a given folder. A Serilog destructuring policy masks secret properties when
 * objects are logged. ErpProviderHold keeps a failure's start time while extending its end, driven
 * by a hand-set TimeProvider. ServiceHealthTracker opens a per-service circuit at its failure
 * threshold.
 */
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Errors;
using CalvoRia.SharedKernel.Infrastructure.Logging;
using CalvoRia.SharedKernel.Infrastructure.Security;
using CalvoRia.SharedKernel.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace SharedKernel.Tests;

public class ProtectionAndResilienceTests
{
    [Fact]
    public void Secret_protection_round_trips_with_keys_kept_in_the_key_folder()
    {
        var keys = Directory.CreateTempSubdirectory("kernel-keys-").FullName;
        using var sp = new ServiceCollection().AddLogging().AddSharedDataProtection(keys).BuildServiceProvider();
        var protection = sp.GetRequiredService<ISecretProtectionService>();

        var cipher = protection.Protect("mqtt-password");
        Assert.NotEqual("mqtt-password", cipher);
        Assert.Equal("mqtt-password", protection.Unprotect(cipher));
        // The key ring is persisted as XML files in the folder passed to AddSharedDataProtection.
        Assert.NotEmpty(Directory.GetFiles(keys, "*.xml"));
        // For input that was never protected, TryUnprotect returns false and hands back the input
        // unchanged.
        Assert.False(protection.TryUnprotect("not-protected", out var plain));
        Assert.Equal("not-protected", plain);
    }

    [Fact]
    public void Logged_objects_have_their_secret_properties_redacted()
    {
        var sink = new CollectingSink();
        using (var logger = new LoggerConfiguration().Destructure.With(new SensitiveDataDestructuringPolicy()).WriteTo.Sink(sink).CreateLogger())
        {
            // The "@" makes Serilog destructure the record, so the policy sees each property.
            // Password and AccessToken must come out masked, while Host and Topics are kept.
            logger.Information("Connecting {@Settings}", new BrokerLogin("broker.local", "hunter2", "tok-1", ["a/#", "b/#"]));
        }

        var evt = Assert.Single(sink.Events);
        var rendered = evt.RenderMessage();
        Assert.DoesNotContain("hunter2", rendered);
        Assert.DoesNotContain("tok-1", rendered);
        Assert.Contains("***REDACTED***", rendered);
        Assert.Contains("broker.local", rendered);
        Assert.Contains("a/#", rendered);
    }

    [Fact]
    public void Erp_provider_hold_keeps_its_start_for_the_same_failure_and_lapses_after_its_lifetime()
    {
        var time = new ManualTime { Now = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero) };
        var hold = new ErpProviderHold(time);

        // Same failure twice, 90 s apart. Starting at 10:00:00, Since stays 10:00:00 and Until
        // becomes 10:01:30 plus 2 minutes, which is 10:03:30.
        hold.Hold("Dalrofen", "Schema behind.", "calvoria-config migrate");
        time.Now = time.Now.AddSeconds(90);
        hold.Hold("Dalrofen", "Schema behind.", "calvoria-config migrate");
        var current = hold.Current!;
        Assert.Equal(time.Now.AddSeconds(-90), current.Since);
        Assert.Equal(time.Now.AddMinutes(2), current.Until);

        var thrown = new ErpProviderHeldException(current, new InvalidOperationException("inner"));
        Assert.Same(current, thrown.Hold);
        // The exception message carries the third argument given to Hold, after "Fix: ".
        Assert.Contains("Fix: calvoria-config migrate", thrown.Message);

        // At exactly Until the hold has lapsed, so the end is exclusive.
        time.Now = current.Until;
        Assert.Null(hold.Current);
    }

    [Fact]
    public void Health_tracker_opens_the_circuit_at_the_threshold_and_closes_it_on_success()
    {
        // With a threshold of 2, one failure keeps the circuit closed and the second opens it.
        // Each service name is tracked separately, and a success closes the circuit again.
        var tracker = new ServiceHealthTracker(threshold: 2, cooldownSeconds: 300);
        tracker.RecordFailure("soltevik");
        Assert.False(tracker.IsCircuitOpen("soltevik"));
        tracker.RecordFailure("soltevik");
        Assert.True(tracker.IsCircuitOpen("soltevik"));
        Assert.False(tracker.IsCircuitOpen("erp"));
        tracker.RecordSuccess("soltevik");
        Assert.False(tracker.IsCircuitOpen("soltevik"));

        // With no cooldown, an opened circuit has already expired when it is checked.
        var cooled = new ServiceHealthTracker(threshold: 1, cooldownSeconds: 0);
        cooled.RecordFailure("soltevik");
        Assert.False(cooled.IsCircuitOpen("soltevik"));
    }

    private sealed record BrokerLogin(string Host, string Password, string AccessToken, List<string> Topics);

    private sealed class CollectingSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = [];
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
