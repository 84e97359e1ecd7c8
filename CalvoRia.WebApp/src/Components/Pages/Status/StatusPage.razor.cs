/*
 * Renders a system status page from the dependency-status snapshot held by an injected aggregator,
 * and keeps it current. It reads the aggregator's snapshot at initialization, subscribes to its
 * change event and unsubscribes in Dispose. Pushed snapshots, the Refresh button and Retry fix
 * actions all replace the Snapshot property; the render tree and every computed property derive
 * their output from that snapshot alone. Dependencies are split into Unhealthy, Degraded and
 * Healthy groups, shown in that order. Each dependency card can show a failure detail, key/value
 * data, fix-action buttons and a link to the integration that owns the health check.
 */
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.GalviTia.Core.Aggregation;
using Telvonex.GalviTia.Core.Abstractions;
using CalvoRia.WebApp.Components.Layout;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Services.Integrations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Components.Pages.Status;

/// <summary>
/// System Status page rendered from the live dependency-status snapshot.
/// </summary>
[Route("/status")]
[Route("/admin/status")]
[StatusPage.InteractiveServerRenderMode]
public class StatusPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the initial snapshot, the SnapshotChanged event and RunNowAsync; it is used by
    /// initialization, both refresh paths and Dispose.
    /// </summary>
    [Inject] private DependencyStatusAggregator Aggregator { get; set; } = null!;
    /// <summary>
    /// Used per dependency card to find the integration that owns a health check by its name, for
    /// the "Open …" link.
    /// </summary>
    [Inject] private IIntegrationRegistry Integrations { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Bound to the Refresh button's Loading parameter. RefreshAsync and RetryAsync set it while a
    /// run is awaited and clear it in finally, so a failing run does not leave the spinner on.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Starts as the Empty snapshot so the property is never null. OnInitialized replaces it before
    /// the first render.
    /// </summary>
    private DependencyStatusSnapshot Snapshot { get; set; } = DependencyStatusSnapshot.Empty;

    /// <summary>
    /// Builds the render tree by hand, so every frame carries a literal sequence number. The diff
    /// matches frames by these numbers, so each number must stay fixed per source position. Inside
    /// loops, every iteration reuses the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, "System Status");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-5 pb-8");

        builder.OpenComponent<SectionTabs>(6);
        // Selects the Monitoring section in the shared tab strip, which this page belongs to.
        builder.AddComponentParameter(7, nameof(SectionTabs.Section), SectionNavigation.Monitoring);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n\r\n    ");

        builder.OpenComponent<PageHeader>(9);
        builder.AddComponentParameter(10, nameof(PageHeader.Title), "System Status");
        // The subtitle and the overall card's paragraph both show BannerText, so the two always
        // agree.
        builder.AddComponentParameter(11, nameof(PageHeader.Subtitle), BannerText);
        builder.AddAttribute(12, nameof(PageHeader.Actions), (RenderFragment)(actionsBuilder =>
        {
            actionsBuilder.OpenElement(13, "span");
            actionsBuilder.AddAttribute(14, "class", "text-xs text-text-muted");
            actionsBuilder.AddContent(15, "Last refresh: ");
            // The conversion runs where the component renders, which in interactive server mode is
            // the server. The time therefore uses the server's time zone, not the browser's.
            actionsBuilder.AddContent(16, Snapshot.CheckedAt.ToLocalTime().ToString("HH:mm:ss"));
            actionsBuilder.CloseElement();
            actionsBuilder.AddMarkupContent(17, "\r\n            ");

            actionsBuilder.OpenComponent<Button>(18);
            actionsBuilder.AddComponentParameter(19, nameof(Button.Variant), Button.ButtonVariant.Primary);
            actionsBuilder.AddComponentParameter(20, nameof(Button.Size), Button.ButtonSize.Sm);
            actionsBuilder.AddComponentParameter(21, nameof(Button.LeadingIcon), "arrow-clockwise");
            actionsBuilder.AddComponentParameter(22, nameof(Button.Loading), _refreshing);
            // Binding with this as the receiver makes ComponentBase re-render when the async
            // handler first yields and again when it completes. That is how the Loading spinner
            // appears and then clears.
            actionsBuilder.AddComponentParameter(23, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            actionsBuilder.AddAttribute(24, nameof(Button.ChildContent), (RenderFragment)(labelBuilder =>
            {
                labelBuilder.AddMarkupContent(25, "\r\n                Refresh\r\n            ");
            }));
            actionsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        builder.OpenComponent<Card>(27);
        builder.AddComponentParameter(28, nameof(Card.Class), OverallCardClass);
        builder.AddAttribute(29, nameof(Card.Body), (RenderFragment)(bodyBuilder =>
        {
            bodyBuilder.OpenElement(30, "div");
            bodyBuilder.AddAttribute(31, "class", "flex items-center gap-3");

            bodyBuilder.OpenElement(32, "span");
            // The icon chip's colour class is appended to the fixed layout classes, so it follows
            // the overall status like the card border does.
            bodyBuilder.AddAttribute(33, "class", "inline-flex h-10 w-10 shrink-0 items-center justify-center rounded-md bg-surface-sunken " + OverallTextClass);
            bodyBuilder.OpenComponent<Icon>(34);
            bodyBuilder.AddComponentParameter(35, nameof(Icon.Name), OverallIcon);
            bodyBuilder.AddComponentParameter(36, nameof(Icon.Size), 22);
            bodyBuilder.CloseComponent();
            bodyBuilder.CloseElement();
            bodyBuilder.AddMarkupContent(37, "\r\n                ");

            bodyBuilder.OpenElement(38, "div");
            bodyBuilder.AddAttribute(39, "class", "min-w-0 flex-1");
            bodyBuilder.OpenElement(40, "div");
            bodyBuilder.AddAttribute(41, "class", "flex flex-wrap items-center gap-2");
            bodyBuilder.AddMarkupContent(42, "<h2 class=\"text-base font-semibold text-text\">Overall Health</h2>\r\n                        ");
            bodyBuilder.OpenComponent<Badge>(43);
            bodyBuilder.AddComponentParameter(44, nameof(Badge.Variant), OverallBadgeVariant);
            bodyBuilder.AddAttribute(45, nameof(Badge.ChildContent), (RenderFragment)(labelBuilder =>
            {
                // The enum is rendered through its ToString, so the badge reads "Healthy",
                // "Degraded" or "Unhealthy".
                labelBuilder.AddContent(46, Snapshot.OverallStatus);
            }));
            bodyBuilder.CloseComponent();
            bodyBuilder.CloseElement();
            bodyBuilder.AddMarkupContent(47, "\r\n                    ");

            bodyBuilder.OpenElement(48, "p");
            bodyBuilder.AddAttribute(49, "class", "mt-1 text-sm text-text-muted");
            bodyBuilder.AddContent(50, BannerText);
            bodyBuilder.CloseElement();
            bodyBuilder.CloseElement();

            bodyBuilder.CloseElement();
        }));
        builder.CloseComponent();

        // An empty snapshot shows a placeholder instead of groups. BannerText still counts zero
        // non-healthy entries in that case, so the header says all dependencies are healthy.
        if (Snapshot.Dependencies.Count == 0)
        {
            builder.OpenComponent<EmptyState>(51);
            builder.AddComponentParameter(52, nameof(EmptyState.IconName), "pulse");
            builder.AddComponentParameter(53, nameof(EmptyState.Title), "No dependencies reported yet");
            builder.AddComponentParameter(54, nameof(EmptyState.Description), "Health checks are still warming up.");
            builder.CloseComponent();
        }
        else
        {
            // Groups yields only non-empty groups, so this loop draws between zero and three
            // sections.
            foreach (var group in Groups)
            {
                builder.OpenElement(55, "div");

                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "mb-3 flex items-center gap-2");
                builder.OpenElement(58, "h3");
                builder.AddAttribute(59, "class", "text-sm font-semibold text-text");
                builder.AddContent(60, group.Label);
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n                    ");
                builder.OpenComponent<Badge>(62);
                // The badge colour is chosen from the group's label text, not from a status value.
                builder.AddComponentParameter(63, nameof(Badge.Variant), GroupBadgeVariant(group.Label));
                builder.AddComponentParameter(64, nameof(Badge.Size), Badge.BadgeSize.Sm);
                builder.AddAttribute(65, nameof(Badge.ChildContent), (RenderFragment)(countBuilder =>
                {
                    countBuilder.AddContent(66, group.Dependencies.Count);
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                ");

                builder.OpenComponent<Grid>(68);
                builder.AddComponentParameter(69, nameof(Grid.Columns), 1);
                builder.AddComponentParameter(70, nameof(Grid.ColumnsMd), (int?)2);
                builder.AddComponentParameter(71, nameof(Grid.ColumnsXl), (int?)3);
                builder.AddComponentParameter(72, nameof(Grid.Gap), Grid.GridGap.Md);
                builder.AddAttribute(73, nameof(Grid.ChildContent), (RenderFragment)(gridBuilder =>
                {
                    foreach (var dep in group.Dependencies)
                    {
                        // Each card is a separate RenderFragment with its own sequence space, so
                        // its numbering starts again at 0.
                        gridBuilder.AddContent(74, RenderDependencyCard(dep));
                    }
                }));
                builder.CloseComponent();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Counts every dependency whose status is not Healthy, which includes both Degraded and
    /// Unhealthy. For example, a count of 1 gives "1 monitored dependency needs attention.", while
    /// 3 gives "3 monitored dependencies need attention." The ternary supplies the singular or
    /// plural ending of "dependenc".
    /// </summary>
    private string BannerText
    {
        get
        {
            var attentionCount = Snapshot.Dependencies.Count(d => d.Status != HealthStatus.Healthy);
            if (attentionCount > 0)
            {
                return $"{attentionCount} monitored dependenc{(attentionCount == 1 ? "y needs" : "ies need")} attention.";
            }

            return "All monitored dependencies are healthy.";
        }
    }

    /// <summary>
    /// This is a lazy iterator that re-filters the current snapshot each time it is enumerated, and
    /// it skips empty buckets. HealthStatus has exactly the three values tested here, so each
    /// dependency lands in exactly one group. Worst-first ordering puts failing checks at the top.
    /// </summary>
    private IEnumerable<(string Label, IReadOnlyList<DependencyStatus> Dependencies)> Groups
    {
        get
        {
            var unhealthy = Snapshot.Dependencies.Where(d => d.Status == HealthStatus.Unhealthy).ToArray();
            if (unhealthy.Length > 0)
            {
                yield return ("Unhealthy", unhealthy);
            }

            var degraded = Snapshot.Dependencies.Where(d => d.Status == HealthStatus.Degraded).ToArray();
            if (degraded.Length > 0)
            {
                yield return ("Degraded", degraded);
            }

            var healthy = Snapshot.Dependencies.Where(d => d.Status == HealthStatus.Healthy).ToArray();
            if (healthy.Length > 0)
            {
                yield return ("Healthy", healthy);
            }
        }
    }

    /// <summary>
    /// The default arm covers Unhealthy. The same mapping is repeated in the icon, text-class and
    /// badge properties below, so the four must be changed together.
    /// </summary>
    private string OverallCardClass =>
        Snapshot.OverallStatus switch
        {
            HealthStatus.Healthy => "border-success/30 bg-success-muted/10",
            HealthStatus.Degraded => "border-warning/30 bg-warning-muted/10",
            _ => "border-danger/30 bg-danger-muted/10"
        };

    private string OverallIcon =>
        Snapshot.OverallStatus switch
        {
            HealthStatus.Healthy => "check-circle",
            HealthStatus.Degraded => "warning",
            _ => "x-circle"
        };

    private string OverallTextClass =>
        Snapshot.OverallStatus switch
        {
            HealthStatus.Healthy => "text-success",
            HealthStatus.Degraded => "text-warning",
            _ => "text-danger"
        };

    private Badge.BadgeVariant OverallBadgeVariant =>
        Snapshot.OverallStatus switch
        {
            HealthStatus.Healthy => Badge.BadgeVariant.Success,
            HealthStatus.Degraded => Badge.BadgeVariant.Warning,
            _ => Badge.BadgeVariant.Danger
        };

    /// <summary>
    /// Matches on the literal labels yielded by Groups. Renaming a label there without changing it
    /// here would turn that group's badge to Danger.
    /// </summary>
    private static Badge.BadgeVariant GroupBadgeVariant(string label) =>
        label switch
        {
            "Healthy" => Badge.BadgeVariant.Success,
            "Degraded" => Badge.BadgeVariant.Warning,
            _ => Badge.BadgeVariant.Danger
        };

    /// <summary>
    /// Returns a fragment that captures dep, so the card renders that dependency's values whenever
    /// the fragment is executed. Header and body are separate nested fragments, each numbered from
    /// 0.
    /// </summary>
    private RenderFragment RenderDependencyCard(DependencyStatus dep) => builder =>
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, nameof(Card.Class), DependencyCardClass(dep.Status));
        builder.AddComponentParameter(2, nameof(Card.Header), (RenderFragment)(headerBuilder =>
        {
            headerBuilder.OpenElement(0, "div");
            headerBuilder.AddAttribute(1, "class", "flex items-start justify-between gap-3");

            headerBuilder.OpenElement(2, "div");
            headerBuilder.AddAttribute(3, "class", "min-w-0");
            headerBuilder.OpenElement(4, "div");
            headerBuilder.AddAttribute(5, "class", "flex flex-wrap items-center gap-2");

            headerBuilder.OpenComponent<Badge>(6);
            headerBuilder.AddComponentParameter(7, nameof(Badge.Variant), DependencyBadgeVariant(dep.Status));
            headerBuilder.AddComponentParameter(8, nameof(Badge.Size), Badge.BadgeSize.Sm);
            headerBuilder.AddAttribute(9, nameof(Badge.ChildContent), (RenderFragment)(labelBuilder =>
            {
                labelBuilder.AddContent(0, dep.Status);
            }));
            headerBuilder.CloseComponent();
            headerBuilder.AddMarkupContent(10, "\r\n                        ");

            headerBuilder.OpenElement(11, "span");
            headerBuilder.AddAttribute(12, "class", "text-xs uppercase tracking-wide text-text-muted");
            headerBuilder.AddContent(13, dep.Kind);
            headerBuilder.CloseElement();

            headerBuilder.CloseElement();
            headerBuilder.AddMarkupContent(14, "\r\n                    ");
            headerBuilder.OpenElement(15, "h3");
            headerBuilder.AddAttribute(16, "class", "mt-1 text-sm font-semibold text-text");
            headerBuilder.AddContent(17, dep.Name);
            headerBuilder.CloseElement();
            headerBuilder.CloseElement();
            headerBuilder.AddMarkupContent(18, "\r\n                ");

            headerBuilder.OpenElement(19, "span");
            headerBuilder.AddAttribute(20, "class", "shrink-0 text-xs tabular-nums text-text-muted");
            // The format "0" rounds to whole milliseconds, so a duration of 12.6 ms shows as "13
            // ms".
            headerBuilder.AddContent(21, dep.Duration.TotalMilliseconds.ToString("0"));
            headerBuilder.AddContent(22, " ms");
            headerBuilder.CloseElement();

            headerBuilder.CloseElement();
        }));
        builder.AddAttribute(3, nameof(Card.Body), (RenderFragment)(bodyBuilder =>
        {
            bodyBuilder.OpenElement(0, "p");
            bodyBuilder.AddAttribute(1, "class", "text-sm text-text-muted");
            bodyBuilder.AddContent(2, dep.Summary);
            bodyBuilder.CloseElement();

            // The collapsible failure detail appears only when the reason has visible text. Null,
            // empty and whitespace-only reasons are all hidden.
            if (!string.IsNullOrWhiteSpace(dep.FailureReason))
            {
                bodyBuilder.OpenElement(3, "details");
                bodyBuilder.AddAttribute(4, "class", "mt-3");
                bodyBuilder.AddMarkupContent(5, "<summary class=\"cursor-pointer text-xs font-medium text-text hover:underline\">Failure details</summary>\r\n                    ");
                bodyBuilder.OpenElement(6, "pre");
                bodyBuilder.AddAttribute(7, "class", "mt-2 max-h-48 overflow-auto whitespace-pre-wrap break-words rounded-md bg-surface-sunken p-2 text-xs text-text-muted");
                bodyBuilder.AddContent(8, dep.FailureReason);
                bodyBuilder.CloseElement();
                bodyBuilder.CloseElement();
            }

            // Each data entry becomes a dt/dd pair in a two-column grid. Values go through
            // FormatValue, so null values render as empty cells.
            if (dep.Data.Count > 0)
            {
                bodyBuilder.OpenElement(9, "dl");
                bodyBuilder.AddAttribute(10, "class", "mt-3 grid grid-cols-2 gap-x-3 gap-y-1 text-xs");
                foreach (var entry in dep.Data)
                {
                    bodyBuilder.OpenElement(11, "dt");
                    bodyBuilder.AddAttribute(12, "class", "font-medium text-text-muted");
                    bodyBuilder.AddContent(13, entry.Key);
                    bodyBuilder.CloseElement();
                    bodyBuilder.AddMarkupContent(14, "\r\n                        ");
                    bodyBuilder.OpenElement(15, "dd");
                    bodyBuilder.AddAttribute(16, "class", "truncate text-text");
                    bodyBuilder.AddContent(17, FormatValue(entry.Value));
                    bodyBuilder.CloseElement();
                }
                bodyBuilder.CloseElement();
            }
            {
            // A null result means no integration claims this health check, and then no "Open" link
            // is drawn.
            var integration = Integrations.OwnerOfHealthCheck(dep.Name);

            // The action row is emitted only when there is at least one fix action or an owning
            // integration, which avoids an empty margin block.
            if (dep.FixActions.Count > 0 || integration is not null)
            {
                bodyBuilder.OpenElement(18, "div");
                bodyBuilder.AddAttribute(19, "class", "mt-3 flex flex-wrap items-center gap-2");
                foreach (var action in dep.FixActions)
                {
                    bodyBuilder.AddContent(20, RenderFixAction(action));
                }

                if (integration is not null)
                {
                    bodyBuilder.OpenElement(21, "a");
                    bodyBuilder.AddAttribute(22, "class", "text-sm font-medium text-accent hover:underline");
                    // The link target comes from the integration's Id, while the test id is built
                    // from the dependency name.
                    bodyBuilder.AddAttribute(23, "href", IntegrationRoutes.Detail(integration.Id));
                    bodyBuilder.AddAttribute(24, "data-testid", $"status-open-{dep.Name}");
                    bodyBuilder.AddContent(25, "Open ");
                    bodyBuilder.AddContent(26, integration.Name);
                    bodyBuilder.CloseElement();
                }

                bodyBuilder.CloseElement();
            }
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Builds one secondary button per fix action. The click lambda captures action, so each button
    /// dispatches its own action through InvokeFixActionAsync.
    /// </summary>
    private RenderFragment RenderFixAction(FixAction action) => builder =>
    {
        builder.OpenComponent<Button>(0);
        builder.AddComponentParameter(1, nameof(Button.Variant), Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(2, nameof(Button.Size), Button.ButtonSize.Sm);
        builder.AddComponentParameter(3, nameof(Button.LeadingIcon), FixActionIcon(action.Kind));
        builder.AddComponentParameter(4, nameof(Button.OnClick), EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(
            this,
            () => InvokeFixActionAsync(action)));
        builder.AddAttribute(5, nameof(Button.ChildContent), (RenderFragment)(labelBuilder =>
        {
            labelBuilder.AddContent(0, action.Label);
        }));
        builder.CloseComponent();
    };

    private static string DependencyCardClass(HealthStatus status) => status switch
    {
        HealthStatus.Healthy => "border-success/20",
        HealthStatus.Degraded => "border-warning/30",
        _ => "border-danger/30"
    };

    private static Badge.BadgeVariant DependencyBadgeVariant(HealthStatus status) => status switch
    {
        HealthStatus.Healthy => Badge.BadgeVariant.Success,
        HealthStatus.Degraded => Badge.BadgeVariant.Warning,
        _ => Badge.BadgeVariant.Danger
    };

    /// <summary>
    /// Only Navigate and Retry have specific icons; every other kind shows "play".
    /// </summary>
    private static string FixActionIcon(FixActionKind kind) => kind switch
    {
        FixActionKind.Navigate => "arrow-right",
        FixActionKind.Retry => "arrow-clockwise",
        _ => "play"
    };

    /// <summary>
    /// For Navigate, Target is used as the URI to navigate to. For Retry, Target is passed to
    /// RetryAsync as the name of the check to re-run. Any other kind matches neither case and the
    /// click does nothing here.
    /// </summary>
    private async Task InvokeFixActionAsync(FixAction action)
    {
        switch (action.Kind)
        {
            case FixActionKind.Navigate:
                Navigation.NavigateTo(action.Target);
                break;
            case FixActionKind.Retry:
                await RetryAsync(action.Target);
                break;
        }
    }

    /// <summary>
    /// Dates are formatted with the "u" pattern (yyyy-MM-dd HH:mm:ss followed by Z). A
    /// DateTimeOffset is converted to UTC first, while a DateTime is printed as-is. Null, or an
    /// object whose ToString returns null, becomes an empty string.
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        null => string.Empty,
        DateTimeOffset dto => dto.ToString("u"),
        DateTime dt => dt.ToString("u"),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// The current snapshot is copied before subscribing, so the first render has data without
    /// waiting for an event. Dispose removes this same handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Snapshot = Aggregator.Snapshot;
        Aggregator.SnapshotChanged += OnSnapshotChanged;
    }

    /// <summary>
    /// The event may be raised outside the renderer's synchronization context. InvokeAsync moves
    /// StateHasChanged onto the component's dispatcher, and the returned task lets the aggregator
    /// await the re-render.
    /// </summary>
    private Task OnSnapshotChanged(DependencyStatusSnapshot snapshot)
    {
        Snapshot = snapshot;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs every check immediately and shows the returned snapshot. _refreshing drives the button
    /// spinner, and ComponentBase re-renders before and after the await because this method is the
    /// click handler.
    /// </summary>
    private async Task RefreshAsync()
    {
        _refreshing = true;
        try
        {
            Snapshot = await Aggregator.RunNowAsync();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Re-runs only the check named by the fix action's Target. It shares _refreshing with
    /// RefreshAsync, so the header's Refresh button also shows loading during a retry.
    /// </summary>
    private async Task RetryAsync(string name)
    {
        _refreshing = true;
        try
        {
            Snapshot = await Aggregator.RunNowAsync(name);
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Unsubscribing stops the aggregator from holding this component and calling StateHasChanged
    /// on it after the page is gone.
    /// </summary>
    public void Dispose()
    {
        Aggregator.SnapshotChanged -= OnSnapshotChanged;
    }

    /// <summary>Live updates, Refresh and the fix actions need the circuit.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Declaring the mode through this nested attribute makes every instance of the page run
        /// interactively on the server, which is where injected services and ToLocalTime execute.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
