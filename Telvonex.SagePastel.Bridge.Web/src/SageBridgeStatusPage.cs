using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.ConfigTool.Wizard;
using Telvonex.SagePastel.Bridge.Contracts.Models;
using Telvonex.SagePastel.Bridge.Host.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.SagePastel.Bridge.Web
{
    /// <summary>
    /// One secret of the bridge's configuration: its name, a label for the
    /// operator and whether it is missing, plain text, encrypted or
    /// undecryptable. The value itself is not kept.
    /// </summary>
    public sealed record SecretField(string Name, string Label, SecretState State);

    /// <summary>
    /// What the configuration file says: where it is, whether it binds and
    /// validates, and the secrets it holds. Secret <i>values</i> never appear
    /// here — only <see cref="SecretState"/>.
    /// </summary>
    public sealed record BridgeConfigReading(
        ConfigLocation Location,
        BridgeConfig? Config,
        string? ReadError,
        IReadOnlyList<string> ValidationErrors,
        IReadOnlyList<SecretField> Secrets);

    /// <summary>
    /// Asked of the running bridge, over its own local API.
    /// <see cref="Health"/> and <see cref="Version"/> may be null alone: the
    /// two endpoints are asked separately and fail independently.
    /// </summary>
    public sealed record BridgeLiveStatus(HealthResponse? Health, string? HealthError, VersionResponse? Version, bool VersionUnauthorized, string? VersionError);

    /// <summary>
    /// The full snapshot behind one diagnostics report. Live is null whenever the bridge was not
    /// asked, and SyncBridgeUrl is null outside the combined host.
    /// </summary>
    public sealed record SageBridgeCapture(
        DateTime TakenLocal,
        BridgeServiceState Service,
        BridgeConfigReading ConfigReading,
        BridgeLiveStatus? Live,
        string? SyncBridgeUrl);

    /// <summary>
    /// Host-supplied settings for locating the bridge's config and its URL.
    /// </summary>
    public sealed class SageBridgeStatusOptions
    {
        /// <summary>
        /// Path of the bridge's own configuration file, supplied by the host's
        /// entry point. Null/empty leaves the choice to the config locator.
        /// </summary>
        public string? ConfigPath { get; set; }

        /// <summary>
        /// Supplies the bridge's base URL when the page is hosted in the same
        /// process as the bridge. Supplied by the host's entry point; null
        /// outside that combined host.
        /// </summary>
        public Func<string?>? HostBridgeUrl { get; set; }
    }

    /// <summary>
    /// Captures the bridge's state for a support diagnostics report: the
    /// configuration file, the Windows service and, only while the service
    /// is running, the bridge's live health and version answers.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class SageBridgeStatusService(SageBridgeStatusOptions options, IServiceProvider services)
    {
        private readonly SageBridgeStatusOptions _options = options;
        private readonly IServiceProvider _services = services;

        /// <summary>
        /// Applies to each live call separately, so a capture can wait up to about 20 seconds for
        /// the two answers.
        /// </summary>
        private static readonly TimeSpan LiveTimeout = TimeSpan.FromSeconds(10);

        public async Task<SageBridgeCapture> CaptureAsync(CancellationToken ct = default)
        {
            var reading = ReadConfig(this._options.ConfigPath);
            var service = ReadService();

            var client = this._services.GetService<IPastelBridgeClient>();
            // Live answers are only asked for when a client is registered and the service reports
            // Running; in every other state the bridge is not queried and Live stays null.
            BridgeLiveStatus? live = client is null || service != BridgeServiceState.Running
                ? null
                : await ReadLiveAsync(client, ct);

            string? bridgeUrl = null;
            // The URL delegate comes from the host; any exception it throws is dropped so the rest
            // of the snapshot is still returned, with the URL left null.
            try { bridgeUrl = this._options.HostBridgeUrl?.Invoke(); } catch { }

            // The timestamp is local time, taken after the live calls have finished.
            return new SageBridgeCapture(DateTime.Now, service, reading, live, bridgeUrl);
        }

        internal static BridgeConfigReading ReadConfig(string? explicitPath)
        {
            var location = BridgeConfigLocator.Resolve(explicitPath);
            // A missing file is not an error: the reading carries only the location, with no
            // config, no read error and empty lists.
            if (!location.Exists)
                return new BridgeConfigReading(location, null, null, Array.Empty<string>(), Array.Empty<SecretField>());

            try
            {
                var configuration = new ConfigurationBuilder()
                    .AddJsonFile(location.Path, optional: false)
                    .Build();

                var config = new BridgeConfig();
                configuration.Bind(config);

                // Validation errors are collected after a successful bind; a config with errors is
                // still returned so its secrets can be shown alongside them.
                var errors = config.Validate().ToList();
                return new BridgeConfigReading(location, config, null, errors, Secrets(config));
            }
            catch (Exception ex)
            {
                // Any failure to read, parse or bind the JSON ends up here as a message only;
                // validation and secrets are then not reported, since there is no bound config to
                // inspect.
                return new BridgeConfigReading(location, null, ex.Message, Array.Empty<string>(), Array.Empty<SecretField>());
            }
        }

        /// <summary>
        /// Names only, each with whether a value is present and whether it is
        /// held encrypted. The value itself is not decrypted here:
        /// <see cref="DpapiSecret.IsWrapped"/> and
        /// <see cref="DpapiSecret.IsUnusablePlaceholder"/> inspect the stored
        /// string.
        /// </summary>
        internal static IReadOnlyList<SecretField> Secrets(BridgeConfig config) =>
        [
            new("SharedSecret", "The shared secret", StateOf(config.Listen.SharedSecret)),
            new("SdkLicenceKey1", "Sage SDK licence key 1", StateOf(config.Pastel.SdkLicenceKey1)),
            new("SdkLicenceKey2", "Sage SDK licence key 2", StateOf(config.Pastel.SdkLicenceKey2)),
            new("EvolutionPassword", "The Evolution agent password", StateOf(config.Pastel.EvolutionPassword)),
            .. config.Pastel.IntegratedSecurity
                ? Array.Empty<SecretField>()
                : new[] { new SecretField("SqlPassword", "The SQL password", StateOf(config.Pastel.SqlPassword)) },
        ];

        internal static SecretState StateOf(string? value)
        {
            // Null and empty both count as missing. A value that is not wrapped is reported as
            // plain text whatever it holds.
            if (string.IsNullOrEmpty(value))
                return SecretState.Missing;
            if (!DpapiSecret.IsWrapped(value))
                return SecretState.PlainText;
            // A wrapped value can still be an unusable placeholder, which is reported as
            // undecryptable rather than encrypted.
            return DpapiSecret.IsUnusablePlaceholder(value)
                ? SecretState.Undecryptable
                : SecretState.Encrypted;
        }

        /// <summary>
        /// Only the service named exactly "TelvonexPastelBridge" is consulted. A
        /// missing service is reported as not installed, any other failure to
        /// query it as unknown.
        /// </summary>
        private static BridgeServiceState ReadService()
        {
            try
            {
                using var controller = new ServiceController("TelvonexPastelBridge");
                return controller.Status switch
                {
                    ServiceControllerStatus.Running => BridgeServiceState.Running,
                    ServiceControllerStatus.Stopped => BridgeServiceState.Stopped,
                    ServiceControllerStatus.StartPending => BridgeServiceState.Starting,
                    ServiceControllerStatus.StopPending => BridgeServiceState.Stopping,
                    _ => BridgeServiceState.Other
                };
            }
            catch (InvalidOperationException)
            {
                return BridgeServiceState.NotInstalled;
            }
            catch
            {
                return BridgeServiceState.Unknown;
            }
        }

        /// <summary>
        /// Asks both endpoints separately, each with its own timeout: they
        /// fail independently and each can tell a different story.
        /// </summary>
        private static async Task<BridgeLiveStatus> ReadLiveAsync(IPastelBridgeClient client, CancellationToken ct)
        {
            HealthResponse? health = null;
            string? healthError = null;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Each call gets its own linked source, so a slow health call cannot eat into the
                // version call's 10 seconds, and the caller's token still cancels both.
                cts.CancelAfter(LiveTimeout);
                try
                {
                    var result = await client.GetHealthAsync(cts.Token);
                    if (result.IsError) healthError = result.FirstError.Description;
                    else health = result.Value;
                }
                catch (Exception ex) { healthError = ex is OperationCanceledException ? "no answer within 10 seconds" : ex.Message; }
            }

            VersionResponse? version = null;
            var unauthorized = false;
            string? versionError = null;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(LiveTimeout);
                try
                {
                    var result = await client.GetVersionAsync(cts.Token);
                    if (result.IsError)
                    {
                        // An unauthorized version answer is kept as a flag rather than an error
                        // text, so the report can tell a shared-secret mismatch apart from a
                        // failed call.
                        if (result.FirstError.Code == "Sage.Unauthorized")
                            unauthorized = true;
                        else versionError = result.FirstError.Description;
                    }
                    else version = result.Value;
                }
                catch (Exception ex) { versionError = ex is OperationCanceledException ? "no answer within 10 seconds" : ex.Message; }
            }


            return new BridgeLiveStatus(health, healthError, version, unauthorized, versionError);
        }
    }

    public static class SageBridgeStatusServiceCollectionExtensions
    {
        [SupportedOSPlatform("windows")]
        public static IServiceCollection AddSageBridgeStatusPage(this IServiceCollection services, Action<SageBridgeStatusOptions>? configure = null)
        {
            // Options are built once at registration, and the delegate runs then, not per request;
            // the same instance is shared by the singleton service.
            var options = new SageBridgeStatusOptions();
            configure?.Invoke(options);

            services.AddSingleton(options);
            services.AddSingleton<SageBridgeStatusService>();
            return services;
        }
    }
}
