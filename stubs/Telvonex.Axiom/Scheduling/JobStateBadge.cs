// Stand-in for Telvonex.Axiom.Scheduling.JobStateBadge (maker's library, not available): a job's run state as a label.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telvonex.Axiom.Scheduling;

public sealed class JobStateBadge : ComponentBase
{
    [Parameter] public JobRunState State { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? Attributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, Attributes);
        builder.AddAttribute(2, "class", "axiom-job-state axiom-job-state-" + State.ToString().ToLowerInvariant() + (Attributes?.GetValueOrDefault("class") is string c ? " " + c : ""));
        builder.AddContent(3, Text ?? State.ToString());
        builder.CloseElement();
    }
}
