using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CalvoRia.SharedKernel.Infrastructure.Mqtt;

/// <summary>
/// Extension methods for registering MQTT publisher in the dependency injection container.
/// </summary>
public static class MqttPublisherExtensions
{
    /// <summary>
    /// Adds MQTT publisher and subscriber services to the service collection with settings from configuration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="configSectionName">Configuration section name (default: "Mqtt").</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddMqttPublisher(
        this IServiceCollection services,
        IConfiguration configuration,
        string configSectionName = "Mqtt")
    {
        var mqttSection = configuration.GetSection(configSectionName);

        services.Configure<MqttSettings>(opts =>
        {
            // Binding runs when the options are first resolved, using the same section that was
            // read eagerly below.
            mqttSection.Bind(opts);
        });

        // Validate settings eagerly at startup
        var settings = mqttSection.Get<MqttSettings>() ?? new MqttSettings();

        // Enabled is read once, when services are registered. The implementation chosen here stays
        // fixed even if configuration changes later. A missing section gives default settings,
        // which leaves Enabled false.
        if (settings.Enabled)
        {
            try
            {
                // A validation failure registers the no-op publisher instead of stopping startup.
                // In that case the subscriber and its hosted service are not registered.
                settings.Validate();
                services.AddSingleton<IMqttPublisher, MqttPublisher>();
                services.AddSingleton<IMqttSubscriber, MqttSubscriber>();
                services.AddHostedService<MqttSubscriberService>();
            }
            catch (InvalidOperationException ex)
            {
                // No-op registered if enabled but misconfigured
                services.AddSingleton<IMqttPublisher, NoOpMqttPublisher>();
                // This singleton is registered only when MQTT is enabled but invalid, so other
                // code can detect misconfiguration by resolving it.
                services.AddSingleton<MqttStartupValidationError>(new MqttStartupValidationError(ex.Message));
            }
        }
        else
        {
            // Register a no-op publisher when MQTT is disabled
            services.AddSingleton<IMqttPublisher, NoOpMqttPublisher>();
        }

        return services;
    }

    /// <summary>
    /// Represents a validation error that occurred during MQTT startup configuration.
    /// </summary>
    public sealed record MqttStartupValidationError(string Message);

    /// <summary>
    /// No-op MQTT publisher for when MQTT is not enabled.
    /// </summary>
    private sealed class NoOpMqttPublisher : IMqttPublisher, IDisposable
    {
        /// <summary>
        /// This is always false. Publishes complete at once without sending anything.
        /// </summary>
        public bool IsConnected => false;

        public Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public Task PublishAsync(string topic, string payload, int qos, bool retain, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // No-op
        }
    }
}
