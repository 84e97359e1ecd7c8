/*
 * Runs MQTT publish and subscribe against a real mosquitto process started by the MosquittoBroker
 * fixture on a free loopback port. MosquittoFact skips the test when no broker binary is found.
 * The main test builds a host with the publisher, a recording handler and the readiness gate,
 * publishes a retained message and waits for the handler to see it. A second test checks that an
 * invalid configuration registers a publisher that sends nothing, records a validation error and
 * adds no hosted services.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CalvoRia.SharedKernel.Infrastructure.Mqtt;
using CalvoRia.SharedKernel.Infrastructure.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvonex.GalviTia.Core.Hosting;

namespace SharedKernel.Tests;

/// <summary>Runs only where Debian's mosquitto broker is installed (.ci/run installs it).</summary>
public sealed class MosquittoFactAttribute : FactAttribute
{
    public MosquittoFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped instead of running it.
        if (MosquittoBroker.BinaryPath is null) Skip = "mosquitto is not installed";
    }
}

/// <summary>A mosquitto broker of the test's own on a free loopback port.</summary>
public sealed class MosquittoBroker : IDisposable
{
    /// <summary>
    /// Tries the fixed install paths first, then every PATH entry, and takes the first file that
    /// exists. The result is null when none is found.
    /// </summary>
    public static readonly string? BinaryPath = new[] { "/usr/sbin/mosquitto", "/usr/bin/mosquitto", "/usr/local/sbin/mosquitto" }
        .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(d => Path.Combine(d, "mosquitto")))
        .FirstOrDefault(File.Exists);

    private readonly Process? _process;

    public MosquittoBroker()
    {
        // With no binary there is no process, and Port stays 0.
        if (BinaryPath is null) return;
        // Binding to port 0 lets the OS pick a free port. The listener is stopped straight away so
        // mosquitto can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo(BinaryPath, $"-p {Port}") { RedirectStandardError = true, RedirectStandardOutput = true });
        // Polls every 50 ms until a TCP connect succeeds. Once the 10-second deadline passes, the
        // exception filter no longer matches and the SocketException escapes the constructor.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(50); }
        }
    }

    public int Port { get; }

    public void Dispose()
    {
        // The process is killed only if it is still running. It is disposed in either case.
        if (_process is { HasExited: false }) _process.Kill();
        _process?.Dispose();
    }
}

public sealed class MqttTests(MosquittoBroker broker) : IClassFixture<MosquittoBroker>
{
    [MosquittoFact]
    public async Task Published_message_reaches_the_handler_of_a_matching_topic_through_the_subscriber_service()
    {
        // A Guid segment makes the topic unique to this run, and the handler's "+" wildcard
        // matches that single level.
        var topic = $"calvoria/test/{Guid.NewGuid():N}/statements";
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Mqtt:Enabled"] = "true",
            ["Mqtt:BrokerHost"] = "127.0.0.1",
            ["Mqtt:BrokerPort"] = broker.Port.ToString(),
            ["Mqtt:ClientId"] = "kernel-tests-" + Guid.NewGuid().ToString("N"),
            // Retained, so the message is delivered whether the subscription lands before or after it.
            ["Mqtt:DefaultRetainMessages"] = "true",
            ["Mqtt:Topics:Statements"] = topic,
        }).Build();
        var handler = new RecordingHandler("calvoria/test/+/statements");
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSharedDataProtection(Directory.CreateTempSubdirectory("kernel-keys-").FullName);
        builder.Services.AddGalviTia(_ => { }); // its readiness gate opens once the host has started
        builder.Services.AddSingleton<IMqttMessageHandler>(handler);
        builder.Services.AddMqttPublisher(config);
        using var host = builder.Build();
        await host.StartAsync();
        var sp = host.Services;

        var publisher = sp.GetRequiredService<IMqttPublisher>();
        Assert.IsType<MqttPublisher>(publisher);
        await publisher.PublishAsync(topic, "{\"accountNumber\":\"000123\"}");

        // Waits up to 10 seconds for the handler. After that WaitAsync throws TimeoutException and
        // the test fails.
        var (receivedTopic, payload) = await handler.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(topic, receivedTopic);
        Assert.Equal("{\"accountNumber\":\"000123\"}", payload);
        Assert.True(publisher.IsConnected);
        Assert.True(sp.GetRequiredService<IMqttSubscriber>().IsConnected);

        // The handler ignores empty payloads, so this clearing publish is not recorded as a second
        // delivery.
        await publisher.PublishAsync(topic, string.Empty, 1, retain: true); // clears the retained message
        await host.StopAsync();
    }

    [Fact]
    public void Disabled_or_invalid_mqtt_settings_register_a_publisher_that_sends_nothing()
    {
        // Enabled is set but the broker host is empty, which the registration treats as invalid.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Mqtt:Enabled"] = "true",
            ["Mqtt:BrokerHost"] = "",
        }).Build();
        using var sp = new ServiceCollection().AddMqttPublisher(config).BuildServiceProvider();

        Assert.IsNotType<MqttPublisher>(sp.GetRequiredService<IMqttPublisher>());
        Assert.Contains("BrokerHost", sp.GetRequiredService<MqttPublisherExtensions.MqttStartupValidationError>().Message);
        Assert.Empty(sp.GetServices<IHostedService>());
    }

    private sealed class RecordingHandler(string pattern) : IMqttMessageHandler
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test code from running inline on
        /// whatever thread calls TrySetResult.
        /// </summary>
        public TaskCompletionSource<(string Topic, string Payload)> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string TopicPattern => pattern;

        public Task HandleAsync(string topic, string payload, CancellationToken cancellationToken)
        {
            // TrySetResult, not SetResult, so a repeated or retained delivery after the first does
            // not throw.
            if (payload.Length > 0) Received.TrySetResult((topic, payload));
            return Task.CompletedTask;
        }
    }
}
