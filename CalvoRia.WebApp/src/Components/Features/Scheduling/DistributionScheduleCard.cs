/*
 * Draws one card for all statement-distribution channels directly with RenderTreeBuilder. While
 * Rows is null it shows a loading line. Once Rows is set, it keeps the rows that are enabled or
 * registered, renders each one through RenderRow, then adds the footnote and the caller's content
 * once. Each row's buttons send that row back through OnRunOnce or OnEdit, so the parent can tell
 * which channel was clicked. All times are formatted against the Now parameter rather than the
 * system clock, and the sequence numbers run in source order across RenderBody and RenderRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.Axiom.Scheduling;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Services.Scheduling;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CalvoRia.WebApp.Components.Features.Scheduling;

/// <summary>
/// One card for the statement-distribution channels. Every channel that is enabled or registered
/// gets a row: its name, latest run state, schedule sentence, a pending-change note, the next run,
/// the latest run's detail and any booked one-off runs, with "Run once…" and (when the schedule is
/// editable) "Edit schedule". The footnote and the caller's extra content follow once, below the list.
/// </summary>
public class DistributionScheduleCard : ComponentBase
{
    /// <summary>
    /// Null means not loaded yet and shows "Loading schedules…". An empty list, or one with no
    /// enabled or registered rows, shows the no-schedule note instead.
    /// </summary>
    [Parameter]
    public IReadOnlyList<JobScheduleRow>? Rows { get; set; }

    /// <summary>
    /// The reference instant for every clock and relative phrase on the card. It is passed in, so
    /// these texts only change when the parent re-renders with a new value.
    /// </summary>
    [Parameter]
    public DateTimeOffset Now { get; set; }

    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>The one schedule's note (zone · off channels · handlers) — shown once, not per row.</summary>
    [Parameter]
    public string? Footnote { get; set; }

    /// <summary>
    /// Rendered inside a wrapper div at the very end, below the list and the footnote. The wrapper
    /// is emitted even when this is null.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Receives the row whose "Run once…" button was clicked, so one handler can serve every
    /// channel.
    /// </summary>
    [Parameter]
    public EventCallback<JobScheduleRow> OnRunOnce { get; set; }

    [Parameter]
    public EventCallback<JobScheduleRow> OnEdit { get; set; }

    /// <summary>
    /// Checks every row in Rows, including rows that the list filters out. A running row that is
    /// neither enabled nor registered still turns the card border to info.
    /// </summary>
    private bool AnyRunning =>
        Rows is { } rows && rows.Any(r => r.Status.State == JobRunState.Running);

    /// <summary>The configured channel as an operator names it: "Email" / "WhatsApp" / "Drive".</summary>
    private static string ChannelName(JobScheduleRow row)
    {
        // A definition with no statement channel falls back to its display name.
        if (row.Definition.StatementChannel is not { } channel)
        {
            return row.Definition.DisplayName; // fallback — never a blank label
        }
        return ScheduledJobCatalog.ChannelLabel(channel);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        // Gives the card an info border while any run is in progress, and no extra class
        // otherwise.
        builder.AddComponentParameter(1, "Class", AnyRunning ? "border-info" : "");
        builder.AddAttribute(2, "Body", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder body)
    {
        body.OpenElement(3, "div");
        body.AddAttribute(4, "class", "flex flex-col gap-3");
        body.AddAttribute(5, "data-testid", "job-card-statement-distribution");

        body.OpenElement(6, "div");
        body.AddAttribute(7, "class", "flex items-center justify-between gap-3");
        body.OpenElement(8, "h2");
        body.AddAttribute(9, "class", "text-base font-semibold text-text");
        body.AddContent(10, Title);
        body.CloseElement();
        body.CloseElement();

        if (Rows is null)
        {
            body.AddMarkupContent(11, "<p class=\"text-sm text-text-muted\">Loading schedules…</p>");
        }
        else
        {
            // Rows that are neither enabled nor registered get no list item.
            var scheduled = Rows.Where(r => r.IsEnabled || r.IsRegistered).ToList();
            if (scheduled.Count == 0)
            {
                body.AddMarkupContent(12,
                    "<p class=\"text-sm text-text-muted\" data-testid=\"distribution-no-schedule\">No channel is on a schedule: statements are sent only when started here.</p>");
            }
            else
            {
                body.OpenElement(13, "ul");
                body.AddAttribute(14, "class", "flex flex-col divide-y divide-border");
                // Each row reuses sequence numbers 15–75. The footnote starts at 76 so that
                // numbers keep rising in source order after RenderRow's block.
                foreach (var row in scheduled)
                {
                    RenderRow(body, row);
                }
                body.CloseElement();
            }

            // Only null hides the footnote; an empty string still renders an empty paragraph.
            if (Footnote is not null)
            {
                body.OpenElement(76, "p");
                body.AddAttribute(77, "class", "text-xs text-text-muted");
                body.AddContent(78, Footnote);
                body.CloseElement();
            }

            body.OpenElement(79, "div");
            body.AddAttribute(80, "class", "flex flex-wrap items-center gap-2");
            body.AddContent(81, ChildContent);
            body.CloseElement();
        }

        body.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder item, JobScheduleRow row)
    {
        item.OpenElement(15, "li");
        item.AddAttribute(16, "class", "flex flex-col gap-1 py-2 first:pt-0 last:pb-0");
        // The row's JobId gives each list item its own test id, for example "job-row-" followed by
        // the id.
        item.AddAttribute(17, "data-testid", "job-row-" + row.Definition.JobId);

        item.OpenElement(18, "div");
        item.AddAttribute(19, "class", "flex flex-wrap items-center justify-between gap-2");
        item.OpenElement(20, "span");
        item.AddAttribute(21, "class", "text-sm font-semibold text-text");
        item.AddContent(22, ChannelName(row));
        item.CloseElement();
        item.AddMarkupContent(23, " ");
        item.OpenComponent<JobStateBadge>(24);
        item.AddComponentParameter(25, "State", row.Status.State);
        item.AddComponentParameter(26, "Text", row.Status.Text);
        item.CloseComponent();
        item.CloseElement();
        item.AddMarkupContent(27, " ");

        item.OpenElement(28, "p");
        item.AddAttribute(29, "class", "text-sm text-text");
        item.AddAttribute(30, "data-testid", "job-schedule");
        item.AddContent(31, row.Sentence);
        item.CloseElement();

        // Shows that the stored schedule differs from the live one, describing the configured cron
        // that will replace the sentence above.
        if (row.PendingSync)
        {
            item.OpenElement(32, "p");
            item.AddAttribute(33, "class", "text-xs text-warning");
            item.AddContent(34, "Changing to \"");
            item.AddContent(35, ScheduleCron.Describe(row.ConfiguredCron));
            item.AddContent(36, "\" within a minute.");
            item.CloseElement();
        }

        item.OpenElement(37, "div");
        item.AddAttribute(38, "class", "flex flex-wrap items-baseline gap-2");
        item.AddMarkupContent(39, "<span class=\"text-xs font-semibold uppercase tracking-wide text-text-muted\">Next</span>");
        // A null NextRun shows a text chosen by IsEnabled: "Not scheduled yet" when enabled, the
        // paused text when not.
        if (row.NextRun is { } nextRun)
        {
            item.OpenElement(40, "span");
            item.AddAttribute(41, "class", "text-sm font-semibold text-text");
            item.AddAttribute(42, "data-testid", "job-next-run");
            item.AddContent(43, RunTimeText.Clock(nextRun, Now, row.Zone));
            item.CloseElement();
            item.AddMarkupContent(44, " ");
            item.OpenElement(45, "span");
            item.AddAttribute(46, "class", "text-xs text-text-muted");
            item.AddContent(47, RunTimeText.Relative(nextRun, Now));
            item.CloseElement();
        }
        else
        {
            item.OpenElement(48, "span");
            item.AddAttribute(49, "class", "text-sm text-text-muted");
            item.AddContent(50, row.IsEnabled ? "Not scheduled yet" : "Paused — runs only when started here");
            item.CloseElement();
        }
        item.CloseElement();

        if (row.Status.Detail is { } detail)
        {
            item.OpenElement(51, "p");
            item.AddAttribute(52, "class", "text-xs text-text-muted break-words");
            item.AddContent(53, detail);
            item.CloseElement();
        }

        // Shows only the first booked entry plus a count of the rest. For example, three bookings
        // show the clock time of entry 0 followed by " (+2 more)".
        if (row.PendingOneOffs.Count > 0)
        {
            item.OpenElement(54, "p");
            item.AddAttribute(55, "class", "text-xs text-info");
            item.AddMarkupContent(56, "One-off run booked ");
            item.AddContent(57, RunTimeText.Clock(row.PendingOneOffs[0].RunAt, Now, row.Zone));
            item.AddContent(58, row.PendingOneOffs.Count > 1 ? $" (+{row.PendingOneOffs.Count - 1} more)" : "");
            item.CloseElement();
        }

        item.OpenElement(59, "div");
        item.AddAttribute(60, "class", "flex flex-wrap items-center gap-2");

        item.OpenComponent<Button>(61);
        item.AddComponentParameter(62, "Variant", Button.ButtonVariant.Secondary);
        item.AddComponentParameter(63, "Size", Button.ButtonSize.Small);
        item.AddComponentParameter(64, "LeadingIcon", "calendar-plus");
        // A row that is enabled but not registered keeps the button visible but disabled.
        item.AddComponentParameter(65, "Disabled", !row.IsRegistered);
        // The lambda captures this iteration's row, so each button reports its own channel.
        item.AddComponentParameter(66, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRunOnce.InvokeAsync(row)));
        item.AddAttribute(67, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(68, "Run once…")));
        item.CloseComponent();

        // "Edit schedule" appears only for rows that have a cron setting.
        if (row.CronSetting is not null)
        {
            item.OpenComponent<Button>(69);
            item.AddComponentParameter(70, "Variant", Button.ButtonVariant.Ghost);
            item.AddComponentParameter(71, "Size", Button.ButtonSize.Small);
            item.AddComponentParameter(72, "LeadingIcon", "pencil-simple");
            item.AddComponentParameter(73, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(row)));
            item.AddAttribute(74, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(75, "Edit schedule")));
            item.CloseComponent();
        }

        item.CloseElement();
        item.CloseElement();
    }
}
