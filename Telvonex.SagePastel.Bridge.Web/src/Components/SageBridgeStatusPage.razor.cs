/*
 * Displays the local bridge service's status as a Blazor component. After the first render it
 * fetches a status capture from the injected status service and builds a verdict from it. Both are
 * kept in fields for the markup to read. Static helpers turn service, secret and currency enums
 * into badge variants and labels. Other helpers build render fragments for yes/no values and for
 * routing values that can differ per currency.
 */
using System.Runtime.Versioning;
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.SagePastel.Bridge.Host.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using static Telvonex.Axiom.Components.Feedback.Alert;
using static Telvonex.Axiom.Components.Layout.Badge;

namespace Telvonex.SagePastel.Bridge.Web.Components;

/// <summary>
/// Sage Pastel bridge status: the read-only view of the local bridge service — its state, the
/// configuration it is running and how receipts are routed into Sage.
/// <para>
/// Renders its own page header by default. When hosted as a tab it sets <see cref="Embedded"/>,
/// which drops the duplicate header and shows a compact "service" toolbar instead.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public partial class SageBridgeStatusPage : ComponentBase
{
    /// <summary>The tab this page lives in, inside the hub's deep-link scheme.</summary>
    public const string Route = "/integrations/sage-pastel?tab=connection";

    /// <summary>
    /// Both stay null until the first refresh completes, so the initial render has no capture or
    /// verdict to show.
    /// </summary>
    private SageBridgeCapture? _capture;
    private BridgeVerdict? _verdict;
    private bool _loading;
    private int _activeTab;

    [Inject] private SageBridgeStatusService StatusService { get; set; } = default!;

    /// <summary>When set, the page has no title block of its own and shows a compact toolbar.</summary>
    [Parameter] public bool Embedded { get; set; }

    /// <summary>
    /// The status is fetched here on the first render, so the page renders once before any status
    /// exists. The explicit StateHasChanged after the await is needed because Blazor does not
    /// re-render after OnAfterRenderAsync on its own; without it, the results would not appear
    /// until something else triggered a render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await RefreshAsync();
            StateHasChanged();
        }
    }

    private async Task RefreshAsync()
    {
        // Setting the flag and rendering before the await lets the loading state show while the
        // capture runs.
        _loading = true;
        StateHasChanged();
        try
        {
            // Task.Run starts the capture on a thread-pool thread rather than on the renderer's
            // synchronization context.
            _capture = await Task.Run(() => StatusService.CaptureAsync());
            // The verdict is rebuilt from the fresh capture each time, so both fields always
            // describe the same snapshot.
            _verdict = SageBridgeVerdict.Build(_capture);
        }
        finally
        {
            // The finally block clears the flag even if the capture or Build throws, and the
            // exception still propagates. This method does not re-render after clearing it, so the
            // caller's StateHasChanged is what shows the cleared state.
            _loading = false;
        }
    }

    // --- formatting helpers ---

    private static AlertVariant VerdictVariant(BridgeVerdict v)
        => v.AllWell ? AlertVariant.Success : v.HasProblem ? AlertVariant.Danger : AlertVariant.Warning;

    /// <summary>
    /// Any state not named in an arm falls through to Danger. That includes NotInstalled, which has
    /// its own label below but no arm here.
    /// </summary>
    private static BadgeVariant ServiceVariant(BridgeServiceState s) => s switch
    {
        BridgeServiceState.Running => BadgeVariant.Success,
        BridgeServiceState.Starting or BridgeServiceState.Stopping => BadgeVariant.Warning,
        BridgeServiceState.Other or BridgeServiceState.Unknown => BadgeVariant.Default,
        _ => BadgeVariant.Danger,
    };

    /// <summary>
    /// Other states show as their enum name in lower case, so Running becomes "running".
    /// </summary>
    private static string ServiceLabel(BridgeServiceState s) => s switch
    {
        BridgeServiceState.NotInstalled => "not installed",
        BridgeServiceState.Unknown => "cannot tell",
        _ => s.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Any state other than the three named ones, such as an unset secret, gets the neutral Default
    /// badge.
    /// </summary>
    private static BadgeVariant SecretVariant(SecretState s) => s switch
    {
        SecretState.Encrypted => BadgeVariant.Success,
        SecretState.PlainText => BadgeVariant.Warning,
        SecretState.Undecryptable => BadgeVariant.Danger,
        _ => BadgeVariant.Default,
    };

    private static string SecretLabel(SecretState s) => s switch
    {
        SecretState.Encrypted => "encrypted",
        SecretState.PlainText => "plain text",
        SecretState.Undecryptable => "cannot decrypt",
        _ => "not set",
    };

    /// <summary>
    /// Unmatched modes fall back to "Not set", in line with the secret label's default.
    /// </summary>
    private static string CurrencyModeLabel(CurrencyMode m) => m switch
    {
        CurrencyMode.SingleCurrency => "One currency",
        CurrencyMode.MultiCurrencyModule => "Multi-currency module (one database)",
        CurrencyMode.DatabasePerCurrency => "One database per currency",
        _ => "Not set",
    };

    /// <summary>
    /// There are three outcomes: true gives a green "yes" badge, false gives a red "no" badge, and
    /// null gives a muted em dash.
    /// </summary>
    private static RenderFragment YesNo(bool? value)
    {
        if (value is true)
        {
            return (RenderTreeBuilder builder) =>
            {
                builder.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(0);
                builder.AddComponentParameter(1, nameof(Telvonex.Axiom.Components.Layout.Badge.Size), Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Xs);
                builder.AddComponentParameter(2, nameof(Telvonex.Axiom.Components.Layout.Badge.Variant), Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success);
                // ChildContent is supplied as a nested fragment that holds just the word. Each
                // branch builds its own fragment with fixed sequence numbers.
                builder.AddAttribute(3, nameof(Telvonex.Axiom.Components.Layout.Badge.ChildContent), (RenderFragment)(content => { content.AddContent(0, "yes"); }));
                builder.CloseComponent();
            };
        }

        if (value is false)
        {
            return (RenderTreeBuilder builder) =>
            {
                builder.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(0);
                builder.AddComponentParameter(1, nameof(Telvonex.Axiom.Components.Layout.Badge.Size), Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Xs);
                builder.AddComponentParameter(2, nameof(Telvonex.Axiom.Components.Layout.Badge.Variant), Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger);
                builder.AddAttribute(3, nameof(Telvonex.Axiom.Components.Layout.Badge.ChildContent), (RenderFragment)(content => { content.AddContent(0, "no"); }));
                builder.CloseComponent();
            };
        }

        return (RenderTreeBuilder builder) =>
        {
            builder.AddMarkupContent(0, "<span class=\"text-text-muted\">—</span>");
        };
    }

    /// <summary>An em-dash for an empty value.</summary>
    private static string Blank(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!;

    /// <summary>
    /// A routing value that can resolve per currency: shows the per-currency map when set,
    /// otherwise the single value, or the default when neither is set.
    /// </summary>
    private static RenderFragment PerCurrency(string? single, Dictionary<string, string> perCurrency, string fallback)
    {
        // A non-empty map wins even when a single value is also set. The single value is then not
        // shown at all.
        if (perCurrency.Count > 0)
        {
            return (RenderTreeBuilder builder) =>
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "space-y-0.5");
                // The same sequence numbers repeat on every loop pass, as Blazor expects for a
                // loop. For example, the pair "USD" → "4000" renders as a muted "USD", a space,
                // then "4000" in monospace.
                foreach (var (cur, code) in perCurrency)
                {
                    builder.OpenElement(2, "div");
                    builder.OpenElement(3, "span");
                    builder.AddAttribute(4, "class", "text-text-muted");
                    builder.AddContent(5, cur);
                    builder.CloseElement();
                    builder.AddContent(6, " ");
                    builder.OpenElement(7, "span");
                    builder.AddAttribute(8, "class", "font-mono");
                    builder.AddContent(9, code);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(10, "\r\n");
            };
        }

        // A whitespace-only single value counts as unset. The fallback goes through Blank, so an
        // empty fallback renders as "default (—)".
        if (string.IsNullOrWhiteSpace(single))
        {
            return (RenderTreeBuilder builder) =>
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "text-text-muted");
                builder.AddContent(2, "default (");
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "font-mono");
                builder.AddContent(5, Blank(fallback));
                builder.CloseElement();
                builder.AddContent(6, ")");
                builder.CloseElement();
            };
        }

        // This path is reached only when the map is empty and the single value has text. That text
        // is shown as is, in monospace.
        return (RenderTreeBuilder builder) =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "font-mono");
            builder.AddContent(2, single);
            builder.CloseElement();
            builder.AddMarkupContent(3, "\r\n");
        };
    }
}
