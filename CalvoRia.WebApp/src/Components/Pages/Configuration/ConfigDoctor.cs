/*
 * A Blazor page, reachable at /configuration/doctor and rendered interactively on the server, that
 * fetches a configuration health report and lays it out as a stack of cards. LoadReportAsync
 * writes the shared fields `report` and `isLoading`, and BuildRenderTree reads them to choose
 * between a spinner, an error alert or the full set of cards. Each card helper draws from the same
 * report instance. Action rows and critical issues navigate elsewhere in the app. Deleting an
 * unknown key goes through a browser confirm, then the doctor service, then a reload of the
 * report, so the tables pick up the change. The whole tree is written by hand with
 * RenderTreeBuilder calls, not Razor markup.
 */
#pragma warning disable ASP0019

using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.WebApp.Components.Layout;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Services.Features;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CalvoRia.WebApp.Components.Pages.Configuration;

/// <summary>
/// The route makes this component a routable page; the nested attribute on the next line sets its
/// render mode.
/// </summary>
[Route("/configuration/doctor")]
[ConfigDoctor.InteractiveServerRenderMode]
public class ConfigDoctor : ComponentBase
{
    /// <summary>
    /// Shared class list for the header row of the three tables (feature flags, pending restarts,
    /// unknown keys). Each table injects it into raw thead markup, so a change here restyles all
    /// three at once.
    /// </summary>
    private const string TableHeadRowClass =
        "border-b border-border bg-surface-sunken/50 text-left text-xs font-medium uppercase tracking-wide text-text-muted";

    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// spinner. Starting false would briefly show the "Could not load" alert, because `report` is
    /// still null at that point.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Stays null when the first load throws or yields nothing, which selects the danger alert. A
    /// later load that throws leaves the previous report in place, because the catch block never
    /// reassigns it.
    /// </summary>
    private ConfigurationDoctorReport? report;

    /// <summary>
    /// Used only to turn a feature flag key into a link on the Automations page.
    /// </summary>
    [Inject] private IFeatureCatalog FeatureCatalog { get; set; } = null!;
    /// <summary>
    /// Used only to call the browser's confirm dialog before a key is deleted.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IConfigurationDoctorService ConfigurationDoctor { get; set; } = null!;

    /// <summary>
    /// Every frame gets a hard-coded sequence number so the renderer can match frames between
    /// renders. Numbers must stay literal and fixed to their source position; computing them or
    /// reusing one in a loop body would break diffing. Each helper owns its own range (10–24,
    /// 40–103, 110–162, and so on).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Config Doctor - CalvoRia")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-5 pb-8");

        builder.OpenComponent<SectionTabs>(5);
        builder.AddComponentParameter(6, "Section", SectionNavigation.Configuration);
        builder.CloseComponent();

        RenderPageHeader(builder);

        // The report is copied into a local once per render and passed to every card. The
        // fragments built by the helpers capture that instance, so they stay consistent even if
        // `report` is replaced before child components run them.
        var current = report;
        // The loading check comes before the null check. During a refresh the whole body therefore
        // swaps to the spinner even when an older report is still held.
        if (isLoading)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "flex min-h-[300px] items-center justify-center");
            builder.OpenComponent<Loading>(32);
            builder.AddComponentParameter(33, "Label", "Loading report...");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (current == null)
        {
            // This branch is reached only after loading has finished with no report: either the
            // first fetch threw, in which case a toast was also shown, or the service returned
            // null.
            builder.OpenComponent<Alert>(34);
            builder.AddComponentParameter(35, "Variant", Alert.AlertVariant.Danger);
            builder.AddComponentParameter(36, "Title", "Could not load Config Doctor");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(38, "The configuration doctor service returned no data. Try again or check the logs.")));
            builder.CloseComponent();
        }
        else
        {
            RenderReadinessCard(builder, current);
            RenderFeatureFlagsCard(builder, current);
            // The Missing Required card appears only if at least one issue has a severity exactly
            // equal to "critical". This is an ordinal, case-sensitive comparison. The card repeats
            // the same filter, so it never renders empty.
            if (current.Issues.Any(issue => issue.Severity == "critical"))
            {
                RenderMissingRequiredCard(builder, current);
            }
            RenderPendingRestartsCard(builder, current);
            RenderUnknownKeysCard(builder, current);
            RenderOverrideHierarchyCard(builder, current);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The header is drawn before the loading branch, so the Refresh button stays visible and shows
    /// its own spinner while a load is running.
    /// </summary>
    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(10);
        builder.AddComponentParameter(11, "Title", "Config Doctor");
        builder.AddComponentParameter(12, "Subtitle", "Readiness, feature flags, stale keys, restarts, and effective configuration order");
        builder.AddAttribute(13, "Breadcrumbs", (RenderFragment)(crumbs =>
        {
            crumbs.OpenComponent<Breadcrumb>(14);
            // The last crumb gets a null href, marking the current page, which has no link.
            crumbs.AddComponentParameter(15, "Items", new List<Breadcrumb.BreadcrumbItem>
            {
                new("Configuration", "/configuration"),
                new("Config Doctor", null)
            });
            crumbs.CloseComponent();
        }));
        // The Refresh button reuses LoadReportAsync. Because the callback is bound to this
        // component, it re-renders after the handler's synchronous part, when isLoading is already
        // true, and again when the load completes.
        builder.AddAttribute(16, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<Button>(17);
            actions.AddComponentParameter(18, "Variant", Button.ButtonVariant.Secondary);
            actions.AddComponentParameter(19, "Size", Button.ButtonSize.Small);
            actions.AddComponentParameter(20, "LeadingIcon", "arrow-clockwise");
            // The current loading flag is passed into the button, so it shows as busy during a
            // reload.
            actions.AddComponentParameter(21, "Loading", isLoading);
            actions.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReportAsync));
            actions.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(24, "Refresh")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the readiness summary. The readiness state is turned into a string once, and that
    /// string picks the card class, icon, icon colour and badge variant through UiStyleHelpers. The
    /// badge text itself comes from the raw state value.
    /// </summary>
    private void RenderReadinessCard(RenderTreeBuilder builder, ConfigurationDoctorReport current)
    {
        var state = current.ReadinessState.ToString();

        builder.OpenComponent<Card>(40);
        builder.AddComponentParameter(41, "Class", UiStyleHelpers.ReadinessCardClass(state));
        builder.AddAttribute(42, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(43, "div");
            header.AddAttribute(44, "class", "flex items-start gap-3");

            header.OpenElement(45, "span");
            header.AddAttribute(46, "class", "inline-flex h-10 w-10 shrink-0 items-center justify-center rounded-md bg-surface-sunken " + UiStyleHelpers.ReadinessIconColor(state));
            header.OpenComponent<Icon>(47);
            header.AddComponentParameter(48, "Name", UiStyleHelpers.ReadinessIcon(state));
            header.AddComponentParameter(49, "Size", 22);
            header.CloseComponent();
            header.CloseElement();

            header.OpenElement(50, "div");
            header.AddAttribute(51, "class", "min-w-0 flex-1");

            header.OpenElement(52, "div");
            header.AddAttribute(53, "class", "flex flex-wrap items-center gap-2");
            header.AddMarkupContent(54, "<h2 class=\"text-base font-semibold text-text\">System Readiness</h2>");
            header.OpenComponent<Badge>(55);
            header.AddComponentParameter(56, "Variant", UiStyleHelpers.ReadinessBadgeVariant(state));
            header.AddAttribute(57, "ChildContent", (RenderFragment)(badge => badge.AddContent(58, current.ReadinessState)));
            header.CloseComponent();
            header.CloseElement();

            header.OpenElement(59, "p");
            header.AddAttribute(60, "class", "mt-1 text-sm text-text-muted");
            // Produces a single line of counts. For example, counts 2, 0, 1, 3 and 4 render as "2
            // missing required · 0 unhealthy · 1 degraded · 3 restart pending · 4 unknown".
            header.AddContent(61, current.MissingRequiredCount);
            header.AddMarkupContent(62, " missing required · ");
            header.AddContent(63, current.UnhealthyDependencyCount);
            header.AddMarkupContent(64, " unhealthy · ");
            header.AddContent(65, current.DegradedDependencyCount);
            header.AddMarkupContent(66, " degraded · ");
            header.AddContent(67, current.PendingRestartCount);
            header.AddMarkupContent(68, " restart pending · ");
            header.AddContent(69, current.UnknownKeyCount);
            header.AddMarkupContent(70, " unknown");
            header.CloseElement();

            header.CloseElement();
            header.CloseElement();
        }));
        builder.AddAttribute(71, "Body", (RenderFragment)(body =>
        {
            // With no suggested actions, the body is just a success alert. The return exits only
            // this fragment lambda, not RenderReadinessCard.
            if (current.Actions.Count == 0)
            {
                body.OpenComponent<Alert>(72);
                body.AddComponentParameter(73, "Variant", Alert.AlertVariant.Success);
                body.AddComponentParameter(74, "Title", "Ready");
                body.AddAttribute(75, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(76, "Required configuration and dependencies are ready.")));
                body.CloseComponent();
                return;
            }

            body.OpenElement(77, "div");
            body.AddAttribute(78, "class", "space-y-2");
            // Each action becomes a clickable borderless card whose click navigates straight to
            // the action's Href.
            foreach (var action in current.Actions)
            {
                body.OpenComponent<Card>(79);
                body.AddComponentParameter(80, "Padded", false);
                body.AddComponentParameter(81, "Class", "border-border-muted");
                // The lambda captures the foreach variable. Since foreach declares a fresh
                // variable on each iteration, each card navigates to its own action's Href, not
                // the last one's.
                body.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo(action.Href)));
                body.AddAttribute(83, "Body", (RenderFragment)(row =>
                {
                    row.OpenElement(84, "div");
                    row.AddAttribute(85, "class", "flex items-center justify-between gap-3 px-3 py-2.5");

                    row.OpenElement(86, "div");
                    row.AddAttribute(87, "class", "flex min-w-0 items-start gap-3");
                    row.OpenComponent<Icon>(88);
                    // The action's icon name is mapped through ToPhosphorIcon before use, while
                    // its severity chooses the icon's colour class.
                    row.AddComponentParameter(89, "Name", UiStyleHelpers.ToPhosphorIcon(action.Icon));
                    row.AddComponentParameter(90, "Size", 18);
                    row.AddComponentParameter(91, "Class", UiStyleHelpers.ActionIconClass(action.Severity));
                    row.CloseComponent();

                    row.OpenElement(92, "div");
                    row.AddAttribute(93, "class", "min-w-0");
                    row.OpenElement(94, "p");
                    row.AddAttribute(95, "class", "truncate text-sm font-medium text-text");
                    row.AddContent(96, action.Title);
                    row.CloseElement();
                    row.OpenElement(97, "p");
                    row.AddAttribute(98, "class", "truncate text-xs text-text-muted");
                    row.AddContent(99, action.Description);
                    row.CloseElement();
                    row.CloseElement();
                    row.CloseElement();

                    row.OpenComponent<Icon>(100);
                    row.AddComponentParameter(101, "Name", "arrow-right");
                    row.AddComponentParameter(102, "Size", 16);
                    row.AddComponentParameter(103, "Class", "shrink-0 text-text-muted");
                    row.CloseComponent();

                    row.CloseElement();
                }));
                body.CloseComponent();
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists every feature flag in a table. A fixed note above the table directs readers to the
    /// /features page for switching the listed features.
    /// </summary>
    private void RenderFeatureFlagsCard(RenderTreeBuilder builder, ConfigurationDoctorReport current)
    {
        builder.OpenComponent<Card>(110);
        builder.AddAttribute(111, "Header", (RenderFragment)(header =>
            header.AddMarkupContent(112, "<h2 class=\"text-base font-semibold text-text\">Feature Flags</h2>")));
        builder.AddAttribute(113, "Body", (RenderFragment)(body =>
        {
            body.OpenElement(114, "p");
            body.AddAttribute(115, "class", "mb-3 text-sm text-text-muted");
            body.AddAttribute(116, "data-testid", "doctor-features-note");
            body.AddMarkupContent(117, "Payments, Statements, Fiscal compliance, Payslips and Counter payments are turned on and off under ");
            body.OpenElement(118, "a");
            body.AddAttribute(119, "class", "font-medium text-accent hover:underline");
            body.AddAttribute(120, "href", "/features");
            body.AddContent(121, "Automations");
            body.CloseElement();
            body.AddMarkupContent(122, ", which shows what each needs and what starts or stops before anything is saved.");
            body.CloseElement();

            // With an empty flag list, only the note and an empty state are shown. The early
            // return skips the table.
            if (!current.FeatureFlags.Any())
            {
                body.OpenComponent<EmptyState>(123);
                body.AddComponentParameter(124, "IconName", "flag");
                body.AddComponentParameter(125, "Title", "No feature flags");
                body.CloseComponent();
                return;
            }

            body.OpenElement(126, "div");
            body.AddAttribute(127, "class", "overflow-x-auto");
            body.OpenElement(128, "table");
            body.AddAttribute(129, "class", "w-full text-sm");
            // The table head is emitted as raw markup in one frame, with TableHeadRowClass
            // interpolated into the row's class.
            body.AddMarkupContent(130,
                $"<thead><tr class=\"{TableHeadRowClass}\"><th class=\"px-4 py-3\">Feature</th><th class=\"px-4 py-3\">State</th><th class=\"px-4 py-3\">Controls</th><th class=\"px-4 py-3\">Key</th></tr></thead>");
            body.OpenElement(131, "tbody");
            foreach (var flag in current.FeatureFlags)
            {
                body.OpenElement(132, "tr");
                body.AddAttribute(133, "class", "border-b border-border-muted");

                body.OpenElement(134, "td");
                body.AddAttribute(135, "class", "px-4 py-2.5");
                body.OpenElement(136, "p");
                body.AddAttribute(137, "class", "font-medium text-text");
                body.AddContent(138, flag.Name);
                body.CloseElement();
                body.OpenElement(139, "p");
                body.AddAttribute(140, "class", "text-xs text-text-muted");
                body.AddContent(141, flag.Description);
                body.CloseElement();
                // The flag key is looked up in the feature catalog. A "Turn … on or off under
                // Automations" link is added only when a descriptor is found; other flags show
                // just their name and description.
                var descriptor = FeatureCatalog.BySwitchKey(flag.Key);
                if (descriptor is not null)
                {
                    body.OpenElement(142, "a");
                    body.AddAttribute(143, "class", "text-xs font-medium text-accent hover:underline");
                    body.AddAttribute(144, "href", descriptor.Href);
                    body.AddContent(145, "Turn ");
                    body.AddContent(146, descriptor.Name);
                    body.AddContent(147, " on or off under ");
                    body.AddContent(148, "Automations");
                    body.CloseElement();
                }
                body.CloseElement();

                body.OpenElement(149, "td");
                body.AddAttribute(150, "class", "px-4 py-2.5");
                body.OpenComponent<Badge>(151);
                // FeatureFlagBadge maps the state to a colour, while the badge text shows the
                // state value itself.
                body.AddComponentParameter(152, "Variant", FeatureFlagBadge(flag.State));
                body.AddComponentParameter(153, "Size", Badge.BadgeSize.Small);
                body.AddAttribute(154, "ChildContent", (RenderFragment)(badge => badge.AddContent(155, flag.State)));
                body.CloseComponent();
                body.CloseElement();

                body.OpenElement(156, "td");
                body.AddAttribute(157, "class", "px-4 py-2.5 text-text-muted");
                // The count is followed by a literal suffix, so a flag controlling 3 settings
                // shows "3 setting(s)".
                body.AddContent(158, flag.ControlledSettingCount);
                body.AddContent(159, " setting(s)");
                body.CloseElement();

                body.OpenElement(160, "td");
                body.AddAttribute(161, "class", "px-4 py-2.5 font-mono text-xs text-text-muted");
                body.AddContent(162, flag.Key);
                body.CloseElement();

                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists only the critical issues. BuildRenderTree calls this only after confirming at least
    /// one exists.
    /// </summary>
    private void RenderMissingRequiredCard(RenderTreeBuilder builder, ConfigurationDoctorReport current)
    {
        builder.OpenComponent<Card>(170);
        builder.AddAttribute(171, "Header", (RenderFragment)(header =>
            header.AddMarkupContent(172, "<h2 class=\"text-base font-semibold text-text\">Missing Required Settings</h2>")));
        builder.AddAttribute(173, "Body", (RenderFragment)(body =>
        {
            body.OpenElement(174, "div");
            body.AddAttribute(175, "class", "space-y-2");
            // This filter must match the check in BuildRenderTree. If the two drift apart, the
            // card can appear with no rows, or critical issues can go unshown.
            foreach (var issue in current.Issues.Where(candidate => candidate.Severity == "critical"))
            {
                body.OpenComponent<Card>(176);
                body.AddComponentParameter(177, "Padded", false);
                body.AddComponentParameter(178, "Class", "border-danger/25");
                // Clicking an issue navigates to its Href with a focus parameter carrying the
                // issue key, built by BuildFocusHref.
                body.AddComponentParameter(179, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo(BuildFocusHref(issue.Href, issue.Key))));
                body.AddAttribute(180, "Body", (RenderFragment)(row =>
                {
                    row.OpenElement(181, "div");
                    row.AddAttribute(182, "class", "px-4 py-3");
                    row.OpenElement(183, "p");
                    row.AddAttribute(184, "class", "text-sm font-medium text-text");
                    row.AddContent(185, issue.Title);
                    row.CloseElement();
                    row.OpenElement(186, "p");
                    row.AddAttribute(187, "class", "mt-0.5 text-xs text-text-muted");
                    row.AddContent(188, issue.Description);
                    row.CloseElement();
                    row.CloseElement();
                }));
                body.CloseComponent();
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows changes that are waiting for a restart to take effect, or an info alert when there are
    /// none.
    /// </summary>
    private void RenderPendingRestartsCard(RenderTreeBuilder builder, ConfigurationDoctorReport current)
    {
        builder.OpenComponent<Card>(190);
        builder.AddAttribute(191, "Header", (RenderFragment)(header =>
            header.AddMarkupContent(192, "<h2 class=\"text-base font-semibold text-text\">Pending Restarts</h2>")));
        builder.AddAttribute(193, "Body", (RenderFragment)(body =>
        {
            if (current.PendingRestarts.Count == 0)
            {
                body.OpenComponent<Alert>(194);
                body.AddComponentParameter(195, "Variant", Alert.AlertVariant.Info);
                body.AddComponentParameter(196, "Title", "No pending restarts");
                body.AddAttribute(197, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(198, "No restart-required changes are pending.")));
                body.CloseComponent();
                return;
            }

            body.OpenElement(199, "div");
            body.AddAttribute(200, "class", "overflow-x-auto");
            body.OpenElement(201, "table");
            body.AddAttribute(202, "class", "w-full text-sm");
            body.AddMarkupContent(203,
                $"<thead><tr class=\"{TableHeadRowClass}\"><th class=\"px-4 py-3\">Key</th><th class=\"px-4 py-3\">Description</th><th class=\"px-4 py-3\">Reason</th><th class=\"px-4 py-3\">Changed</th><th class=\"px-4 py-3\">By</th></tr></thead>");
            body.OpenElement(204, "tbody");
            foreach (var restart in current.PendingRestarts)
            {
                body.OpenElement(205, "tr");
                body.AddAttribute(206, "class", "border-b border-border-muted");

                body.OpenElement(207, "td");
                body.AddAttribute(208, "class", "px-4 py-2.5 font-mono text-xs text-text");
                body.AddContent(209, restart.Key);
                body.CloseElement();

                body.OpenElement(210, "td");
                body.AddAttribute(211, "class", "px-4 py-2.5 text-text");
                body.AddContent(212, restart.Description);
                body.CloseElement();

                body.OpenElement(213, "td");
                body.AddAttribute(214, "class", "px-4 py-2.5 text-text-muted");
                // A null restart reason falls back to a generic startup explanation, so the Reason
                // column is never blank for that case.
                body.AddContent(215, restart.RestartReason ?? "Service reads this value at startup");
                body.CloseElement();

                body.OpenElement(216, "td");
                body.AddAttribute(217, "class", "px-4 py-2.5 text-text-muted");
                // The change time is formatted through UiStyleHelpers rather than a format string
                // written here.
                body.AddContent(218, UiStyleHelpers.FormatTimestamp(restart.ChangedAt));
                body.CloseElement();

                body.OpenElement(219, "td");
                body.AddAttribute(220, "class", "px-4 py-2.5 text-text-muted");
                body.AddContent(221, restart.ChangedBy);
                body.CloseElement();

                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists persisted keys the report marks as unknown, each with a Delete button. With none, an
    /// info alert is shown instead.
    /// </summary>
    private void RenderUnknownKeysCard(RenderTreeBuilder builder, ConfigurationDoctorReport current)
    {
        builder.OpenComponent<Card>(230);
        builder.AddAttribute(231, "Header", (RenderFragment)(header =>
            header.AddMarkupContent(232, "<h2 class=\"text-base font-semibold text-text\">Unknown / Stale Keys</h2>")));
        builder.AddAttribute(233, "Body", (RenderFragment)(body =>
        {
            if (current.UnknownKeys.Count == 0)
            {
                body.OpenComponent<Alert>(234);
                body.AddComponentParameter(235, "Variant", Alert.AlertVariant.Info);
                body.AddComponentParameter(236, "Title", "No unknown keys");
                body.AddAttribute(237, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(238, "No unknown persisted keys were found.")));
                body.CloseComponent();
                return;
            }

            body.OpenElement(239, "div");
            body.AddAttribute(240, "class", "overflow-x-auto");
            body.OpenElement(241, "table");
            body.AddAttribute(242, "class", "w-full text-sm");
            body.AddMarkupContent(243,
                $"<thead><tr class=\"{TableHeadRowClass}\"><th class=\"px-4 py-3\">Key</th><th class=\"px-4 py-3\">Value</th><th class=\"px-4 py-3 text-right\"></th></tr></thead>");
            body.OpenElement(244, "tbody");
            foreach (var unknown in current.UnknownKeys)
            {
                body.OpenElement(245, "tr");
                body.AddAttribute(246, "class", "border-b border-border-muted");

                body.OpenElement(247, "td");
                body.AddAttribute(248, "class", "px-4 py-2.5 font-mono text-xs text-text");
                body.AddContent(249, unknown.Key);
                body.CloseElement();

                body.OpenElement(250, "td");
                body.AddAttribute(251, "class", "px-4 py-2.5 font-mono text-xs text-text-muted");
                // DisplayValue is shown, not a raw value field, so what is displayed is whatever
                // form the report prepared.
                body.AddContent(252, unknown.DisplayValue);
                body.CloseElement();

                body.OpenElement(253, "td");
                body.AddAttribute(254, "class", "px-4 py-2.5 text-right");
                body.OpenComponent<Button>(255);
                body.AddComponentParameter(256, "Variant", Button.ButtonVariant.Danger);
                body.AddComponentParameter(257, "Size", Button.ButtonSize.Small);
                body.AddComponentParameter(258, "LeadingIcon", "trash");
                // Each button's callback captures its own row's key and passes it to
                // DeleteUnknownKeyAsync, which asks for confirmation before doing anything.
                body.AddComponentParameter(259, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUnknownKeyAsync(unknown.Key)));
                body.AddAttribute(260, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(261, "Delete")));
                body.CloseComponent();
                body.CloseElement();

                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it reads only the report passed in and wires no callbacks, injected services
    /// or component fields.
    /// </summary>
    private static void RenderOverrideHierarchyCard(RenderTreeBuilder builder, ConfigurationDoctorReport current)
    {
        builder.OpenComponent<Card>(270);
        builder.AddAttribute(271, "Header", (RenderFragment)(header =>
            header.AddMarkupContent(272, "<h2 class=\"text-base font-semibold text-text\">Override Hierarchy</h2>")));
        builder.AddAttribute(273, "Body", (RenderFragment)(body =>
        {
            body.OpenElement(274, "div");
            body.AddAttribute(275, "class", "space-y-2");
            // Sources are shown in ascending Order. OrderBy is stable, so sources sharing an Order
            // keep the report's sequence. Each title reads "Order. Name"; for example, Order 2 and
            // name "Environment" render as "2. Environment".
            foreach (var source in current.OverrideSources.OrderBy(candidate => candidate.Order))
            {
                body.OpenComponent<Card>(276);
                body.AddComponentParameter(277, "Padded", false);
                body.AddComponentParameter(278, "Class", "border-border-muted");
                body.AddAttribute(279, "Body", (RenderFragment)(row =>
                {
                    row.OpenElement(280, "div");
                    row.AddAttribute(281, "class", "flex items-center justify-between px-4 py-3");

                    row.OpenElement(282, "div");
                    row.OpenElement(283, "p");
                    row.AddAttribute(284, "class", "text-sm font-medium text-text");
                    row.AddContent(285, source.Order);
                    row.AddContent(286, ". ");
                    row.AddContent(287, source.Name);
                    row.CloseElement();
                    row.OpenElement(288, "p");
                    row.AddAttribute(289, "class", "text-xs text-text-muted");
                    row.AddContent(290, source.Scope);
                    row.CloseElement();
                    row.OpenElement(291, "p");
                    row.AddAttribute(292, "class", "text-xs text-text-muted");
                    row.AddContent(293, source.Notes);
                    row.CloseElement();
                    row.CloseElement();

                    // Only sources flagged as needing a restart get the warning badge on the
                    // right.
                    if (source.RequiresRestart)
                    {
                        row.OpenComponent<Badge>(294);
                        row.AddComponentParameter(295, "Variant", Badge.BadgeVariant.Warning);
                        row.AddComponentParameter(296, "Size", Badge.BadgeSize.Small);
                        row.AddAttribute(297, "ChildContent", (RenderFragment)(badge => badge.AddMarkupContent(298, "Restart")));
                        row.CloseComponent();
                    }

                    row.CloseElement();
                }));
                body.CloseComponent();
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Blazor re-renders after this task completes, which is what replaces the initial spinner with
    /// the report or with the error alert.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadReportAsync();
    }

    /// <summary>
    /// Does not call StateHasChanged itself. It relies on its caller, the lifecycle method or an
    /// event callback, to re-render when it finishes.
    /// </summary>
    private async Task LoadReportAsync()
    {
        try
        {
            // Setting the flag before the first await means a render triggered at that await, such
            // as the one after a Refresh click's synchronous part, shows the spinner.
            isLoading = true;
            report = await ConfigurationDoctor.GetReportAsync();
        }
        catch (Exception ex)
        {
            // Failures are reported only as a toast carrying the exception message. The exception
            // is not rethrown, and `report` keeps its prior value, null on first load.
            Toast.Error($"Failed to load Config Doctor: {ex.Message}");
        }
        finally
        {
            // The flag is cleared in finally so that, success or failure, the page never stays
            // stuck on the spinner.
            isLoading = false;
        }
    }

    private async Task DeleteUnknownKeyAsync(string key)
    {
        // "confirm" is resolved on the browser's window object and returns true only when the user
        // accepts. Cancelling returns early and leaves both the key and the report untouched.
        var confirmed = await JS.InvokeAsync<bool>("confirm", $"Delete unknown configuration key '{key}'?");
        if (!confirmed)
        {
            return;
        }

        // The service returns a success flag and an optional error text, not an exception, for a
        // failed delete.
        var (ok, error) = await ConfigurationDoctor.DeleteUnknownKeyAsync(key);
        if (ok)
        {
            Toast.Success($"Deleted '{key}'");
            // On success the whole report is reloaded, so the deleted key leaves the table and the
            // unknown count in the readiness card updates too.
            await LoadReportAsync();
        }
        else
        {
            // A null error text falls back to a generic message, so the user always sees some
            // toast on failure.
            Toast.Error(error ?? "Failed to delete key.");
        }
    }

    /// <summary>
    /// Appends a URL-escaped focus parameter to the link. "/configuration/settings" with key
    /// "Smtp:Host" becomes "/configuration/settings?focus=Smtp%3AHost". If the href already has a
    /// query, such as "?tab=mail", the parameter is joined with '&amp;'. A blank or whitespace key
    /// returns the href unchanged.
    /// </summary>
    private static string BuildFocusHref(string href, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return href;
        }

        var separator = href.Contains('?') ? '&' : '?';
        return $"{href}{separator}focus={Uri.EscapeDataString(key)}";
    }

    /// <summary>
    /// Maps the three named flag states to badge colours. Any other value falls to Outline rather
    /// than throwing.
    /// </summary>
    private static Badge.BadgeVariant FeatureFlagBadge(FeatureFlagState state) =>
        state switch
        {
            FeatureFlagState.Enabled => Badge.BadgeVariant.Success,
            FeatureFlagState.Disabled => Badge.BadgeVariant.Default,
            FeatureFlagState.Staged => Badge.BadgeVariant.Warning,
            _ => Badge.BadgeVariant.Outline
        };

    /// <summary>
    /// Render-mode attribute applied to ConfigDoctor above, pinning the page to interactive server
    /// rendering so its event callbacks and JS interop calls can run.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
