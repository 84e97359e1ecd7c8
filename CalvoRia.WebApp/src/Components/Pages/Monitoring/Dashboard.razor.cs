/*
 * Builds the system monitoring page as an interactive server component that shows alerts, workflow
 * and fiscal-day summaries, recent job runs and a pending-restart notice. On initialization,
 * LoadDataAsync starts seven service calls at once, waits for all of them and copies their results
 * into private fields. The page then re-renders. After that first load, a 30-second PeriodicTimer
 * loop repeats the load through InvokeAsync for as long as auto-refresh stays on. BuildRenderTree
 * reads only those fields, and a field that is still null shows as a spinner, a loading table or
 * an empty state. The export button gets spreadsheet bytes from the export service and passes them
 * to a browser function, and Dispose stops the timer loop.
 */
using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.WebApp.Components.Layout;
using CalvoRia.WebApp.Components.Shared;
using Telvonex.Axiom.Components.Layout;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Services.Monitoring;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace CalvoRia.WebApp.Components.Pages.Monitoring;

/// <summary>
/// The page is served at /monitoring, and the nested InteractiveServerRenderMode attribute makes it
/// run interactively on the server, which lets the timer loop and click handlers re-render it.
/// </summary>
[Route("/monitoring")]
[InteractiveServerRenderMode]
public class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts true so the first render, before any data arrives, shows the loading indicator.
    /// LoadDataAsync sets it true again on each reload and always clears it in its finally block.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Bound to the export button's Loading parameter. ExportDashboardAsync sets it for the length
    /// of one export.
    /// </summary>
    private bool _isExporting = false;
    /// <summary>
    /// Created only after the first load finishes and only if the component has not been disposed
    /// by then. RunAutoRefreshAsync exits at once while it is null.
    /// </summary>
    private PeriodicTimer? _timer;
    /// <summary>
    /// Set by Dispose. OnInitializedAsync checks it after the first load, so a page that is torn
    /// down while loading never starts a timer.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Checked after every timer tick, so a false value ends the refresh loop at its next tick. It
    /// is also shown as ON or OFF in the footer.
    /// </summary>
    private bool _autoRefresh = true;
    /// <summary>
    /// Kept in UTC and converted to local time only for display. It is updated only after a load
    /// succeeds, so after a failed reload the footer still shows the last good time.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.UtcNow;

    /// <summary>
    /// Used only in the export path. Load failures go to a toast and are not logged.
    /// </summary>
    [Inject]
    private ILogger<Dashboard> Logger { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ToastService Toast { get; set; } = default!;

    /// <summary>
    /// Queried in two steps: first a yes/no for pending changes, then, only when that is true, the
    /// list of changes for its count.
    /// </summary>
    [Inject]
    private PendingRestartService PendingRestartService { get; set; } = default!;

    [Inject]
    private IReportExportService ReportExport { get; set; } = default!;

    [Inject]
    private IHealthCheckService HealthCheck { get; set; } = default!;

    [Inject]
    private IJobMonitoringService JobMonitoring { get; set; } = default!;

    [Inject]
    private IWorkflowMonitoringService WorkflowMonitoring { get; set; } = default!;

    [Inject]
    private IAlertService AlertService { get; set; } = default!;

    /// <summary>
    /// Used only by the Manage Service button in the restart notice.
    /// </summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    // Data
    private List<Alert>? _alerts;
    /// <summary>
    /// Counts keyed by severity. A severity missing from the dictionary is read as 0 in the header
    /// badges.
    /// </summary>
    private Dictionary<AlertSeverity, int>? _alertStats;
    /// <summary>
    /// This and the summaries below stay null until a load succeeds. Each card treats null as not
    /// yet loaded.
    /// </summary>
    private WorkflowStatusSummary? _paymentSummary;
    private WorkflowStatusSummary? _statementSummary;
    private FiscalDayStatusSummary? _fiscalDaySummary;
    /// <summary>
    /// Holds up to the 20 executions that are requested, although the table shows only the first
    /// 10.
    /// </summary>
    private List<JobExecutionInfo>? _recentJobs;

    // Pending restart state
    private bool _hasPendingRestartChanges;
    /// <summary>
    /// Refreshed only when a pending change is reported. Otherwise it keeps its old value, but the
    /// notice that shows it is hidden.
    /// </summary>
    private int _pendingRestartCount;

    /// <summary>
    /// Reads 0 while alerts are unloaded (null). It sets the bell icon to warning or success color.
    /// </summary>
    private int AlertCount => _alerts?.Count ?? 0;
    /// <summary>
    /// Compares the current day's status to exact, case-sensitive strings. "Open" gives a green
    /// border, "Closed" a muted one, and anything else falls to the danger border. That includes a
    /// null summary, a missing current day, or a value such as "open".
    /// </summary>
    private string FiscalCardClass => _fiscalDaySummary?.CurrentDay?.Status switch
    {
        "Open" => "border-success/25",
        "Closed" => "border-border-muted",
        _ => "border-danger/25"
    };
    /// <summary>
    /// Uses the same status mapping as FiscalCardClass, so the fiscal badge color always matches
    /// the card border.
    /// </summary>
    private Telvonex.Axiom.Components.Layout.Badge.BadgeVariant FiscalBadgeVariant => _fiscalDaySummary?.CurrentDay?.Status switch
    {
        "Open" => Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success,
        "Closed" => Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Default,
        _ => Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger
    };

    /// <summary>
    /// Builds a new list of four column definitions each time it is read, which is once per render.
    /// Each Template turns one job into a RenderFragment. Duration is formatted with F0, so 1234.6
    /// ms shows as "1235 ms", and a null duration shows "N/A". The executed time is converted to
    /// local time and uses the culture's short "g" pattern.
    /// </summary>
    private List<Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>> JobColumns => new()
    {
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            // The sequence numbers in these templates (212 to 229) differ from those in
            // BuildRenderTree, so each template's frames have their own positions when the table
            // renders them.
            Title = "Job",
            Template = (job) => builder => { builder.OpenElement(212, "p"); builder.AddAttribute(213, "class", "font-medium text-text"); builder.AddContent(214, job.JobName); builder.CloseElement(); builder.AddMarkupContent(215, "\r\n"); }
        },
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Status",
            Template = (job) => builder =>
            {
                builder.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(216);
                // Only the exact status "Succeeded" gets the success badge. Every other status
                // string, including an empty one, is shown as danger.
                builder.AddComponentParameter(217, "Variant", job.Status == "Succeeded" ? Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success : Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger);
                builder.AddComponentParameter(218, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
                // The badge text is the raw status string, so any status value appears exactly as
                // the service returned it.
                builder.AddAttribute(219, "ChildContent", (RenderFragment)(content => { content.AddContent(220, job.Status); }));
                builder.CloseComponent();
                builder.AddMarkupContent(221, "\r\n");
            }
        },
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Duration",
            Template = (job) => builder => { builder.OpenElement(222, "span"); builder.AddAttribute(223, "class", "tabular-nums text-text-muted"); builder.AddContent(224, job.DurationMs.HasValue ? $"{job.DurationMs.Value:F0} ms" : "N/A"); builder.CloseElement(); builder.AddMarkupContent(225, "\r\n"); }
        },
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Executed",
            Template = (job) => builder => { builder.OpenElement(226, "span"); builder.AddAttribute(227, "class", "text-text-muted"); builder.AddContent(228, job.ExecutedAt.LocalDateTime.ToString("g")); builder.CloseElement(); builder.AddMarkupContent(229, "\r\n"); }
        }
    };

    /// <summary>
    /// Writes the whole page from the current field values on every render: title, section tabs,
    /// header with the export button, loading indicator, restart notice, alerts card, three summary
    /// cards, job table and refresh footer. The sequence numbers are fixed literals, so the
    /// renderer can match frames between renders and update only what changed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => { content.AddContent(2, "System Monitoring"); }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-5 pb-8");

        // The section tabs are set to the monitoring section, so this page shows its sibling
        // monitoring navigation.
        builder.OpenComponent<CalvoRia.WebApp.Components.Layout.SectionTabs>(6);
        builder.AddComponentParameter(7, "Section", SectionNavigation.Monitoring);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n\r\n    ");

        // Page header with export action
        builder.OpenComponent<PageHeader>(9);
        builder.AddComponentParameter(10, "Title", "System Monitoring");
        builder.AddComponentParameter(11, "Subtitle", "Real-time system health, alerts, and job execution overview");
        builder.AddAttribute(12, "Actions", (RenderFragment)(content =>
        {
            content.OpenComponent<Telvonex.Axiom.Components.Primitives.Button>(13);
            content.AddComponentParameter(14, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Primary);
            content.AddComponentParameter(15, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Sm);
            content.AddComponentParameter(16, "LeadingIcon", "download");
            // While an export is running, the button shows its busy state.
            content.AddComponentParameter(17, "Loading", _isExporting);
            // Creating the callback with this as receiver makes the component re-render when
            // ExportDashboardAsync finishes.
            content.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportDashboardAsync));
            content.AddAttribute(19, "ChildContent", (RenderFragment)(innerContent => { innerContent.AddMarkupContent(20, "\r\n                Export to Excel\r\n            "); }));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // The indicator is drawn above the cards rather than in place of them. During a reload,
        // the cards keep showing the data from the previous load.
        if (_isLoading)
        {
            builder.OpenComponent<Telvonex.Axiom.Components.Primitives.Loading>(21);
            builder.AddComponentParameter(22, "Label", "Loading dashboard...");
            builder.CloseComponent();
        }

        // Pending restart notice
        if (!_isLoading && _hasPendingRestartChanges)
        {
            // Shown only when not loading and the last successful load reported pending restart
            // changes.
            builder.OpenComponent<Telvonex.Axiom.Components.Feedback.Alert>(23);
            builder.AddComponentParameter(24, "Variant", Telvonex.Axiom.Components.Feedback.Alert.AlertVariant.Warning);
            builder.AddComponentParameter(25, "Title", "Service Restart Required");
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(27, "div");
                content.AddAttribute(28, "class", "flex flex-wrap items-center justify-between gap-3");
                content.OpenElement(29, "span");
                // The count comes from the length of the list returned by GetPendingChangesAsync
                // during the last load that found pending changes.
                content.AddContent(30, _pendingRestartCount);
                content.AddContent(31, " configuration change(s) require a service restart.");
                content.CloseElement();
                content.AddMarkupContent(32, "\r\n                ");
                content.OpenComponent<Telvonex.Axiom.Components.Primitives.Button>(33);
                content.AddComponentParameter(34, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Secondary);
                content.AddComponentParameter(35, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Sm);
                content.AddComponentParameter(36, "LeadingIcon", "gear-six");
                // Leaves this page for the service management screen, where the pending changes
                // can be applied with a restart.
                content.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/administration/service-management")));
                content.AddAttribute(38, "ChildContent", (RenderFragment)(innerContent => { innerContent.AddMarkupContent(39, "\r\n                    Manage Service\r\n                "); }));
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        // Active alerts
        builder.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(40);
        builder.AddAttribute(41, "Header", (RenderFragment)(content =>
        {
            content.OpenElement(42, "div");
            content.AddAttribute(43, "class", "flex items-center justify-between gap-3");
            content.OpenElement(44, "div");
            content.AddAttribute(45, "class", "flex items-center gap-2");
            content.OpenComponent<Telvonex.Axiom.Components.Primitives.Icon>(46);
            content.AddComponentParameter(47, "Name", "bell");
            content.AddComponentParameter(48, "Size", 18);
            // The bell is yellow when at least one alert is loaded and green when there are none
            // or the alerts are not yet loaded.
            content.AddComponentParameter(49, "Class", AlertCount > 0 ? "text-warning" : "text-success");
            content.CloseComponent();
            content.AddMarkupContent(50, "\r\n                    ");
            content.AddMarkupContent(51, "<h2 class=\"text-base font-semibold text-text\">Active Alerts</h2>");
            content.CloseElement();
            content.AddMarkupContent(52, "\r\n                ");
            content.OpenElement(53, "div");
            content.AddAttribute(54, "class", "flex items-center gap-2");
            content.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(55);
            content.AddComponentParameter(56, "Variant", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger);
            content.AddComponentParameter(57, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
            content.AddAttribute(58, "ChildContent", (RenderFragment)(innerContent =>
            {
                // The ?. and ?? 0 cover a dictionary that is still null before the first load, and
                // GetValueOrDefault covers a severity with no entry. Both cases show 0.
                innerContent.AddContent(59, _alertStats?.GetValueOrDefault(AlertSeverity.Critical, 0) ?? 0);
                innerContent.AddMarkupContent(60, " Critical\r\n                    ");
            }));
            content.CloseComponent();
            content.AddMarkupContent(61, "\r\n                    ");
            content.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(62);
            content.AddComponentParameter(63, "Variant", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Warning);
            content.AddComponentParameter(64, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
            content.AddAttribute(65, "ChildContent", (RenderFragment)(innerContent =>
            {
                // Uses the same null and missing-key handling as the critical badge, here for the
                // Warning severity.
                innerContent.AddContent(66, _alertStats?.GetValueOrDefault(AlertSeverity.Warning, 0) ?? 0);
                innerContent.AddMarkupContent(67, " Warning\r\n                    ");
            }));
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(68, "Body", (RenderFragment)(content =>
        {
            // The comparison with true treats both a null list and an empty list as no alerts, and
            // both show the empty state.
            if (_alerts?.Any() == true)
            {
                content.OpenElement(69, "div");
                content.AddAttribute(70, "class", "-m-5");
                // Shows at most the first five alerts in the order the alert service returned
                // them.
                foreach (var alert in _alerts.Take(5))
                {
                    content.OpenElement(71, "div");
                    content.AddAttribute(72, "class", "flex items-start gap-3 border-b border-border-muted px-5 py-3 last:border-b-0");
                    content.OpenComponent<Telvonex.Axiom.Components.Primitives.Icon>(73);
                    // Icon and color both come from the severity through the two static mapping
                    // helpers.
                    content.AddComponentParameter(74, "Name", AlertIcon(alert.Severity));
                    content.AddComponentParameter(75, "Size", 18);
                    content.AddComponentParameter(76, "Class", "mt-0.5 shrink-0 " + AlertColorClass(alert.Severity));
                    content.CloseComponent();
                    content.AddMarkupContent(77, "\r\n                            ");
                    content.OpenElement(78, "div");
                    content.AddAttribute(79, "class", "min-w-0 flex-1");
                    content.OpenElement(80, "p");
                    content.AddAttribute(81, "class", "text-sm font-medium text-text");
                    content.AddContent(82, alert.Title);
                    content.CloseElement();
                    content.AddMarkupContent(83, "\r\n                                ");
                    content.OpenElement(84, "p");
                    content.AddAttribute(85, "class", "mt-0.5 text-xs text-text-muted");
                    content.AddContent(86, alert.Description);
                    content.CloseElement();
                    // The recommendation line with its lightbulb icon appears only when the alert
                    // has a non-empty recommended action.
                    if (!string.IsNullOrEmpty(alert.RecommendedAction))
                    {
                        content.OpenElement(87, "p");
                        content.AddAttribute(88, "class", "mt-1 flex items-center gap-1 text-xs text-accent");
                        content.OpenComponent<Telvonex.Axiom.Components.Primitives.Icon>(89);
                        content.AddComponentParameter(90, "Name", "lightbulb");
                        content.AddComponentParameter(91, "Size", 12);
                        content.CloseComponent();
                        content.AddMarkupContent(92, "\r\n                                        ");
                        content.OpenElement(93, "span");
                        content.AddContent(94, alert.RecommendedAction);
                        content.CloseElement();
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                }
                // Adds a footer only when alerts are hidden. For example, with 8 alerts, five rows
                // are drawn followed by "Showing 5 of 8 alerts".
                if (_alerts.Count > 5)
                {
                    content.OpenElement(95, "div");
                    content.AddAttribute(96, "class", "px-5 py-2 text-center text-xs text-text-muted");
                    content.AddContent(97, "Showing 5 of ");
                    content.AddContent(98, _alerts.Count);
                    content.AddContent(99, " alerts");
                    content.CloseElement();
                }
                content.CloseElement();
            }
            else
            {
                content.OpenComponent<Telvonex.Axiom.Components.Layout.EmptyState>(100);
                content.AddComponentParameter(101, "IconName", "check-circle");
                content.AddComponentParameter(102, "Title", "No active alerts");
                content.AddComponentParameter(103, "Description", "All systems are operating normally.");
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(104, "\r\n\r\n    ");

        // Workflow and fiscal day summary cards
        builder.OpenComponent<Telvonex.Axiom.Components.Layout.Grid>(105);
        // One column by default, with ColumnsMd set to 3 for the three summary cards.
        builder.AddComponentParameter(106, "Columns", 1);
        builder.AddComponentParameter(107, "ColumnsMd", (int?)3);
        builder.AddComponentParameter(108, "Gap", Telvonex.Axiom.Components.Layout.Grid.GridGap.Lg);
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(110);
            content.AddComponentParameter(111, "Class", "border-accent/25");
            content.AddAttribute(112, "Body", (RenderFragment)(innerContent =>
            {
                innerContent.AddMarkupContent(113, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Payment Workflows</p>");
                // A spinner is shown instead of counts until a payment summary has been loaded.
                if (_paymentSummary != null)
                {
                    innerContent.OpenElement(114, "p");
                    innerContent.AddAttribute(115, "class", "mt-2 text-2xl font-semibold tabular-nums text-accent");
                    // The large number is the total, and the line below breaks out the failed and
                    // stuck counts from the same summary.
                    innerContent.AddContent(116, _paymentSummary.TotalCount);
                    innerContent.CloseElement();
                    innerContent.AddMarkupContent(117, "\r\n                    ");
                    innerContent.OpenElement(118, "p");
                    innerContent.AddAttribute(119, "class", "mt-1 text-xs text-text-muted");
                    innerContent.OpenElement(120, "span");
                    innerContent.AddAttribute(121, "class", "text-danger");
                    innerContent.AddContent(122, _paymentSummary.FailedCount);
                    innerContent.AddContent(123, " Failed");
                    innerContent.CloseElement();
                    innerContent.AddMarkupContent(124, "\r\n                        ");
                    innerContent.AddMarkupContent(125, "<span class=\"mx-1\">·</span>\r\n                        ");
                    innerContent.OpenElement(126, "span");
                    innerContent.AddAttribute(127, "class", "text-warning");
                    innerContent.AddContent(128, _paymentSummary.StuckCount);
                    innerContent.AddContent(129, " Stuck");
                    innerContent.CloseElement();
                    innerContent.CloseElement();
                }
                else
                {
                    innerContent.OpenElement(130, "div");
                    innerContent.AddAttribute(131, "class", "mt-2");
                    innerContent.OpenComponent<Telvonex.Axiom.Components.Primitives.Spinner>(132);
                    innerContent.CloseComponent();
                    innerContent.CloseElement();
                }
            }));
            content.CloseComponent();
            content.AddMarkupContent(133, "\r\n\r\n        ");

            content.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(134);
            content.AddComponentParameter(135, "Class", "border-success/25");
            content.AddAttribute(136, "Body", (RenderFragment)(innerContent =>
            {
                innerContent.AddMarkupContent(137, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Statement Workflows</p>");
                // This card works like the payment card, but reads the statement summary and uses
                // success coloring.
                if (_statementSummary != null)
                {
                    innerContent.OpenElement(138, "p");
                    innerContent.AddAttribute(139, "class", "mt-2 text-2xl font-semibold tabular-nums text-success");
                    innerContent.AddContent(140, _statementSummary.TotalCount);
                    innerContent.CloseElement();
                    innerContent.AddMarkupContent(141, "\r\n                    ");
                    innerContent.OpenElement(142, "p");
                    innerContent.AddAttribute(143, "class", "mt-1 text-xs text-text-muted");
                    innerContent.OpenElement(144, "span");
                    innerContent.AddAttribute(145, "class", "text-danger");
                    innerContent.AddContent(146, _statementSummary.FailedCount);
                    innerContent.AddContent(147, " Failed");
                    innerContent.CloseElement();
                    innerContent.AddMarkupContent(148, "\r\n                        ");
                    innerContent.AddMarkupContent(149, "<span class=\"mx-1\">·</span>\r\n                        ");
                    innerContent.OpenElement(150, "span");
                    innerContent.AddAttribute(151, "class", "text-warning");
                    innerContent.AddContent(152, _statementSummary.StuckCount);
                    innerContent.AddContent(153, " Stuck");
                    innerContent.CloseElement();
                    innerContent.CloseElement();
                }
                else
                {
                    innerContent.OpenElement(154, "div");
                    innerContent.AddAttribute(155, "class", "mt-2");
                    innerContent.OpenComponent<Telvonex.Axiom.Components.Primitives.Spinner>(156);
                    innerContent.CloseComponent();
                    innerContent.CloseElement();
                }
            }));
            content.CloseComponent();
            content.AddMarkupContent(157, "\r\n\r\n        ");

            content.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(158);
            // The border color follows the fiscal day status through FiscalCardClass.
            content.AddComponentParameter(159, "Class", FiscalCardClass);
            content.AddAttribute(160, "Body", (RenderFragment)(innerContent =>
            {
                innerContent.AddMarkupContent(161, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Fiscal Day</p>");
                // The result is null both before the first load and when the summary has no
                // current day. In both cases, this card shows "No current fiscal day" rather than
                // a spinner.
                var currentDay = _fiscalDaySummary?.CurrentDay;
                if (currentDay != null)
                {
                    innerContent.OpenElement(162, "p");
                    innerContent.AddAttribute(163, "class", "mt-2 text-2xl font-semibold tabular-nums text-text");
                    // The fiscal date always uses the fixed yyyy-MM-dd pattern, whatever the
                    // culture.
                    innerContent.AddContent(164, currentDay.FiscalDate.ToString("yyyy-MM-dd"));
                    innerContent.CloseElement();
                    innerContent.AddMarkupContent(165, "\r\n                    ");
                    innerContent.OpenElement(166, "div");
                    innerContent.AddAttribute(167, "class", "mt-1 flex items-center gap-2 text-xs");
                    innerContent.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(168);
                    // Uses the same status mapping as the card border, and the badge text is the
                    // raw status string.
                    innerContent.AddComponentParameter(169, "Variant", FiscalBadgeVariant);
                    innerContent.AddComponentParameter(170, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
                    innerContent.AddAttribute(171, "ChildContent", (RenderFragment)(nestedContent => { nestedContent.AddContent(172, currentDay.Status); }));
                    innerContent.CloseComponent();
                    innerContent.AddMarkupContent(173, "\r\n                        ");
                    innerContent.OpenElement(174, "span");
                    innerContent.AddAttribute(175, "class", "text-text-muted");
                    innerContent.AddContent(176, currentDay.TransactionCount);
                    innerContent.AddContent(177, " transactions");
                    innerContent.CloseElement();
                    // The retries part appears only when at least one retry is recorded. For
                    // example, 2 retries adds "· 2 retries" after the transaction count.
                    if (currentDay.RetryCount > 0)
                    {
                        innerContent.OpenElement(178, "span");
                        innerContent.AddAttribute(179, "class", "text-warning");
                        innerContent.AddMarkupContent(180, "· ");
                        innerContent.AddContent(181, currentDay.RetryCount);
                        innerContent.AddContent(182, " retries");
                        innerContent.CloseElement();
                    }
                    innerContent.CloseElement();
                }
                else
                {
                    innerContent.AddMarkupContent(183, "<p class=\"mt-2 text-sm text-text-muted\">No current fiscal day</p>");
                }
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(184, "\r\n\r\n    ");

        // Recent job executions
        builder.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(185);
        builder.AddAttribute(186, "Header", (RenderFragment)(content => { content.AddMarkupContent(187, "<h2 class=\"text-base font-semibold text-text\">Recent Job Executions</h2>"); }));
        builder.AddAttribute(188, "Body", (RenderFragment)(content =>
        {
            content.OpenComponent<Telvonex.Axiom.Components.Data.DataTable<JobExecutionInfo>>(189);
            // Shows at most 10 of the up to 20 loaded jobs, and passes an empty sequence while the
            // list is null.
            content.AddComponentParameter(190, "Items", _recentJobs?.Take(10) ?? Enumerable.Empty<JobExecutionInfo>());
            content.AddComponentParameter(191, "Columns", JobColumns);
            // The table shows its loading state for as long as no job list has been loaded
            // successfully.
            content.AddComponentParameter(192, "Loading", _recentJobs == null);
            content.AddComponentParameter(193, "Class", "border-0 shadow-none");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(194, "\r\n\r\n    ");

        // Refresh footer
        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "flex items-center justify-end gap-2 text-xs text-text-muted");
        builder.OpenElement(197, "span");
        builder.AddContent(198, "Last updated: ");
        // The "T" pattern is the current culture's long time format, so only the time of day of
        // the last successful load is shown.
        builder.AddContent(199, _lastRefresh.ToLocalTime().ToString("T"));
        builder.CloseElement();
        builder.AddMarkupContent(200, "\r\n        ");
        builder.AddMarkupContent(201, "<span>·</span>\r\n        ");
        builder.OpenElement(202, "span");
        builder.AddContent(203, "Auto-refresh: ");
        builder.AddContent(204, _autoRefresh ? "ON" : "OFF");
        builder.CloseElement();
        builder.AddMarkupContent(205, "\r\n        ");
        builder.OpenComponent<Telvonex.Axiom.Components.Primitives.IconButton>(206);
        builder.AddComponentParameter(207, "Icon", "arrow-clockwise");
        builder.AddComponentParameter(208, "AriaLabel", "Refresh now");
        builder.AddComponentParameter(209, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Sm);
        builder.AddComponentParameter(210, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Secondary);
        // Refresh now runs the same LoadDataAsync as the timer, directly as a click handler.
        builder.AddComponentParameter(211, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDataAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs the first load, then starts the refresh loop only if the component was not disposed
    /// while the load was awaited.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadDataAsync();
        if (_disposed)
        {
            return;
        }
        // Ticks every 30 seconds, starting from when the first load finishes.
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // Discarding the task lets initialization finish while the loop keeps running alongside
        // the component until the timer is disposed.
        _ = RunAutoRefreshAsync();
    }

    /// <summary>
    /// Reloads every dashboard field in one pass. A failure in any call leaves all fields at their
    /// previous values and shows an error toast. The method runs on first load, on each timer tick
    /// and from the refresh button.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            _isLoading = true;

            // Load all dashboard data in parallel
            var alertsTask = AlertService.DetectAlertsAsync();
            // Each call starts as soon as it is made, and none is awaited yet, so all seven
            // service requests run at the same time.
            var alertStatsTask = AlertService.GetAlertStatisticsAsync();
            var paymentSummaryTask = WorkflowMonitoring.GetPaymentWorkflowStatusSummaryAsync();
            var statementSummaryTask = WorkflowMonitoring.GetStatementWorkflowStatusSummaryAsync();
            var fiscalDaySummaryTask = WorkflowMonitoring.GetFiscalDayStatusSummaryAsync();
            // Requests 20 recent executions, and the table displays the first 10 of them.
            var recentJobsTask = JobMonitoring.GetRecentJobExecutionsAsync(20);
            var pendingRestartTask = PendingRestartService.HasPendingChangesAsync();

            // WhenAll waits for every task. If any of them faults, this await throws before any
            // field is assigned, so a partial result never replaces the previous data.
            await Task.WhenAll(
                alertsTask,
                alertStatsTask,
                paymentSummaryTask,
                statementSummaryTask,
                fiscalDaySummaryTask,
                recentJobsTask,
                pendingRestartTask);

            // Every task has already completed here, so these awaits only unwrap results without
            // waiting.
            _alerts = await alertsTask;
            _alertStats = await alertStatsTask;
            _paymentSummary = await paymentSummaryTask;
            _statementSummary = await statementSummaryTask;
            _fiscalDaySummary = await fiscalDaySummaryTask;
            _recentJobs = await recentJobsTask;

            // Get pending restart information
            _hasPendingRestartChanges = await pendingRestartTask;
            if (_hasPendingRestartChanges)
            {
                // A second, sequential call that is made only when pending changes were reported.
                // Its failure is handled by the same catch as the others.
                _pendingRestartCount = (await PendingRestartService.GetPendingChangesAsync()).Count;
            }

            // The timestamp is set only after all assignments succeed.
            _lastRefresh = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // Shows only the exception message to the user and does not log the failure.
            Toast.Error($"Error loading dashboard data: {ex.Message}");
        }
        finally
        {
            // The finally block clears the loading flag and requests a render whether the load
            // succeeded or failed. StateHasChanged is needed because timer-driven loads do not
            // come from an event handler, which would trigger a render on its own.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Waits for each timer tick and reloads, until the timer is disposed or auto-refresh is off.
    /// </summary>
    private async Task RunAutoRefreshAsync()
    {
        if (_timer == null)
        {
            return;
        }

        // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop.
        // _autoRefresh is read only after a tick, so turning it off takes effect at the next tick.
        while (await _timer.WaitForNextTickAsync() && _autoRefresh)
        {
            // InvokeAsync moves the reload onto the component's renderer context, because the
            // timer continuation runs outside it. The loop waits for each reload to finish before
            // waiting for the next tick.
            await InvokeAsync(async () => await LoadDataAsync());
        }
    }

    /// <summary>
    /// Critical maps to danger and Warning to warning. Every other severity falls to info.
    /// </summary>
    private static string AlertColorClass(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Critical => "text-danger",
        AlertSeverity.Warning => "text-warning",
        _ => "text-info"
    };

    /// <summary>
    /// Uses the same severity split as AlertColorClass, so each alert's icon and color always
    /// agree.
    /// </summary>
    private static string AlertIcon(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Critical => "x-circle",
        AlertSeverity.Warning => "warning",
        _ => "info"
    };

    /// <summary>
    /// Fetches the export bytes and a filename from the export service, then hands both to the
    /// browser for download. The result is reported through a toast.
    /// </summary>
    private async Task ExportDashboardAsync()
    {
        try
        {
            _isExporting = true;
            // The render here makes the button show its busy state while the export is awaited.
            StateHasChanged();

            var excelData = await ReportExport.ExportDashboardToExcelAsync();
            var filename = ReportExport.GetDashboardExportFilename();

            // The browser page must define a global downloadFileFromBytes function. The bytes are
            // passed as a base64 string, so the interop call carries text rather than a binary
            // array.
            await JS.InvokeVoidAsync(
                "downloadFileFromBytes",
                filename,
                Convert.ToBase64String(excelData));

            Toast.Success("Dashboard exported successfully");
        }
        catch (Exception ex)
        {
            Toast.Error($"Error exporting dashboard: {ex.Message}");
            // Unlike load failures, export failures are also logged with the full exception.
            Logger.LogError(ex, "Error exporting dashboard");
        }
        finally
        {
            // The finally block clears the busy state even when the export or the download call
            // fails.
            _isExporting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Marks the component disposed and stops the refresh timer. Dispose can run while the first
    /// load is still in progress.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        // Disposing the timer makes a pending WaitForNextTickAsync return false and ends the loop.
        // The ?. covers the case where the timer was never created.
        _timer?.Dispose();
    }

    /// <summary>
    /// Supplies RenderMode.InteractiveServer through RenderModeAttribute, so the attribute on this
    /// class can declare its render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
