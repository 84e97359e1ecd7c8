/*
 * Draws one feature as an article card by calling RenderTreeBuilder directly instead of using
 * Razor markup. BuildRenderTree calls four section helpers in a fixed order: header, needs,
 * warnings, then actions. Each helper wraps its output in its own region, so its sequence numbers
 * start again at 0 and only need to be unique and stable inside that region. The card keeps no
 * state of its own and reads only its parameters. Its buttons raise OnReview, OnUndo or OnRestart
 * so the parent can act, and Busy disables each of them.
 */
using System;
using System.Threading.Tasks;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.WebApp.Services.Features;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CalvoRia.WebApp.Components.Features.FeatureSwitches;

/// <summary>One switchable feature, shown as a card with a live state, the integrations it wants,
/// and the sensible actions for where it is.</summary>
public class FeatureCard : ComponentBase
{
    /// <summary>
    /// Shared styling for the provider and set-up links inside each need row. The set-up links in
    /// the action row use their own class strings.
    /// </summary>
    private const string LinkClass = "whitespace-nowrap text-xs font-medium text-accent hover:underline";

    /// <summary>What this card is about – the switch, what it is for, its state, its needs and their
    /// resolutions, and which integration suggests adding one and points a missing need at a wiring page.</summary>
    [Parameter, EditorRequired]
    public FeatureResolution Feature { get; set; } = default!;

    /// <summary>Raised when the owner asks to turn this feature on or off. The flag is <c>true</c> for on,
    /// <c>false</c> for off.</summary>
    [Parameter] public EventCallback<bool> OnReview { get; set; }

    /// <summary>Raised when the owner asks for a pending switch to be undone.</summary>
    [Parameter] public EventCallback OnUndo { get; set; }

    /// <summary>Raised when the owner asks for the Telvonex Sync service to restart now – applies every
    /// pending switch at once.</summary>
    [Parameter] public EventCallback OnRestart { get; set; }

    /// <summary>When <c>true</c>, the action buttons hold – a restart or a switch change is underway.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>
    /// The id and data-testid are both built from the feature's Id, so an Id of "sync" gives
    /// "feature-sync" for each. data-state carries the enum member's name, such as
    /// "OnAfterRestart".
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "id", "feature-" + Feature.Feature.Id);
        builder.AddAttribute(2, "class", "flex flex-col gap-3 rounded-lg border border-border bg-surface-raised p-4");
        builder.AddAttribute(3, "data-testid", "feature-" + Feature.Feature.Id);
        builder.AddAttribute(4, "data-state", Feature.State.ToString());

        // This call order is the on-screen order. The helpers open regions 10, 20, 30 and 40,
        // which keeps their inner numbers from clashing even though each helper restarts at 0.
        RenderHeader(builder);
        RenderNeeds(builder);
        RenderWarnings(builder);
        RenderActions(builder);

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenRegion(10);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-start justify-between gap-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex min-w-0 items-start gap-2.5");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "mt-0.5 inline-flex h-8 w-8 shrink-0 items-center justify-center rounded-md bg-surface-sunken text-text-muted");
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", Feature.Feature.Icon);
        builder.AddComponentParameter(8, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "min-w-0");
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "class", "text-base font-semibold text-text");
        builder.AddContent(13, Feature.Feature.Name);
        builder.CloseElement();
        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "text-sm text-text-muted");
        builder.AddContent(16, Feature.Feature.What);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<Badge>(17);
        // The badge's variant comes from the state alone, but its label is worked out from the
        // whole resolution.
        builder.AddComponentParameter(18, "Variant", FeatureText.Variant(Feature.State));
        // The child fragment writes through its own builder, so its sequence numbers 0–2 are
        // separate from the outer 17–19.
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddAttribute(1, "data-testid", "feature-state");
            content.AddContent(2, FeatureText.Label(Feature));
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderNeeds(RenderTreeBuilder builder)
    {
        builder.OpenRegion(20);
        builder.OpenElement(0, "div");
        // The static "Needs" caption goes in as raw markup because nothing in it changes.
        builder.AddMarkupContent(1, "<span class=\"text-[11px] font-semibold uppercase tracking-wide text-text-muted\">Needs</span>");
        builder.OpenElement(2, "ul");
        builder.AddAttribute(3, "class", "mt-1");

        // Every need renders with the same sequence numbers in each pass of the loop. No key is
        // set, so when the list changes, rows are matched by their position.
        foreach (NeedResolution need in Feature.Needs)
        {
            builder.OpenElement(4, "li");
            // Three columns: the mark, the name with an optional note, and a trailing link or
            // dash.
            builder.AddAttribute(5, "class", "grid grid-cols-[1.25rem_minmax(0,1fr)_auto] items-start gap-2 border-t border-border-muted py-1.5 text-sm");
            builder.AddAttribute(6, "data-testid", $"need-{need.Need.Capability}");
            // Lowered so the attribute reads "true"/"false" rather than .NET's "True"/"False".
            builder.AddAttribute(7, "data-met", need.Met.ToString().ToLowerInvariant());

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "font-bold " + FeatureText.MarkClass(need));
            builder.AddAttribute(10, "aria-hidden", "true");
            builder.AddContent(11, FeatureText.Mark(need));
            builder.CloseElement();

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "min-w-0 text-text");
            builder.AddContent(14, FeatureText.NeedName(need.Need));
            // A null or empty note adds no element at all, not an empty line.
            if (!string.IsNullOrEmpty(need.Note))
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "block text-xs text-text-muted");
                builder.AddContent(17, need.Note);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Picks the trailing cell. A met need that has a provider links to that provider.
            // Otherwise any set-up suggestion is shown, even for a met need with no By. Failing
            // both, a dash is shown. For example, Met false with SetUp named "Mail" renders "Set
            // up Mail".
            if (need.Met && need.By is { } provider)
            {
                builder.OpenElement(18, "a");
                builder.AddAttribute(19, "class", LinkClass);
                builder.AddAttribute(20, "href", provider.Href);
                builder.AddContent(21, FeatureText.ByText(need));
                builder.CloseElement();
            }
            else if (need.SetUp is { } setUp)
            {
                builder.OpenElement(22, "a");
                builder.AddAttribute(23, "class", LinkClass);
                builder.AddAttribute(24, "href", setUp.Href);
                // Two separate content frames that sit next to each other and read as "Set up "
                // followed by the name.
                builder.AddContent(25, "Set up ");
                builder.AddContent(26, setUp.Name);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(27, "<span class=\"text-xs text-text-faint\">—</span>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderWarnings(RenderTreeBuilder builder)
    {
        builder.OpenRegion(30);
        // Each warning is a paragraph placed directly in the article with no wrapper. An empty
        // list renders nothing.
        foreach (string warning in Feature.Warnings)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "rounded bg-warning/10 px-2 py-1.5 text-sm text-warning");
            builder.AddAttribute(2, "data-testid", "feature-warning");
            builder.AddContent(3, warning);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenRegion(40);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-auto flex flex-wrap items-center gap-2 pt-1");

        // Chooses the actions from the state. Available offers Turn on. On and OnMissingNeeds
        // offer Turn off plus an optional set-up link. MissingNeeds shows a set-up link styled as
        // a button, or a note if there is no target. The two pending states show a note with Undo
        // and Restart. Any other value leaves the row empty. Each branch uses different sequence
        // numbers, so a state change between renders never reuses a number for a different kind of
        // frame.
        switch (Feature.State)
        {
            case FeatureState.Available:
                // The handler only reports true to the parent. Whatever confirmation the ellipsis
                // hints at belongs to the parent.
                RenderButton(builder, 2, "feature-turn-on", Button.ButtonVariant.Primary, null, "Turn on…",
                    () => OnReview.InvokeAsync(true));
                break;

            case FeatureState.On:
            case FeatureState.OnMissingNeeds:
                RenderButton(builder, 3, "feature-turn-off", Button.ButtonVariant.Secondary, null, "Turn off…",
                    () => OnReview.InvokeAsync(false));
                // In the On states, the set-up target appears as a plain text link beside Turn
                // off, not as a button.
                if (Feature.SetUpTarget is { } target)
                {
                    builder.OpenElement(4, "a");
                    builder.AddAttribute(5, "class", "text-sm font-medium text-accent hover:underline");
                    builder.AddAttribute(6, "href", target.Href);
                    builder.AddAttribute(7, "data-testid", "feature-set-up");
                    builder.AddContent(8, "Set up ");
                    builder.AddContent(9, target.Name);
                    builder.CloseElement();
                }
                break;

            case FeatureState.MissingNeeds:
                // Here the set-up target is the only way forward, so it gets button-like borders
                // and padding.
                if (Feature.SetUpTarget is { } missingTarget)
                {
                    builder.OpenElement(10, "a");
                    builder.AddAttribute(11, "class", "inline-flex items-center rounded-md border border-border px-3 py-1.5 text-sm font-medium text-text hover:bg-surface-sunken");
                    builder.AddAttribute(12, "href", missingTarget.Href);
                    builder.AddAttribute(13, "data-testid", "feature-set-up");
                    builder.AddContent(14, "Set up ");
                    builder.AddContent(15, missingTarget.Name);
                    builder.CloseElement();
                }
                else
                {
                    // Shown when the feature lacks needs and no integration is offered to cover
                    // them.
                    builder.AddMarkupContent(16, "<span class=\"text-sm text-text-muted\" data-testid=\"feature-unavailable\">Nothing can provide what it needs on this install yet.</span>");
                }
                break;

            case FeatureState.OnAfterRestart:
            case FeatureState.OffAfterRestart:
                // Both pending directions share the same note, because either one only applies
                // after the service restarts.
                builder.AddMarkupContent(17, "<span class=\"text-sm text-text-muted\">Takes effect when the Telvonex Sync service restarts.</span>");
                RenderButton(builder, 18, "feature-undo", Button.ButtonVariant.Secondary, "arrow-counter-clockwise", "Undo",
                    () => OnUndo.InvokeAsync());
                RenderButton(builder, 19, "feature-restart", Button.ButtonVariant.Primary, "arrow-clockwise", "Restart now",
                    () => OnRestart.InvokeAsync());
                break;
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a Button in a span that carries the test id. Each call opens a region under the
    /// caller's sequence number. That is how Undo (18) and Restart (19) can share inner numbers 0–8
    /// without clashing.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, string testId, Button.ButtonVariant variant,
        string? leadingIcon, string label, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "data-testid", testId);
        builder.OpenComponent<Button>(2);
        builder.AddComponentParameter(3, "Variant", variant);
        builder.AddComponentParameter(4, "Size", Button.ButtonSize.Small);
        // When no icon is passed, the parameter is left out entirely rather than set to null.
        if (leadingIcon is not null)
        {
            builder.AddComponentParameter(5, "LeadingIcon", leadingIcon);
        }
        // Busy is read at render time, so the buttons become enabled or disabled only when the
        // parent re-renders the card with a new value.
        builder.AddComponentParameter(6, "Disabled", Busy);
        // The card is the callback's receiver, so ComponentBase re-renders the card after the
        // handler's task finishes.
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        // The label goes in as a one-frame child fragment, so the Button renders it as its
        // content.
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
