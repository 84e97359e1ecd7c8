/*
 * Shows an admin page of recurring jobs. LoadJobsAsync fills four fields in turn: the host
 * heartbeat, one schedule row per catalog definition, the jobs running right now, and the current
 * time. Every render fragment reads those fields. The render tree is built by hand. It holds an
 * overview card, a running-now card, and three group cards that each host a ScheduleJobList. The
 * header Refresh button and each list's OnChanged event both go through RefreshAsync. After the
 * first render, a 15-second timer reloads in the background while auto-refresh is ticked, and
 * Dispose stops that timer.
 */
namespace CalvoRia.WebApp.Components.Pages.Configuration;

using Telvonex.Axiom.Components.Feedback;
using Alert = Telvonex.Axiom.Components.Feedback.Alert;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.Axiom.Scheduling;
using CalvoRia.SharedKernel.Contracts.Scheduling;
using CalvoRia.SharedKernel.Models;
using CalvoRia.WebApp.Components.Features.Scheduling;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services.Integrations;
using CalvoRia.WebApp.Services.Monitoring;
using CalvoRia.WebApp.Services.Monitoring.Models;
using CalvoRia.WebApp.Services.Scheduling;
using CalvoRia.WebApp.Services.ServiceLifecycle;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Schedules admin page. Lists every recurring job by group with how it runs;
/// runs that are currently in flight show in their own section.
/// </summary>
[Route("/schedules")]
[Route("/configuration/jobs")]
[JobManagement.InteractiveServerRenderMode]
public class JobManagement : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private ServiceManagementService ManagementService { get; set; } = default!;
    [Inject] private IIntegrationRegistry Integrations { get; set; } = default!;
    /// <summary>
    /// Catalog.All gives the definitions that the rows are built from, and Catalog.Find maps a
    /// running job's recurring id back to a display name.
    /// </summary>
    [Inject] private ScheduledJobCatalog Catalog { get; set; } = default!;
    [Inject] private JobScheduleViewService Schedules { get; set; } = default!;
    [Inject] private IJobMonitoringService JobMonitoringService { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, before the awaited load finishes, shows the spinner instead
    /// of empty cards.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set to true in OnInitializedAsync and passed unchanged to every group's ScheduleJobList.
    /// </summary>
    private bool canEdit;
    /// <summary>
    /// Bound to the header checkbox. Unticking it does not stop the timer; each tick just returns
    /// early.
    /// </summary>
    private bool autoRefresh = true;
    /// <summary>
    /// Created only after the first render and released in Dispose.
    /// </summary>
    private System.Threading.Timer? refreshTimer;
    private HeartbeatStatus? _heartbeatStatus;
    /// <summary>
    /// Starts empty, so before the first load the counts read 0 of 0 and HasOtherZones is false.
    /// </summary>
    private IReadOnlyList<JobScheduleRow> _rows = Array.Empty<JobScheduleRow>();
    private List<RunningJobInfo> _running = [];
    /// <summary>
    /// Taken at the end of each load, not at each render, so start clocks and running durations
    /// only move when data is reloaded. Example: a job started at 10:00:00 and loaded at 10:00:40
    /// shows a duration of 40 seconds until the next refresh.
    /// </summary>
    private DateTimeOffset _now;

    /// <summary>True when any job is configured to run in a timezone other than the server's own.</summary>
    private bool HasOtherZones =>
        _rows.Any(r => !r.Zone.Id.Equals(TimeZoneInfo.Local.Id, StringComparison.Ordinal));

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames between renders.
    /// Nested fragments get their own builders, which is why RenderGroup can restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Schedules - Telvonex Sync")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-5 pb-8");

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", "Schedules");
        builder.AddComponentParameter(8, "Subtitle", "Every recurring job: when it runs, how the last run went, and when it runs next");
        builder.AddComponentParameter(9, "Actions", (RenderFragment)(a =>
        {
            a.OpenElement(10, "label");
            a.AddAttribute(11, "class", "flex cursor-pointer items-center gap-2 text-sm text-text-muted");
            a.OpenElement(12, "input");
            a.AddAttribute(13, "type", "checkbox");
            a.AddAttribute(14, "class", "cursor-pointer");
            // FormatValue, CreateBinder and SetUpdatesAttributeName form a manual two-way binding.
            // The browser's change event writes autoRefresh, and the checked attribute is marked
            // as browser-updated.
            a.AddAttribute(15, "checked", BindConverter.FormatValue(autoRefresh));
            a.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => autoRefresh = value, autoRefresh));
            a.SetUpdatesAttributeName("checked");
            a.CloseElement();
            a.AddContent(17, "Auto-refresh");
            a.CloseElement();

            a.OpenComponent<Button>(19);
            a.AddComponentParameter(20, "Variant", Button.ButtonVariant.Secondary);
            a.AddComponentParameter(21, "Size", Button.ButtonSize.Small);
            a.AddComponentParameter(22, "LeadingIcon", "arrow-clockwise");
            // Reloads through RefreshAsync, which reports failures as a toast.
            a.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            a.AddComponentParameter(24, "ChildContent", (RenderFragment)(c => c.AddContent(25, "Refresh")));
            a.CloseComponent();
        }));
        builder.CloseComponent();

        // Is only true until OnInitializedAsync completes, whether or not the load succeeded.
        if (isLoading)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "flex min-h-[300px] items-center justify-center");
            builder.OpenComponent<Loading>(28);
            builder.AddComponentParameter(29, "Label", "Loading jobs...");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<Card>(30);
            builder.AddComponentParameter(31, "Body", RenderOverview());
            builder.CloseComponent();

            // Is rendered before the group cards and is fed by _running, not _rows, so it can show
            // jobs that have no catalog row.
            builder.OpenElement(71, "section");
            builder.AddAttribute(72, "class", "space-y-2");
            builder.AddAttribute(73, "data-testid", "running-now");
            builder.AddMarkupContent(74,
                "<div><h3 class=\"text-sm font-semibold text-text\">Running now</h3>" +
                "<p class=\"text-xs text-text-muted\">Jobs Hangfire is processing at this moment, including outbox and housekeeping jobs not listed below</p></div>");
            builder.OpenComponent<Card>(75);
            builder.AddComponentParameter(76, "Padded", false);
            builder.AddComponentParameter(77, "Body", RenderRunning());
            builder.CloseComponent();
            builder.CloseElement();

            // Each card shows only rows whose Definition.Group matches, while the overview counts
            // cover every row in _rows.
            builder.AddContent(96, RenderGroup(ScheduleGroup.Business, "Business schedules", "Payment intake, statements and the fiscal day"));
            builder.AddContent(97, RenderGroup(ScheduleGroup.Pipeline, "Pipeline schedules", "Internal stages that move workflows through the engine"));
            builder.AddContent(98, RenderGroup(ScheduleGroup.SoltevikFeeds, "Soltevik feeds", "ERP account balances and exchange rates pushed to Soltevik, and this engine's heartbeat to Soltevik's fleet page. Their on/off and schedule changes take effect after a service restart."));

            builder.OpenComponent<Alert>(99);
            builder.AddComponentParameter(100, "Variant", Alert.AlertVariant.Info);
            builder.AddComponentParameter(101, "Title", "Advanced troubleshooting");
            builder.AddComponentParameter(102, "ChildContent", (RenderFragment)(c =>
            {
                c.AddMarkupContent(103, "For failed job details, retry queues, and server info, use the ");
                c.AddMarkupContent(104, "<a href=\"/hangfire\" target=\"_blank\" class=\"font-medium underline\">Hangfire Dashboard</a>.");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>Renders the overview card body: host status, enabled count and time zone note.</summary>
    private RenderFragment RenderOverview() => builder =>
    {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "flex flex-wrap items-center justify-between gap-3");
        builder.OpenElement(34, "div");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "flex items-center gap-2");
        builder.AddMarkupContent(37, "<h2 class=\"text-base font-semibold text-text\">Job Overview</h2>");
        // A null status, which happens before the first load completes or when that call fails,
        // shows no badge and falls through to the offline warning below.
        if (_heartbeatStatus?.IsAvailable == true)
        {
            builder.OpenComponent<Badge>(38);
            builder.AddComponentParameter(39, "Variant", Badge.BadgeVariant.Success);
            builder.AddComponentParameter(40, "Size", Badge.BadgeSize.Small);
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenElement(42, "span");
                c.AddAttribute(43, "class", "inline-flex items-center gap-1");
                c.OpenComponent<Icon>(44);
                c.AddComponentParameter(45, "Name", "check-circle");
                c.AddComponentParameter(46, "Size", 12);
                c.CloseComponent();
                c.AddContent(47, "JobHost Online");
                c.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "text-xs text-text-muted");
        // Example: with 5 rows of which 3 are enabled, this paragraph reads "3 of 5 jobs on".
        builder.AddContent(51, _rows.Count(r => r.IsEnabled));
        builder.AddContent(52, " of ");
        builder.AddContent(53, _rows.Count);
        builder.AddContent(54, " jobs on");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "p");
        builder.AddAttribute(57, "class", "text-xs text-text-muted");
        builder.AddAttribute(58, "data-testid", "schedules-zone");
        builder.AddContent(59, "Times are server time (");
        builder.AddContent(60, TimeZoneInfo.Local.DisplayName);
        builder.AddContent(61, ")");
        // Appends the note only when at least one row's zone id differs from the local zone id.
        builder.AddContent(62, HasOtherZones ? "; fiscal-day jobs show the FDMS time zone" : "");
        builder.AddContent(63, ".");
        builder.CloseElement();
        builder.CloseElement();

        // The != true test treats both a missing status and an unavailable one as offline.
        if (_heartbeatStatus?.IsAvailable != true)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mt-3");
            builder.OpenComponent<Alert>(66);
            builder.AddComponentParameter(67, "Variant", Alert.AlertVariant.Warning);
            builder.AddComponentParameter(68, "Title", "JobHost offline");
            builder.AddComponentParameter(69, "ChildContent", (RenderFragment)(c =>
                c.AddContent(70, "Job execution is paused. Changes saved here will take effect when JobHost restarts.")));
            builder.CloseComponent();
            builder.CloseElement();
        }
    };

    /// <summary>Renders the rows of jobs Hangfire is processing right now.</summary>
    private RenderFragment RenderRunning() => builder =>
    {
        // Returning here skips the row loop entirely, so an empty list renders a single message.
        if (_running.Count == 0)
        {
            builder.AddMarkupContent(78, "<p class=\"px-5 py-4 text-sm text-text-muted\">Nothing is running.</p>");
            return;
        }

        foreach (var job in _running)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "flex flex-wrap items-center justify-between gap-3 border-t border-border-muted px-5 py-3 first:border-t-0");
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "flex min-w-0 flex-col");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "text-sm font-semibold text-text");
            // Prefers the catalog display name and falls back to raw ids; see RunningName.
            builder.AddContent(85, RunningName(job));
            builder.CloseElement();
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "text-xs text-text-muted");
            // A missing start time gives fixed text instead of a clock.
            builder.AddContent(89, job.StartedAt is { } started
                ? "Started " + RunTimeText.Clock(started, _now, TimeZoneInfo.Local)
                : "Start time unknown");
            // Adds a marker for runs that were not started from a recurring schedule.
            builder.AddContent(91, job.IsOneOff ? " · one-off run" : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<JobStateBadge>(93);
            builder.AddComponentParameter(94, "State", JobRunState.Running);
            // The duration is measured against _now from the last load. Without a start time the
            // badge shows just "Running".
            builder.AddComponentParameter(95, "Text", job.StartedAt is { } since
                ? "Running · " + RunTimeText.Duration(_now - since)
                : "Running");
            builder.CloseComponent();
            builder.CloseElement();
        }
    };

    /// <summary>Renders one group's card, filtered to that group's rows.</summary>
    private RenderFragment RenderGroup(ScheduleGroup group, string title, string subtitle) => builder =>
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "space-y-2");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "class", "text-sm font-semibold text-text");
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "text-xs text-text-muted");
        builder.AddContent(8, subtitle);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<Card>(9);
        builder.AddComponentParameter(10, "Padded", false);
        builder.AddComponentParameter(11, "Body", (RenderFragment)(c =>
        {
            c.OpenComponent<ScheduleJobList>(12);
            // The filter runs again on each render of this fragment, so every card reflects the
            // latest _rows after a reload.
            c.AddComponentParameter(13, "Rows", _rows.Where(r => r.Definition.Group == group).ToList());
            c.AddComponentParameter(14, "Now", _now);
            c.AddComponentParameter(15, "CanEdit", canEdit);
            // The method group is cast to the exact delegate type so the list receives a Func and
            // not a method group.
            c.AddComponentParameter(16, "OwnerOf", (Func<JobScheduleRow, (string Name, string Href)?>)OwnerOf);
            // An edit in any list reloads all data for the whole page, not just that group.
            c.AddComponentParameter(17, "OnChanged", EventCallback.Factory.Create(this, RefreshAsync));
            c.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// A load failure becomes a toast. The finally block still clears isLoading, so the page
    /// renders with whatever fields were set before the failure.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            isLoading = true;
            canEdit = true;
            await LoadJobsAsync();
        }
        catch (Exception ex)
        {
            Toast.Error($"Failed to load job data: {ex.Message}");
        }
        finally
        {
            isLoading = false;
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // The first tick fires 15 seconds after the first render and then every 15 seconds.
            // The callback runs on a thread-pool thread, so InvokeAsync moves the load and
            // StateHasChanged onto the component's dispatcher. Any exception from that work is
            // dropped so that a failed tick does not surface.
            refreshTimer = new System.Threading.Timer(
                async _ =>
                {
                    if (!autoRefresh) return;
                    try
                    {
                        await InvokeAsync(async () =>
                        {
                            await LoadJobsAsync();
                            StateHasChanged();
                        });
                    }
                    catch
                    {
                        // Ignore errors during auto-refresh.
                    }
                },
                null,
                TimeSpan.FromSeconds(15),
                TimeSpan.FromSeconds(15));
        }
    }

    // --- Loading ---------------------------------------------------------------

    private async Task LoadJobsAsync()
    {
        // Calls run one after another. If one throws, the fields assigned before it keep their new
        // values and the later ones keep their old values. _now is set last, so it is measured
        // after the data arrives.
        _heartbeatStatus = await ManagementService.GetHeartbeatStatusAsync();
        _rows = await Schedules.GetRowsAsync(Catalog.All);
        _running = await JobMonitoringService.GetRunningJobsAsync();
        _now = Time.GetUtcNow();
    }

    /// <summary>
    /// Used by the Refresh button and by each list's OnChanged. It renders explicitly on success,
    /// and on failure it leaves the previous data and shows a toast.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            await LoadJobsAsync();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Toast.Error($"Refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: if RecurringJobId is found in the catalog, its DisplayName is used. If the id is
    /// set but not found, the id itself is shown. If the id is null, JobName is shown.
    /// </summary>
    private string RunningName(RunningJobInfo job) =>
        job.RecurringJobId is { } id && Catalog.Find(id) is { } definition
            ? definition.DisplayName
            : job.RecurringJobId ?? job.JobName;

    /// <summary>The integration that owns a job, as a link target, or null for engine jobs.</summary>
    private (string Name, string Href)? OwnerOf(JobScheduleRow row) =>
        Integrations.OwnerOf(row.Definition.JobId) is { } owner ? (owner.Name, owner.Href) : null;

    /// <summary>
    /// Stops the timer. Without this, ticks would keep calling into the component after it leaves
    /// the page.
    /// </summary>
    public void Dispose()
    {
        refreshTimer?.Dispose();
    }

    /// <summary>Runs the page with interactive server rendering.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Returns the framework's interactive server mode, which the renderer reads from this
        /// attribute on the page class.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
