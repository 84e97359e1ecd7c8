/*
 * Renders an info alert saying a feature's page is switched off, with wording picked by how that
 * feature resolves against the install's current facts. Each time parameters are set, the facts
 * are fetched from the injected service, resolved, and stored in a field. BuildRenderTree then
 * passes RenderNotice as the alert's child content. RenderNotice reads the stored resolution to
 * choose one of four messages and ends with a link to the feature's Href.
 */
using System.Linq;

using Telvonex.Axiom.Components.Feedback;
using CalvoRia.WebApp.Services.Features;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CalvoRia.WebApp.Components.Features.FeatureSwitches;

public class FeatureOffNotice : ComponentBase
{
    /// <summary>
    /// Render code reads Name, Id and Href from this with no null checks, so it has to be supplied.
    /// </summary>
    [Parameter] [EditorRequired] public FeatureDescriptor Feature { get; set; }

    [Inject] private FeatureService Features { get; set; }

    /// <summary>
    /// Null until resolution succeeds, or after it throws; the notice then shows the generic
    /// default message with a "Turn on" link.
    /// </summary>
    private FeatureResolution? _resolution;

    protected override async Task OnParametersSetAsync()
    {
        // Never fail a disabled page over its own context
        try
        {
            var feature = Feature;
            FeatureFacts facts = await Features.GetFactsAsync();
            _resolution = FeatureAvailability.Resolve(feature, facts);
        }
        catch
        {
            // Any exception, including one from fetching facts, is swallowed so the notice still
            // renders, only with the generic wording.
            _resolution = null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Alert>(0);
        builder.AddComponentParameter(1, "Variant", Alert.AlertVariant.Info);
        builder.AddComponentParameter(2, "Title", Feature.Name + " is off");
        // The cast turns the method group into the content delegate; RenderNotice's sequence
        // numbers start at 4 but belong to that separate fragment.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderNotice);
        builder.CloseComponent();
    }

    private void RenderNotice(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "data-testid", "feature-off-notice");
        builder.AddAttribute(6, "data-feature", Feature.Id);
        // Carries the enum name, e.g. "MissingNeeds"; when resolution is null the attribute value
        // is null.
        builder.AddAttribute(7, "data-state", _resolution?.State.ToString());

        switch (_resolution?.State)
        {
            case FeatureState.Available:
                builder.OpenElement(8, "span");
                builder.AddContent(9, "This page belongs to ");
                builder.AddContent(10, Feature.Name);
                builder.AddContent(11, ", which is off on this install. Everything it needs is here, so it can be turned on:");
                builder.CloseElement();
                break;

            case FeatureState.MissingNeeds:
                var missing = _resolution.MissingRequired;
                builder.OpenElement(12, "span");
                builder.AddMarkupContent(13, "\r\n                    This page belongs to ");
                builder.AddContent(14, Feature.Name);
                builder.AddMarkupContent(15, ", which is off on this install and is missing\r\n                    ");
                // Two missing capabilities render as "a and b"; null notes are dropped before
                // joining with "; ", so if every note is null the parentheses are empty.
                builder.AddContent(16, string.Join(" and ", missing.Select(n => CapabilityText.Lower(n.Need.Capability))));
                builder.AddMarkupContent(17, "\r\n                    (");
                builder.AddContent(18, string.Join("; ", missing.Select(n => n.Note).Where(n => n != null)));
                builder.AddMarkupContent(19, ").\r\n                ");
                builder.CloseElement();
                break;

            case FeatureState.OnAfterRestart:
                builder.OpenElement(20, "span");
                builder.AddContent(21, Feature.Name);
                builder.AddContent(22, " has been turned on and starts when the Telvonex Sync service restarts.");
                builder.CloseElement();
                break;

            default:
                builder.OpenElement(23, "span");
                builder.AddContent(24, "This page belongs to ");
                builder.AddContent(25, Feature.Name);
                builder.AddContent(26, ", which is off on this install.");
                builder.CloseElement();
                break;
        }

        builder.OpenElement(27, "a");
        builder.AddAttribute(28, "class", "font-medium underline");
        builder.AddAttribute(29, "href", Feature.Href);
        // Only MissingNeeds gets "See what it needs"; every other state, including a null
        // resolution, offers "Turn on" plus the name.
        builder.AddContent(30, _resolution?.State == FeatureState.MissingNeeds ? "See what it needs" : "Turn on " + Feature.Name);
        builder.AddContent(31, " under ");
        builder.AddContent(32, "Automations");
        builder.CloseElement();
        builder.AddMarkupContent(33, ".\r\n    ");
        // Closes the outer span opened at the start of the method.
        builder.CloseElement();
    }
}
