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
/// The page is reachable at /monitoring.
/// </summary>
[Route("/monitoring")]
[InteractiveServerRenderMode]
public class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts true so the very first render, before OnInitializedAsync finishes, shows the loading
    /// indicator.
    /// </summary>
    private bool _isLoading = true;
    private bool _isExporting = false;
    private PeriodicTimer? _timer;
    private bool _disposed;
    private bool _autoRefresh = true;
    /// <summary>
    /// Set at construction, so until the first successful load the footer shows when the component
    /// was created.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.UtcNow;

    [Inject]
    private ILogger<Dashboard> Logger { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ToastService Toast { get; set; } = default!;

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

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    // Data
    private List<Alert>? _alerts;
    /// <summary>
    /// Per-severity counts come from a separate statistics call, not from _alerts. A severity
    /// absent from the dictionary is shown as 0.
    /// </summary>
    private Dictionary<AlertSeverity, int>? _alertStats;
    private WorkflowStatusSummary? _paymentSummary;
    private WorkflowStatusSummary? _statementSummary;
    private FiscalDayStatusSummary? _fiscalDaySummary;
    private List<JobExecutionInfo>? _recentJobs;

    // Pending restart state
    private bool _hasPendingRestartChanges;
    private int _pendingRestartCount;

    /// <summary>
    /// Null before the first successful load, so this counts as zero. The bell then shows the
    /// success colour.
    /// </summary>
    private int AlertCount => _alerts?.Count ?? 0;
    /// <summary>
    /// The comparison is exact and case-sensitive. Any status other than "Open" or "Closed",
    /// including a null summary or a missing current day, gets the danger border.
    /// </summary>
    private string FiscalCardClass => _fiscalDaySummary?.CurrentDay?.Status switch
    {
        "Open" => "border-success/25",
        "Closed" => "border-border-muted",
        _ => "border-danger/25"
    };
    /// <summary>
    /// Uses the same mapping as FiscalCardClass. Keep the two switches in step so the border and
    /// the badge always agree.
    /// </summary>
    private Telvonex.Axiom.Components.Layout.Badge.BadgeVariant FiscalBadgeVariant => _fiscalDaySummary?.CurrentDay?.Status switch
    {
        "Open" => Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success,
        "Closed" => Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Default,
        _ => Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger
    };

    /// <summary>
    /// A new list, with new template delegates, is built on every access, which means once per
    /// render. The Duration column formats with F0, so a fractional value such as 1234.6 is shown
    /// rounded as "1235 ms". A null duration is shown as "N/A". ExecutedAt is converted to the
    /// server's local time and formatted with the culture's short "g" pattern.
    /// </summary>
    private List<Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>> JobColumns => new()
    {
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Job",
            Template = (job) => __builder => { __builder.OpenElement(212, "p"); __builder.AddAttribute(213, "class", "font-medium text-text"); __builder.AddContent(214, job.JobName); __builder.CloseElement(); __builder.AddMarkupContent(215, "\r\n"); }
        },
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Status",
            Template = (job) => __builder =>
            {
                __builder.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(216);
                // Only the exact string "Succeeded" gets the success badge. Any other status,
                // including a running job or a different casing, is shown as danger.
                __builder.AddComponentParameter(217, "Variant", job.Status == "Succeeded" ? Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success : Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger);
                __builder.AddComponentParameter(218, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
                __builder.AddAttribute(219, "ChildContent", (RenderFragment)(__builder2 => { __builder2.AddContent(220, job.Status); }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(221, "\r\n");
            }
        },
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Duration",
            Template = (job) => __builder => { __builder.OpenElement(222, "span"); __builder.AddAttribute(223, "class", "tabular-nums text-text-muted"); __builder.AddContent(224, job.DurationMs.HasValue ? $"{job.DurationMs.Value:F0} ms" : "N/A"); __builder.CloseElement(); __builder.AddMarkupContent(225, "\r\n"); }
        },
        new Telvonex.Axiom.Components.Data.DataColumn<JobExecutionInfo>
        {
            Title = "Executed",
            Template = (job) => __builder => { __builder.OpenElement(226, "span"); __builder.AddAttribute(227, "class", "text-text-muted"); __builder.AddContent(228, job.ExecutedAt.LocalDateTime.ToString("g")); __builder.CloseElement(); __builder.AddMarkupContent(229, "\r\n"); }
        }
    };

    /// <summary>
    /// Sequence numbers are fixed literals for each source position. The diffing in Blazor matches
    /// frames by them, so they must not be computed or reused across positions. The job column
    /// templates use their own range, 212 to 229.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 => { __builder2.AddContent(2, "System Monitoring"); }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "space-y-5 pb-8");

        __builder.OpenComponent<CalvoRia.WebApp.Components.Layout.SectionTabs>(6);
        __builder.AddComponentParameter(7, "Section", SectionNavigation.Monitoring);
        __builder.CloseComponent();
        __builder.AddMarkupContent(8, "\r\n\r\n    ");

        // Page header with export action
        __builder.OpenComponent<PageHeader>(9);
        __builder.AddComponentParameter(10, "Title", "System Monitoring");
        __builder.AddComponentParameter(11, "Subtitle", "Real-time system health, alerts, and job execution overview");
        __builder.AddAttribute(12, "Actions", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Telvonex.Axiom.Components.Primitives.Button>(13);
            __builder2.AddComponentParameter(14, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Primary);
            __builder2.AddComponentParameter(15, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Sm);
            __builder2.AddComponentParameter(16, "LeadingIcon", "download");
            __builder2.AddComponentParameter(17, "Loading", _isExporting);
            __builder2.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportDashboardAsync));
            __builder2.AddAttribute(19, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddMarkupContent(20, "\r\n                Export to Excel\r\n            "); }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        if (_isLoading)
        {
            __builder.OpenComponent<Telvonex.Axiom.Components.Primitives.Loading>(21);
            __builder.AddComponentParameter(22, "Label", "Loading dashboard...");
            __builder.CloseComponent();
        }

        // Pending restart notice
        if (!_isLoading && _hasPendingRestartChanges)
        {
            // Shown only after loading finishes, so it is not displayed while the flag may be
            // stale. The count is the value from the most recent load that found pending changes.
            __builder.OpenComponent<Telvonex.Axiom.Components.Feedback.Alert>(23);
            __builder.AddComponentParameter(24, "Variant", Telvonex.Axiom.Components.Feedback.Alert.AlertVariant.Warning);
            __builder.AddComponentParameter(25, "Title", "Service Restart Required");
            __builder.AddAttribute(26, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(27, "div");
                __builder2.AddAttribute(28, "class", "flex flex-wrap items-center justify-between gap-3");
                __builder2.OpenElement(29, "span");
                __builder2.AddContent(30, _pendingRestartCount);
                __builder2.AddContent(31, " configuration change(s) require a service restart.");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(32, "\r\n                ");
                __builder2.OpenComponent<Telvonex.Axiom.Components.Primitives.Button>(33);
                __builder2.AddComponentParameter(34, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Secondary);
                __builder2.AddComponentParameter(35, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Sm);
                __builder2.AddComponentParameter(36, "LeadingIcon", "gear-six");
                __builder2.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/administration/service-management")));
                __builder2.AddAttribute(38, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddMarkupContent(39, "\r\n                    Manage Service\r\n                "); }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }

        // Active alerts
        __builder.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(40);
        __builder.AddAttribute(41, "Header", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(42, "div");
            __builder2.AddAttribute(43, "class", "flex items-center justify-between gap-3");
            __builder2.OpenElement(44, "div");
            __builder2.AddAttribute(45, "class", "flex items-center gap-2");
            __builder2.OpenComponent<Telvonex.Axiom.Components.Primitives.Icon>(46);
            __builder2.AddComponentParameter(47, "Name", "bell");
            __builder2.AddComponentParameter(48, "Size", 18);
            __builder2.AddComponentParameter(49, "Class", AlertCount > 0 ? "text-warning" : "text-success");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(50, "\r\n                    ");
            __builder2.AddMarkupContent(51, "<h2 class=\"text-base font-semibold text-text\">Active Alerts</h2>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(52, "\r\n                ");
            __builder2.OpenElement(53, "div");
            __builder2.AddAttribute(54, "class", "flex items-center gap-2");
            __builder2.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(55);
            __builder2.AddComponentParameter(56, "Variant", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Danger);
            __builder2.AddComponentParameter(57, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
            __builder2.AddAttribute(58, "ChildContent", (RenderFragment)(__builder3 =>
            {
                // Shows 0 both when the stats have not loaded and when Critical has no entry.
                __builder3.AddContent(59, _alertStats?.GetValueOrDefault(AlertSeverity.Critical, 0) ?? 0);
                __builder3.AddMarkupContent(60, " Critical\r\n                    ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(61, "\r\n                    ");
            __builder2.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(62);
            __builder2.AddComponentParameter(63, "Variant", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Warning);
            __builder2.AddComponentParameter(64, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
            __builder2.AddAttribute(65, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(66, _alertStats?.GetValueOrDefault(AlertSeverity.Warning, 0) ?? 0);
                __builder3.AddMarkupContent(67, " Warning\r\n                    ");
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(68, "Body", (RenderFragment)(__builder2 =>
        {
            // A null or empty list both fall through to the "No active alerts" state. This
            // includes a load that failed before any alerts arrived.
            if (_alerts?.Any() == true)
            {
                __builder2.OpenElement(69, "div");
                __builder2.AddAttribute(70, "class", "-m-5");
                // Shows the first five alerts in the order the service returned them. This does
                // not sort by severity.
                foreach (var alert in _alerts.Take(5))
                {
                    __builder2.OpenElement(71, "div");
                    __builder2.AddAttribute(72, "class", "flex items-start gap-3 border-b border-border-muted px-5 py-3 last:border-b-0");
                    __builder2.OpenComponent<Telvonex.Axiom.Components.Primitives.Icon>(73);
                    __builder2.AddComponentParameter(74, "Name", AlertIcon(alert.Severity));
                    __builder2.AddComponentParameter(75, "Size", 18);
                    __builder2.AddComponentParameter(76, "Class", "mt-0.5 shrink-0 " + AlertColorClass(alert.Severity));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(77, "\r\n                            ");
                    __builder2.OpenElement(78, "div");
                    __builder2.AddAttribute(79, "class", "min-w-0 flex-1");
                    __builder2.OpenElement(80, "p");
                    __builder2.AddAttribute(81, "class", "text-sm font-medium text-text");
                    __builder2.AddContent(82, alert.Title);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(83, "\r\n                                ");
                    __builder2.OpenElement(84, "p");
                    __builder2.AddAttribute(85, "class", "mt-0.5 text-xs text-text-muted");
                    __builder2.AddContent(86, alert.Description);
                    __builder2.CloseElement();
                    if (!string.IsNullOrEmpty(alert.RecommendedAction))
                    {
                        __builder2.OpenElement(87, "p");
                        __builder2.AddAttribute(88, "class", "mt-1 flex items-center gap-1 text-xs text-accent");
                        __builder2.OpenComponent<Telvonex.Axiom.Components.Primitives.Icon>(89);
                        __builder2.AddComponentParameter(90, "Name", "lightbulb");
                        __builder2.AddComponentParameter(91, "Size", 12);
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(92, "\r\n                                        ");
                        __builder2.OpenElement(93, "span");
                        __builder2.AddContent(94, alert.RecommendedAction);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // The footer appears only above five alerts. For example, 8 alerts render as five
                // rows plus "Showing 5 of 8 alerts".
                if (_alerts.Count > 5)
                {
                    __builder2.OpenElement(95, "div");
                    __builder2.AddAttribute(96, "class", "px-5 py-2 text-center text-xs text-text-muted");
                    __builder2.AddContent(97, "Showing 5 of ");
                    __builder2.AddContent(98, _alerts.Count);
                    __builder2.AddContent(99, " alerts");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenComponent<Telvonex.Axiom.Components.Layout.EmptyState>(100);
                __builder2.AddComponentParameter(101, "IconName", "check-circle");
                __builder2.AddComponentParameter(102, "Title", "No active alerts");
                __builder2.AddComponentParameter(103, "Description", "All systems are operating normally.");
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(104, "\r\n\r\n    ");

        // Workflow and fiscal day summary cards
        __builder.OpenComponent<Telvonex.Axiom.Components.Layout.Grid>(105);
        __builder.AddComponentParameter(106, "Columns", 1);
        __builder.AddComponentParameter(107, "ColumnsMd", (int?)3);
        __builder.AddComponentParameter(108, "Gap", Telvonex.Axiom.Components.Layout.Grid.GridGap.Lg);
        __builder.AddAttribute(109, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(110);
            __builder2.AddComponentParameter(111, "Class", "border-accent/25");
            __builder2.AddAttribute(112, "Body", (RenderFragment)(__builder3 =>
            {
                __builder3.AddMarkupContent(113, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Payment Workflows</p>");
                // A null summary means no successful load yet, so a spinner is shown instead of
                // zero counts.
                if (_paymentSummary != null)
                {
                    __builder3.OpenElement(114, "p");
                    __builder3.AddAttribute(115, "class", "mt-2 text-2xl font-semibold tabular-nums text-accent");
                    __builder3.AddContent(116, _paymentSummary.TotalCount);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(117, "\r\n                    ");
                    __builder3.OpenElement(118, "p");
                    __builder3.AddAttribute(119, "class", "mt-1 text-xs text-text-muted");
                    __builder3.OpenElement(120, "span");
                    __builder3.AddAttribute(121, "class", "text-danger");
                    __builder3.AddContent(122, _paymentSummary.FailedCount);
                    __builder3.AddContent(123, " Failed");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(124, "\r\n                        ");
                    __builder3.AddMarkupContent(125, "<span class=\"mx-1\">·</span>\r\n                        ");
                    __builder3.OpenElement(126, "span");
                    __builder3.AddAttribute(127, "class", "text-warning");
                    __builder3.AddContent(128, _paymentSummary.StuckCount);
                    __builder3.AddContent(129, " Stuck");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenElement(130, "div");
                    __builder3.AddAttribute(131, "class", "mt-2");
                    __builder3.OpenComponent<Telvonex.Axiom.Components.Primitives.Spinner>(132);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(133, "\r\n\r\n        ");

            __builder2.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(134);
            __builder2.AddComponentParameter(135, "Class", "border-success/25");
            __builder2.AddAttribute(136, "Body", (RenderFragment)(__builder3 =>
            {
                __builder3.AddMarkupContent(137, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Statement Workflows</p>");
                if (_statementSummary != null)
                {
                    __builder3.OpenElement(138, "p");
                    __builder3.AddAttribute(139, "class", "mt-2 text-2xl font-semibold tabular-nums text-success");
                    __builder3.AddContent(140, _statementSummary.TotalCount);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(141, "\r\n                    ");
                    __builder3.OpenElement(142, "p");
                    __builder3.AddAttribute(143, "class", "mt-1 text-xs text-text-muted");
                    __builder3.OpenElement(144, "span");
                    __builder3.AddAttribute(145, "class", "text-danger");
                    __builder3.AddContent(146, _statementSummary.FailedCount);
                    __builder3.AddContent(147, " Failed");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(148, "\r\n                        ");
                    __builder3.AddMarkupContent(149, "<span class=\"mx-1\">·</span>\r\n                        ");
                    __builder3.OpenElement(150, "span");
                    __builder3.AddAttribute(151, "class", "text-warning");
                    __builder3.AddContent(152, _statementSummary.StuckCount);
                    __builder3.AddContent(153, " Stuck");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenElement(154, "div");
                    __builder3.AddAttribute(155, "class", "mt-2");
                    __builder3.OpenComponent<Telvonex.Axiom.Components.Primitives.Spinner>(156);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(157, "\r\n\r\n        ");

            __builder2.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(158);
            __builder2.AddComponentParameter(159, "Class", FiscalCardClass);
            __builder2.AddAttribute(160, "Body", (RenderFragment)(__builder3 =>
            {
                __builder3.AddMarkupContent(161, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Fiscal Day</p>");
                // The date and status are read from the same CurrentDay instance, so one render
                // cannot mix two different days.
                var currentDay = _fiscalDaySummary?.CurrentDay;
                if (currentDay != null)
                {
                    __builder3.OpenElement(162, "p");
                    __builder3.AddAttribute(163, "class", "mt-2 text-2xl font-semibold tabular-nums text-text");
                    __builder3.AddContent(164, currentDay.FiscalDate.ToString("yyyy-MM-dd"));
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(165, "\r\n                    ");
                    __builder3.OpenElement(166, "div");
                    __builder3.AddAttribute(167, "class", "mt-1 flex items-center gap-2 text-xs");
                    __builder3.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(168);
                    __builder3.AddComponentParameter(169, "Variant", FiscalBadgeVariant);
                    __builder3.AddComponentParameter(170, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Sm);
                    __builder3.AddAttribute(171, "ChildContent", (RenderFragment)(__builder4 => { __builder4.AddContent(172, currentDay.Status); }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(173, "\r\n                        ");
                    __builder3.OpenElement(174, "span");
                    __builder3.AddAttribute(175, "class", "text-text-muted");
                    __builder3.AddContent(176, currentDay.TransactionCount);
                    __builder3.AddContent(177, " transactions");
                    __builder3.CloseElement();
                    // The retries segment is shown only for a positive count. Zero or negative
                    // values add nothing.
                    if (currentDay.RetryCount > 0)
                    {
                        __builder3.OpenElement(178, "span");
                        __builder3.AddAttribute(179, "class", "text-warning");
                        __builder3.AddMarkupContent(180, "· ");
                        __builder3.AddContent(181, currentDay.RetryCount);
                        __builder3.AddContent(182, " retries");
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.AddMarkupContent(183, "<p class=\"mt-2 text-sm text-text-muted\">No current fiscal day</p>");
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(184, "\r\n\r\n    ");

        // Recent job executions
        __builder.OpenComponent<Telvonex.Axiom.Components.Layout.Card>(185);
        __builder.AddAttribute(186, "Header", (RenderFragment)(__builder2 => { __builder2.AddMarkupContent(187, "<h2 class=\"text-base font-semibold text-text\">Recent Job Executions</h2>"); }));
        __builder.AddAttribute(188, "Body", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Telvonex.Axiom.Components.Data.DataTable<JobExecutionInfo>>(189);
            // Twenty executions are requested, but only the first ten in service order are shown.
            // A null list passes an empty sequence so the table never receives null.
            __builder2.AddComponentParameter(190, "Items", _recentJobs?.Take(10) ?? Enumerable.Empty<JobExecutionInfo>());
            __builder2.AddComponentParameter(191, "Columns", JobColumns);
            // The table shows its loading state until the first successful load assigns
            // _recentJobs.
            __builder2.AddComponentParameter(192, "Loading", _recentJobs == null);
            __builder2.AddComponentParameter(193, "Class", "border-0 shadow-none");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(194, "\r\n\r\n    ");

        // Refresh footer
        __builder.OpenElement(195, "div");
        __builder.AddAttribute(196, "class", "flex items-center justify-end gap-2 text-xs text-text-muted");
        __builder.OpenElement(197, "span");
        __builder.AddContent(198, "Last updated: ");
        // With interactive server rendering, ToLocalTime and the "T" format use the server's time
        // zone and the circuit's culture, not the browser's.
        __builder.AddContent(199, _lastRefresh.ToLocalTime().ToString("T"));
        __builder.CloseElement();
        __builder.AddMarkupContent(200, "\r\n        ");
        __builder.AddMarkupContent(201, "<span>·</span>\r\n        ");
        __builder.OpenElement(202, "span");
        __builder.AddContent(203, "Auto-refresh: ");
        __builder.AddContent(204, _autoRefresh ? "ON" : "OFF");
        __builder.CloseElement();
        __builder.AddMarkupContent(205, "\r\n        ");
        __builder.OpenComponent<Telvonex.Axiom.Components.Primitives.IconButton>(206);
        __builder.AddComponentParameter(207, "Icon", "arrow-clockwise");
        __builder.AddComponentParameter(208, "AriaLabel", "Refresh now");
        __builder.AddComponentParameter(209, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Sm);
        __builder.AddComponentParameter(210, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Secondary);
        // Manual refresh calls the same loader directly, outside the timer loop.
        __builder.AddComponentParameter(211, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDataAsync));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadDataAsync();
        if (_disposed)
        {
            return;
        }
        // The timer is created only after the first load completes, so the 30-second cadence
        // starts from that point rather than from component creation.
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // The loop is fire-and-forget so initialization completes and the page renders. The
        // discarded task is never awaited, so nothing here observes an exception it throws.
        _ = RunAutoRefreshAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            // While this is true, the loading indicator renders above the cards, and the cards
            // keep showing the previous data. The restart notice is hidden during this time.
            _isLoading = true;

            // Load all dashboard data in parallel
            var alertsTask = AlertService.DetectAlertsAsync();
            var alertStatsTask = AlertService.GetAlertStatisticsAsync();
            var paymentSummaryTask = WorkflowMonitoring.GetPaymentWorkflowStatusSummaryAsync();
            var statementSummaryTask = WorkflowMonitoring.GetStatementWorkflowStatusSummaryAsync();
            var fiscalDaySummaryTask = WorkflowMonitoring.GetFiscalDayStatusSummaryAsync();
            var recentJobsTask = JobMonitoring.GetRecentJobExecutionsAsync(20);
            var pendingRestartTask = PendingRestartService.HasPendingChangesAsync();

            // All seven calls are started above before anything is awaited, so they run
            // concurrently. If any of them faults, WhenAll throws before any field below is
            // assigned. The page then keeps the previous snapshot and _lastRefresh stays
            // unchanged.
            await Task.WhenAll(
                alertsTask,
                alertStatsTask,
                paymentSummaryTask,
                statementSummaryTask,
                fiscalDaySummaryTask,
                recentJobsTask,
                pendingRestartTask);

            // These awaits only unwrap results, because WhenAll has already completed every task.
            _alerts = await alertsTask;
            _alertStats = await alertStatsTask;
            _paymentSummary = await paymentSummaryTask;
            _statementSummary = await statementSummaryTask;
            _fiscalDaySummary = await fiscalDaySummaryTask;
            _recentJobs = await recentJobsTask;

            // Get pending restart information
            _hasPendingRestartChanges = await pendingRestartTask;
            // The change list is fetched only when the flag is set, so this is a second round
            // trip. When the flag is false, _pendingRestartCount keeps its old value, but the
            // notice that shows it is hidden.
            if (_hasPendingRestartChanges)
            {
                _pendingRestartCount = (await PendingRestartService.GetPendingChangesAsync()).Count;
            }

            // This is only reached when every call succeeded, so the footer time reflects the last
            // complete refresh.
            _lastRefresh = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // After a failure, fields that were never loaded stay null. The workflow cards then
            // keep their spinners and the job table stays in its loading state.
            Toast.Error($"Error loading dashboard data: {ex.Message}");
        }
        finally
        {
            _isLoading = false;
            // This runs even when loading failed, which clears the loading indicator and shows the
            // toast state.
            StateHasChanged();
        }
    }

    private async Task RunAutoRefreshAsync()
    {
        // _timer is assigned before this method is started. The guard only covers a call made
        // without a timer.
        if (_timer == null)
        {
            return;
        }

        // The loop waits for a tick before checking _autoRefresh, so the first automatic reload
        // happens 30 seconds after the initial load. WaitForNextTickAsync returns false once the
        // timer is disposed, which ends the loop when the page is torn down.
        while (await _timer.WaitForNextTickAsync() && _autoRefresh)
        {
            // Timer ticks arrive outside the renderer's synchronization context. InvokeAsync moves
            // the reload back onto it, which StateHasChanged inside LoadDataAsync requires.
            await InvokeAsync(async () => await LoadDataAsync());
        }
    }

    private static string AlertColorClass(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Critical => "text-danger",
        AlertSeverity.Warning => "text-warning",
        _ => "text-info"
    };

    private static string AlertIcon(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Critical => "x-circle",
        AlertSeverity.Warning => "warning",
        _ => "info"
    };

    private async Task ExportDashboardAsync()
    {
        try
        {
            _isExporting = true;
            // Renders immediately, before the export is awaited, so the button shows its loading
            // state during the export.
            StateHasChanged();

            var excelData = await ReportExport.ExportDashboardToExcelAsync();
            var filename = ReportExport.GetDashboardExportFilename();

            // The byte array is sent as base64 because it crosses JS interop as a string.
            // downloadFileFromBytes must be defined in script loaded by the page, or this call
            // throws and the error toast is shown.
            await JS.InvokeVoidAsync(
                "downloadFileFromBytes",
                filename,
                Convert.ToBase64String(excelData));

            Toast.Success("Dashboard exported successfully");
        }
        catch (Exception ex)
        {
            Toast.Error($"Error exporting dashboard: {ex.Message}");
            Logger.LogError(ex, "Error exporting dashboard");
        }
        finally
        {
            // Runs on both success and failure, so the button always leaves its loading state.
            _isExporting = false;
            StateHasChanged();
        }
    }

    public void Dispose()
    {
        // Disposing the timer ends the auto-refresh loop, because its pending wait returns false.
        _disposed = true;
        _timer?.Dispose();
    }

    /// <summary>
    /// A private nested attribute that supplies the mode for the [InteractiveServerRenderMode] on
    /// this class. The page therefore runs interactively on the server over a circuit.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// This is why timer callbacks, JS interop and local time all run on the server for this
        /// page.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
