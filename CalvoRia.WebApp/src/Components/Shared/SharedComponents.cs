/*
 * Small components shared by the configuration, scheduling and integration pages, each drawn
 * directly in BuildRenderTree from its parameters. Most only display data and hand user actions
 * back through EventCallback parameters (row click, test connection, changed, completed), so the
 * parent decides when to reload. ScheduleJobList also calls the injected schedule service for its
 * row buttons and then raises OnChanged. ManualOperationPanel runs an operation through the
 * injected runner and keeps its own running flag and last result between renders.
 */
using CalvoRia.SharedKernel.Contracts.Operations;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Services.Integrations;
using CalvoRia.WebApp.Services.Scheduling;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telvonex.Axiom.Scheduling;

namespace CalvoRia.WebApp.Components.Shared;

/// <summary>A table of settings: click a row to edit it; a missing required value is marked.</summary>
public sealed class SettingsTable : ComponentBase
{
    [Parameter] public IReadOnlyList<ConfigurationSettingViewModel> Settings { get; set; } = [];
    [Parameter] public bool CanEdit { get; set; }
    [Parameter] public IReadOnlyDictionary<string, ConfigurationSettingEvaluation>? Evaluations { get; set; }
    [Parameter] public string? FocusKey { get; set; }
    [Parameter] public EventCallback<ConfigurationSettingViewModel> OnRowClick { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "settings-table w-full text-sm");
        // Each row's id is its setting key. Each click handler captures that loop iteration's
        // setting, so a click hands the clicked row's own setting to OnRowClick.
        foreach (var setting in Settings)
        {
            // A null Evaluations dictionary, or a key with no entry, gives a null evaluation and
            // an empty problem cell.
            var evaluation = Evaluations?.GetValueOrDefault(setting.Key);
            builder.OpenElement(2, "tr");
            builder.AddAttribute(3, "id", setting.Key);
            // Blazor omits an attribute whose value is null, so only the row whose key equals
            // FocusKey gets a class at all.
            builder.AddAttribute(4, "class", setting.Key == FocusKey ? "focused" : null);
            // Rows are clickable only when CanEdit is set; otherwise the table is read-only.
            if (CanEdit) builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => OnRowClick.InvokeAsync(setting)));
            builder.OpenElement(6, "td");
            builder.AddContent(7, setting.DisplayName);
            builder.CloseElement();
            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "class", "font-mono");
            // A secret with a non-empty value shows only bullets. Any other setting shows Value,
            // else DefaultValue, else nothing. For example, a null Value with default "30" shows
            // "30". A secret whose value is "" falls through to that "", not to its default.
            builder.AddContent(10, setting.IsSecret && !string.IsNullOrEmpty(setting.Value) ? "••••••" : setting.Value ?? setting.DefaultValue ?? "");
            builder.CloseElement();
            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "text-danger");
            builder.AddContent(13, evaluation?.Problem);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>A connection's state with its test button and the last test's result.</summary>
public sealed class ConnectionStatusCard : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? StatusLabel { get; set; }
    [Parameter] public string? StatusColorClass { get; set; }
    [Parameter] public string? StatusIcon { get; set; }
    [Parameter] public bool TestInProgress { get; set; }
    [Parameter] public bool TestDisabled { get; set; }
    [Parameter] public EventCallback OnTestConnection { get; set; }
    [Parameter] public TestResult? TestResult { get; set; }
    [Parameter] public RenderFragment? InfoContent { get; set; }
    [Parameter] public RenderFragment? ActionsContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "connection-status-card");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", StatusColorClass);
        builder.AddContent(6, StatusLabel);
        builder.CloseElement();
        builder.AddContent(7, InfoContent);
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        // The button is disabled while a test runs as well as when the parent disables it, so a
        // second click cannot start an overlapping test.
        builder.AddAttribute(10, "disabled", TestDisabled || TestInProgress);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => OnTestConnection.InvokeAsync()));
        builder.AddContent(12, TestInProgress ? "Testing..." : "Test connection");
        builder.CloseElement();
        builder.AddContent(13, ActionsContent);
        if (TestResult is { } result)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", result.Success ? "text-success" : "text-danger");
            // Duration is shown as whole milliseconds. For example, message "Connected" with
            // 1234.6 ms renders "Connected (1235 ms)".
            builder.AddContent(16, $"{result.Message} ({result.Duration.TotalMilliseconds:0} ms)");
            builder.CloseElement();
            // The details block appears only when Details is non-null and non-empty.
            if (result.Details is { Length: > 0 } details)
            {
                builder.OpenElement(17, "pre");
                builder.AddContent(18, details);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}

/// <summary>The jobs of one schedule group with their schedules and next runs.</summary>
public sealed class ScheduleJobList : ComponentBase
{
    [Parameter] public IReadOnlyList<JobScheduleRow> Rows { get; set; } = [];
    [Parameter] public DateTimeOffset Now { get; set; }
    [Parameter] public bool CanEdit { get; set; }
    [Parameter] public Func<JobScheduleRow, (string Name, string Href)?>? OwnerOf { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }
    [Inject] private JobScheduleViewService Schedules { get; set; } = null!;

    /// <summary>A row action: runs it, then lets the page reload the rows.</summary>
    private void ActionButton(RenderTreeBuilder builder, int sequence, string text, Action action)
    {
        // The region gives the button its own sequence scope, so every call can reuse the numbers
        // 0 to 4 without clashing with the list's numbering.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Telvonex.Axiom.Components.Primitives.Button>(0);
        builder.AddComponentParameter(1, "Size", Telvonex.Axiom.Components.Primitives.Button.ButtonSize.Xs);
        builder.AddComponentParameter(2, "Variant", Telvonex.Axiom.Components.Primitives.Button.ButtonVariant.Ghost);
        // The row action runs synchronously first. OnChanged is raised only after it returns, so
        // the parent reloads rows that already reflect the change.
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { action(); return OnChanged.InvokeAsync(); }));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "schedule-job-list");
        foreach (var row in Rows)
        {
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "data-job", row.Definition.JobId);
            builder.OpenElement(4, "strong");
            builder.AddContent(5, row.Definition.DisplayName);
            builder.CloseElement();
            builder.AddContent(6, $" · {row.Sentence}");
            // The clock text uses the row's zone and the relative text uses Now. Because Now is a
            // single parameter, every row is measured from the same instant.
            if (row.NextRun is { } next) builder.AddContent(7, $" · next {RunTimeText.Clock(next, Now, row.Zone)} ({RunTimeText.Relative(next, Now)})");
            if (row.LastRun is { } last) builder.AddContent(14, $" · last {RunTimeText.Clock(last, Now, row.Zone)} ({RunTimeText.Relative(last, Now)})");
            builder.OpenComponent<JobStateBadge>(8);
            builder.AddComponentParameter(9, nameof(JobStateBadge.State), row.Status.State);
            builder.AddComponentParameter(10, nameof(JobStateBadge.Text), row.Status.Text);
            builder.CloseComponent();
            // OwnerOf can be absent or return null for a row; either way no owner link is drawn.
            if (OwnerOf?.Invoke(row) is { } owner)
            {
                builder.OpenElement(11, "a");
                builder.AddAttribute(12, "href", owner.Href);
                builder.AddContent(13, owner.Name);
                builder.CloseElement();
            }
            if (CanEdit)
            {
                var jobId = row.Definition.JobId;
                // Registered rows get the Run now and Pause buttons; rows that are not registered
                // get Resume instead.
                if (row.IsRegistered)
                {
                    ActionButton(builder, 15, "Run now", () => Schedules.Trigger(jobId));
                    ActionButton(builder, 16, "Pause", () => Schedules.Pause(jobId));
                }
                else
                {
                    ActionButton(builder, 17, "Resume", Schedules.Resume);
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>Runs a named manual operation with its parameters and shows its result.</summary>
public sealed class ManualOperationPanel : ComponentBase
{
    [Inject] private ManualOperationRunner Runner { get; set; } = null!;

    [Parameter] public string OperationType { get; set; } = "";
    [Parameter] public string? ButtonText { get; set; }
    [Parameter] public string? ButtonIcon { get; set; }
    [Parameter] public IReadOnlyDictionary<string, string>? Parameters { get; set; }
    [Parameter] public EventCallback<OperationResult> OnCompleted { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? Attributes { get; set; }

    private bool _running;
    private OperationResult? _result;

    private async Task RunAsync()
    {
        // Setting the flag before the await lets the render at the first await show a disabled
        // "Running..." button, which blocks a second run.
        _running = true;
        try
        {
            // A null Parameters is replaced by an empty dictionary.
            _result = await Runner.RunAsync(OperationType, Parameters ?? new Dictionary<string, string>());
            // OnCompleted is awaited inside the try, so the button stays disabled until the
            // parent's handler finishes too. If the runner throws, _result keeps the previous
            // run's result.
            await OnCompleted.InvokeAsync(_result);
        }
        finally
        {
            // The flag is reset even when the run or the handler throws, so the button cannot stay
            // stuck on "Running...".
            _running = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Attributes the parent passes that match no parameter land on the outer div.
        builder.AddMultipleAttributes(1, Attributes);
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "disabled", _running);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, RunAsync));
        // The label falls back to OperationType when no ButtonText is given.
        builder.AddContent(6, _running ? "Running..." : ButtonText ?? OperationType);
        builder.CloseElement();
        if (_result is { } result)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", result.Success ? "text-success" : "text-danger");
            // Success lists the summary pairs; a failure shows only ErrorMessage. For example, a
            // summary {Imported: 12, Skipped: 1} renders "Imported: 12, Skipped: 1".
            builder.AddContent(9, result.Success ? string.Join(", ", result.Summary.Select(kv => $"{kv.Key}: {kv.Value}")) : result.ErrorMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>An integration's card on the hub: its state, facts and flows.</summary>
public sealed class IntegrationCard : ComponentBase
{
    [Parameter] public IntegrationDescriptor Integration { get; set; } = null!;
    [Parameter] public IntegrationStatus? Status { get; set; }
    [Parameter] public IReadOnlyList<IntegrationFlowRow> Flows { get; set; } = [];
    [Parameter] public DateTimeOffset Now { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "integration-card");
        // A null Status gives a null value, so the card carries no data-state attribute.
        builder.AddAttribute(2, "data-state", Status?.State.ToString());
        builder.OpenElement(3, "a");
        builder.AddAttribute(4, "href", Integration.Href);
        builder.AddContent(5, Integration.Name);
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddContent(7, Status?.Label);
        // The attention text is added only when present, after a " · " separator.
        builder.AddContent(8, Status?.Attention is { } attention ? $" · {attention}" : null);
        builder.CloseElement();
        builder.OpenElement(9, "ul");
        foreach (var flow in Flows)
        {
            builder.OpenElement(10, "li");
            builder.AddContent(11, $"{flow.Flow.Name} · {flow.Row.Sentence}");
            // Only the relative time to the next run is shown; flows with no next run show just
            // the name and the sentence.
            if (flow.Row.NextRun is { } next) builder.AddContent(12, $" · next {RunTimeText.Relative(next, Now)}");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>A titled notice panel around its content.</summary>
public sealed class ServiceTaxMappingPanel : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public object? Variant { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        // The variant's text is lowercased into a second class. For example, a Warning variant
        // gives "service-tax-mapping warning"; a null variant leaves a trailing space.
        builder.AddAttribute(1, "class", $"service-tax-mapping {Variant?.ToString()?.ToLowerInvariant()}");
        builder.OpenElement(2, "h4");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>A figure with its label (or a title with a description).</summary>
public sealed class StatCard : ComponentBase
{
    [Parameter] public string? Label { get; set; }
    [Parameter] public object? Value { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Description { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stat-card");
        builder.OpenElement(2, "p");
        // Label wins over Title, and below Value wins over Description, so one card serves both
        // the figure form and the title form.
        builder.AddContent(3, Label ?? Title);
        builder.CloseElement();
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "stat-value");
        builder.AddContent(6, Value ?? Description);
        builder.CloseElement();
        builder.CloseElement();
    }
}
