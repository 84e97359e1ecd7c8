using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telvonex.SagePastel.Bridge.Web.Components;

/// <summary>
/// One <c>key: value</c> row of the report. One definition term per row, so a value may wrap without
/// losing which key it belongs to.
/// </summary>
public class Row : ComponentBase
{
    /// <summary>The key.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    /// <summary>The value.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex justify-between gap-3");

        // shrink-0 keeps the key from being squeezed, so only the value wraps.
        builder.OpenElement(2, "dt");
        builder.AddAttribute(3, "class", "shrink-0 text-text-muted");
        builder.AddContent(4, Label);
        builder.CloseElement();

        builder.OpenElement(5, "dd");
        // min-w-0 lets the value shrink below its content width inside the flex row, so long
        // values wrap rather than overflow.
        builder.AddAttribute(6, "class", "min-w-0 text-right text-text");
        builder.AddContent(7, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }
}
