using CalvoRia.WebApp.Components.Pages.Configuration;
using CalvoRia.WebApp.Components.Pages.Fiscalization;
using CalvoRia.WebApp.Services.Integrations;
using Telvonex.SagePastel.Bridge.Web.Components;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CalvoRia.WebApp.Components.Features.Integrations;

/// <summary>
/// The panels an integration's descriptor names for its overview, connection and settings tabs.
/// Each shows the integration's committed facts as its status provider reads them.
/// </summary>
public abstract class IntegrationPanel : ComponentBase
{
    /// <summary>
    /// Every registered status provider is injected; the panel uses the first one whose
    /// IntegrationId matches the descriptor.
    /// </summary>
    [Inject] private IEnumerable<IIntegrationStatusProvider> Providers { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private IIntegrationRegistry Registry { get; set; } = null!;

    [Parameter] public IntegrationDescriptor? Integration { get; set; }

    protected abstract string Heading { get; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "integration-panel");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Heading);
        builder.CloseElement();
        // With no Integration, or no provider for it, only the description (or the fallback text)
        // is shown and nothing is probed.
        var provider = Integration is null ? null : Providers.FirstOrDefault(p => p.IntegrationId == Integration.Id);
        if (provider is null)
        {
            builder.OpenElement(4, "p");
            builder.AddContent(5, Integration?.Description ?? "No integration selected.");
            builder.CloseElement();
        }
        else
        {
            // The probe runs on every render. Its only inputs are configuration, whether this is
            // the active ERP, and an empty health map.
            var probe = provider.Probe(new IntegrationProbeContext(Configuration, Registry.IsActiveErp(Integration!), new Dictionary<string, ComponentHealth>()));
            builder.OpenElement(6, "dl");
            foreach (var fact in probe.Facts)
            {
                builder.OpenElement(7, "dt");
                builder.AddContent(8, fact.Label);
                builder.CloseElement();
                builder.OpenElement(9, "dd");
                // Sequence 13 sits between 9 and 10. Each sequence number stays tied to its source
                // position, so adding this attribute only on some facts still diffs correctly.
                if (fact.Monospace) builder.AddAttribute(13, "class", "font-mono");
                builder.AddContent(10, fact.Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            // The off reason is shown only when the probe reports switched off and also supplies a
            // reason.
            if (probe.SwitchedOff && probe.OffReason is { } reason)
            {
                builder.OpenElement(11, "p");
                builder.AddContent(12, reason);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        // The region lets subclasses number their own frames from 0 without colliding with the
        // sequences above.
        builder.OpenRegion(14);
        BuildPage(builder);
        builder.CloseRegion();
    }

    /// <summary>The page this panel hosts below the facts (the tab the legacy URL redirects to).</summary>
    protected virtual void BuildPage(RenderTreeBuilder builder) { }

    /// <summary>
    /// The hosted page is opened with no parameters.
    /// </summary>
    protected static void Host<TPage>(RenderTreeBuilder builder) where TPage : IComponent
    {
        builder.OpenComponent<TPage>(0);
        builder.CloseComponent();
    }
}

/// <summary>
/// Panels that don't override BuildPage show only the heading and the facts.
/// </summary>
public sealed class ErpConnectionPanel : IntegrationPanel { protected override string Heading => "ERP connection"; }
public sealed class ErpSettingsPanel : IntegrationPanel
{
    protected override string Heading => "ERP settings";
    protected override void BuildPage(RenderTreeBuilder builder) => Host<ErpConfiguration>(builder);
}

public sealed class SageConnectionPanel : IntegrationPanel
{
    protected override string Heading => "Sage Pastel Bridge";

    /// <summary>The bridge status page is registered on Windows only (SyncWebApp), so it is hosted there only.</summary>
    protected override void BuildPage(RenderTreeBuilder builder)
    {
        // On other platforms this panel shows only the heading and the facts.
        if (!OperatingSystem.IsWindows()) return;
        builder.OpenComponent<SageBridgeStatusPage>(0);
        builder.AddComponentParameter(1, nameof(SageBridgeStatusPage.Embedded), true);
        builder.CloseComponent();
    }
}

public sealed class SoltevikConnectionPanel : IntegrationPanel { protected override string Heading => "Soltevik connection"; }
public sealed class SoltevikSettingsPanel : IntegrationPanel
{
    protected override string Heading => "Soltevik settings";
    protected override void BuildPage(RenderTreeBuilder builder) => Host<DistributionConfiguration>(builder);
}

public sealed class TelvonexConnectPlannedPanel : IntegrationPanel { protected override string Heading => "Planned flows"; }
public sealed class EInvoicingSupplyPanel : IntegrationPanel { protected override string Heading => "E-invoicing supply"; }
public sealed class EInvoicingLinkPanel : IntegrationPanel
{
    protected override string Heading => "E-invoicing link";
    protected override void BuildPage(RenderTreeBuilder builder) => Host<EInvoicingConfiguration>(builder);
}

public sealed class FdmsDevicePanel : IntegrationPanel
{
    protected override string Heading => "Fiscal device";
    protected override void BuildPage(RenderTreeBuilder builder) => Host<FdmsDevice>(builder);
}

public sealed class FdmsConnectionPanel : IntegrationPanel { protected override string Heading => "FDMS connection"; }
public sealed class FdmsSettingsPanel : IntegrationPanel
{
    protected override string Heading => "FDMS settings";
    protected override void BuildPage(RenderTreeBuilder builder) => Host<FdmsConfiguration>(builder);
}
