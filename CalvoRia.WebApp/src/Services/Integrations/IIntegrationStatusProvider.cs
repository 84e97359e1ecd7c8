using CalvoRia.ErpPlugin.Dalrofen;
using CalvoRia.ErpPlugin.Sage.Configuration;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Services.Monitoring.Models;
namespace CalvoRia.WebApp.Services.Integrations;
/// <summary>
/// The health checks the built-in integrations answer to, named once so the
/// descriptors and the probes that read them cannot drift apart.
/// </summary>
internal static class IntegrationHealthChecks
{
    /// <summary>
    /// Descriptors list these names under HealthChecks, and providers pass the same names to Check.
    /// </summary>
    public const string Soltevik = "soltevik-api";
    public const string Erp = "erp-provider";
    public const string Fdms = "fdms-config";

    /// <summary>Folds a generic health check into the probe's own health and commentary.</summary>
    public static IntegrationProbe WithHealth(this IntegrationProbe probe, ComponentHealth? check)
        => check is null
            ? probe
            : probe with { Health = check.Status, HealthDescription = check.Description ?? check.Exception };

    /// <summary>The value at a key, or <paramref name="fallback"/> when nothing resolves it.</summary>
    public static string ValueOr(this IConfiguration configuration, string key, string fallback = "Not configured")
        => configuration[key] is { Length: > 0 } value ? value : fallback;
}
/// <summary>
/// Soltevik's operational facts. Its liveness is the registered generic health
/// check's call, relayed through <see cref="IntegrationProbeContext.Check"/>; only
/// committed settings are read here, never the Settings form's unsaved state.
/// </summary>
internal sealed class SoltevikStatusProvider : IIntegrationStatusProvider
{
    /// <summary>
    /// This must equal the Soltevik descriptor's Id.
    /// </summary>
    public string IntegrationId => "soltevik";

    public IntegrationProbe Probe(IntegrationProbeContext context)
    {
        // ValueOr treats a missing or empty value as unset, but a whitespace value counts as set.
        // An unset short code reads "Fetched from Soltevik on startup".
        var probe = new IntegrationProbe
        {
            Facts =
            [
                new(
                    "API URL",
                    context.Configuration.ValueOr(SoltevikConfigurationKeys.GetFullKey("ApiUrl")),
                    Monospace: true),
                // The short code is resolved from Soltevik's tenant endpoint at
                // startup.
                new("Service provider", context.Configuration.ValueOr(
                    SoltevikConfigurationKeys.GetFullKey("ServiceProviderShortCode"),
                    "Fetched from Soltevik on startup")),
            ],
        };

        return probe.WithHealth(context.Check(IntegrationHealthChecks.Soltevik));
    }
}
/// <summary>
/// An ERP integration's operational facts: its connection endpoint, whose health
/// is asked of the running deployment's own <c>erp-provider</c> check.
/// </summary>
internal sealed class ErpStatusProvider(
    string integrationId,
    string urlLabel,
    string urlKey)
    : IIntegrationStatusProvider
{
    /// <summary>
    /// The ids passed here must match the Dalrofen and Sage Pastel descriptor Ids.
    /// </summary>
    public static ErpStatusProvider Dalrofen() => new(
        "dalrofen",
        "gRPC service",
        DalrofenConfigurationKeys.GetFullKey("GrpcServiceUrl"));

    public static ErpStatusProvider Sage() => new(
        "sage-pastel",
        "Bridge",
        SageConfigurationKeys.GetFullKey("BridgeUrl"));

    public string IntegrationId { get; } = integrationId;

    public IntegrationProbe Probe(IntegrationProbeContext context)
    {
        // An unset URL reads "Not set — the default applies", not the usual "Not configured".
        var probe = new IntegrationProbe
        {
            Facts =
            [
                new(urlLabel, context.Configuration.ValueOr(urlKey, "Not set — the default applies"), Monospace: true),
            ],
        };

        // The probe belongs to whichever provider runs, and there is always
        // exactly one, so a stopped deployment must not read its neighbour's
        // check: the card's offline treatment carries the connection's state.
        return context.IsRunningErp
            ? probe.WithHealth(context.Check(IntegrationHealthChecks.Erp))
            : probe;
    }
}
/// <summary>
/// FDMS's operational facts; the health check is asked only when the
/// deployment fiscalises at all.
/// </summary>
internal sealed class FdmsStatusProvider : IIntegrationStatusProvider
{
    public string IntegrationId => "zimra-fdms";

    public IntegrationProbe Probe(IntegrationProbeContext context)
    {
        // GetValue<bool> yields false for a missing key, so an absent IsEnabled shows the card as
        // switched off.
        var configuration = context.Configuration;

        // Committed settings only, never the Settings form's unsaved buffer.
        var enabled = configuration.GetValue<bool>(FdmsConfigurationKeys.GetFullKey("IsEnabled"));

        var probe = new IntegrationProbe
        {
            SwitchedOff = !enabled,
            OffReason = "Fiscalisation is off. Turn on Fiscal compliance under Automations to fiscalise receipts.",
            Facts =
            [
                new(
                    "Device ID",
                    configuration.ValueOr(FdmsConfigurationKeys.GetFullKey("DeviceId"))),
                new(
                    "Environment",
                    configuration.ValueOr(FdmsConfigurationKeys.GetFullKey("Environment"), "Production")),
            ],
        };

        // While it is switched off, no health is attached.
        return enabled
            ? probe.WithHealth(context.Check(IntegrationHealthChecks.Fdms))
            : probe;
    }
}
/// <summary>
/// The e-invoicing integration's link to its counters: no liveness check of its
/// own, so the connection is read from the credentials Link stores.
/// </summary>
internal sealed class EInvoicingStatusProvider : IIntegrationStatusProvider
{
    public string IntegrationId => "e-invoicing";

    public IntegrationProbe Probe(IntegrationProbeContext context)
    {
        var configuration = context.Configuration;

        // A blank or whitespace token counts as unlinked. This provider never asks a health check.
        var linked = !string.IsNullOrWhiteSpace(configuration["EInvoicing:ApiToken"]);

        return new IntegrationProbe
        {
            SwitchedOff = !linked,
            OffReason = "Link a council to turn it on.",
            ConnectedLabel = "Linked",
            Facts =
            [
                new("Company", configuration.ValueOr("EInvoicing:CompanyName", "Not linked")),
            ],
        };
    }
}
