/*
 * Draws the card for a single scheduled job directly with RenderTreeBuilder. While Row is null, it
 * shows the title and a loading line with no badge. After that, RenderSchedule adds the sentence,
 * pending-change note, next run, latest detail, booked one-offs and buttons. Qualifier and
 * NextContext are optional suffixes on the sentence and the relative phrase. The callbacks carry
 * no argument, because the parent already knows which job this card shows.
 */
using System;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.Axiom.Scheduling;
using CalvoRia.WebApp.Services.Scheduling;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CalvoRia.WebApp.Components.Features.Scheduling;

/// <summary>
/// One scheduled job's card. Card title "Data backup" / "Payslips" / "Data-source grab · NetSuite";
/// badge = latest run state; sentence = "Runs {human cadence}, {zone/offset}" plus an optional
/// qualifier. Then a pending-change note, "Next {wall-clock}" + relative time, the latest run's
/// detail and the latest one-off, and a button row: the caller's content, "Run once…" and
/// (when the schedule is editable) "Edit schedule".
/// </summary>
public class JobScheduleCard : ComponentBase
{
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>The live row — null until the panel's first load, then a skeleton until this one lands.</summary>
    [Parameter]
    public JobScheduleRow? Row { get; set; }

    /// <summary>Click-time boundary (NOT render-frozen — a stale cached clock would read a job that has since ended as running for as long as the parent re-renders).</summary>
    [Parameter]
    public DateTimeOffset Now { get; set; }

    /// <summary>
    /// Appended to the sentence after a comma; null adds nothing.
    /// </summary>
    [Parameter]
    public string? Qualifier { get; set; }

    /// <summary>Extra next-run context appended AFTER the relative phrase
    /// (<c>Next 18:00 (in 2h) · off-scope — 18:00 · Manual only</c>).</summary>
    [Parameter]
    public string? NextContext { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Raised without a payload, unlike the distribution card's per-row callback.
    /// </summary>
    [Parameter]
    public EventCallback OnRunOnce { get; set; }

    [Parameter]
    public EventCallback OnEdit { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null Row gives a null state, which is not Running, so the card has no info border
        // while loading.
        var running = Row?.Status.State == JobRunState.Running;
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", running ? "border-info" : "");
        builder.AddAttribute(2, "Body", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder body)
    {
        body.OpenElement(3, "div");
        body.AddAttribute(4, "class", "flex flex-col gap-3");
        // Concatenating a null id gives "job-card-" while the row is loading.
        body.AddAttribute(5, "data-testid", "job-card-" + Row?.Definition.JobId);

        body.OpenElement(6, "div");
        body.AddAttribute(7, "class", "flex items-center justify-between gap-3");
        body.OpenElement(8, "h2");
        body.AddAttribute(9, "class", "text-base font-semibold text-text");
        body.AddContent(10, Title);
        body.CloseElement();
        // The badge appears only once the row has loaded.
        if (Row is not null)
        {
            body.OpenComponent<JobStateBadge>(11);
            body.AddComponentParameter(12, "State", Row.Status.State);
            body.AddComponentParameter(13, "Text", Row.Status.Text);
            body.CloseComponent();
        }
        body.CloseElement();

        if (Row is null)
        {
            body.AddMarkupContent(14, "<p class=\"text-sm text-text-muted\">Loading schedule…</p>");
        }
        else
        {
            RenderSchedule(body, Row);
        }

        body.CloseElement();
    }

    private void RenderSchedule(RenderTreeBuilder body, JobScheduleRow row)
    {
        body.OpenElement(15, "p");
        body.AddAttribute(16, "class", "text-sm text-text");
        body.AddAttribute(17, "data-testid", "job-schedule");
        body.AddContent(18, row.Sentence);
        // For example, a Qualifier of "weekdays only" renders the sentence followed by ", weekdays
        // only".
        body.AddContent(19, Qualifier == null ? "" : ", " + Qualifier);
        body.CloseElement();

        if (row.PendingSync)
        {
            body.OpenElement(20, "p");
            body.AddAttribute(21, "class", "text-xs text-warning");
            body.AddContent(22, "Changing to \"");
            body.AddContent(23, ScheduleCron.Describe(row.ConfiguredCron));
            body.AddContent(24, "\" within a minute.");
            body.CloseElement();
        }

        body.OpenElement(25, "div");
        body.AddAttribute(26, "class", "flex flex-wrap items-baseline gap-2");
        body.AddMarkupContent(27, "<span class=\"text-xs font-semibold uppercase tracking-wide text-text-muted\">Next</span>");
        if (row.NextRun is { } nextRun)
        {
            body.OpenElement(28, "span");
            body.AddAttribute(29, "class", "text-sm font-semibold text-text");
            body.AddAttribute(30, "data-testid", "job-next-run");
            body.AddContent(31, RunTimeText.Clock(nextRun, Now, row.Zone));
            body.CloseElement();
            body.AddMarkupContent(32, " ");
            body.OpenElement(33, "span");
            body.AddAttribute(34, "class", "text-xs text-text-muted");
            body.AddContent(35, RunTimeText.Relative(nextRun, Now));
            // NextContext is shown only when a next run exists, after a " · " separator. The
            // paused and not-scheduled texts never include it.
            body.AddContent(36, NextContext == null ? "" : " · " + NextContext);
            body.CloseElement();
        }
        else
        {
            body.OpenElement(37, "span");
            body.AddAttribute(38, "class", "text-sm text-text-muted");
            body.AddContent(39, row.IsEnabled ? "Not scheduled yet" : "Paused — runs only when started here");
            body.CloseElement();
        }
        body.CloseElement();

        if (row.Status.Detail is { } detail)
        {
            body.OpenElement(40, "p");
            body.AddAttribute(41, "class", "text-xs text-text-muted break-words");
            body.AddContent(42, detail);
            body.CloseElement();
        }

        // Shows only the first booked one-off and counts the rest. For example, two bookings show
        // entry 0's clock time and " (+1 more)".
        if (row.PendingOneOffs.Count > 0)
        {
            body.OpenElement(43, "p");
            body.AddAttribute(44, "class", "text-xs text-info");
            body.AddMarkupContent(45, "One-off run booked ");
            body.AddContent(46, RunTimeText.Clock(row.PendingOneOffs[0].RunAt, Now, row.Zone));
            body.AddContent(47, row.PendingOneOffs.Count > 1 ? $" (+{row.PendingOneOffs.Count - 1} more)" : "");
            body.CloseElement();
        }

        body.OpenElement(48, "div");
        body.AddAttribute(49, "class", "flex flex-wrap items-center gap-2");
        // The caller's content comes before the built-in buttons in the same row. The distribution
        // card instead places it below the list.
        body.AddContent(50, ChildContent);
        body.AddMarkupContent(51, " ");

        body.OpenComponent<Button>(52);
        body.AddComponentParameter(53, "Variant", Button.ButtonVariant.Secondary);
        body.AddComponentParameter(54, "Size", Button.ButtonSize.Small);
        body.AddComponentParameter(55, "LeadingIcon", "calendar-plus");
        // A job that is not registered keeps a disabled "Run once…" button rather than hiding it.
        body.AddComponentParameter(56, "Disabled", !row.IsRegistered);
        body.AddComponentParameter(57, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRunOnce.InvokeAsync()));
        body.AddAttribute(58, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(59, "Run once…")));
        body.CloseComponent();

        // Edit appears only when the row has a cron setting.
        if (row.CronSetting is not null)
        {
            body.OpenComponent<Button>(60);
            body.AddComponentParameter(61, "Variant", Button.ButtonVariant.Ghost);
            body.AddComponentParameter(62, "Size", Button.ButtonSize.Small);
            body.AddComponentParameter(63, "LeadingIcon", "pencil-simple");
            body.AddComponentParameter(64, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync()));
            body.AddAttribute(65, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(66, "Edit schedule")));
            body.CloseComponent();
        }

        body.CloseElement();
    }
}
