using Telvonex.Axiom.Components.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Telvonex.SagePastel.Bridge.Web.Components;

/// <summary>
/// A command the operator runs themselves: monospace, in a contained chip whose copy button sits INSIDE
/// it. The copy button belongs with the command it copies — and it must stay the same size whether the
/// command is one word or a 200-character PowerShell line, so it reserves its own box beside the text
/// rather than floating over it, where a long command would run underneath it.
/// </summary>
/// <remarks>
/// Copying is a browser concern and only this element has a browser, so the whole thing lives here.
/// Silent where the API is unavailable: the command is already visible to select by hand. On an
/// insecure origin (plain HTTP) the clipboard API is absent and the JS throws.
/// </remarks>
public class CommandChip : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The command, as it would be typed.</summary>
    [Parameter, EditorRequired] public string Command { get; set; } = "";

    private bool _copied;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // overflow-hidden and max-w-full keep a long command inside the chip, so the code element
        // below truncates instead of stretching the row.
        builder.AddAttribute(1, "class", "inline-flex max-w-full items-center overflow-hidden rounded border border-border bg-surface-sunken align-middle");

        builder.OpenElement(2, "code");
        builder.AddAttribute(3, "class", "truncate px-1.5 py-0.5 font-mono text-xs text-text");
        // The title holds the full command, so a command cut off by truncate can still be read on
        // hover.
        builder.AddAttribute(4, "title", Command);
        builder.AddContent(5, Command);
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        // shrink-0 keeps the button the same size however long the command is.
        builder.AddAttribute(8, "class", "shrink-0 border-l border-border px-1.5 py-0.5 text-text-muted hover:bg-surface hover:text-text");
        builder.AddAttribute(9, "title", _copied ? "Copied" : "Copy command");
        builder.AddAttribute(10, "aria-label", "Copy " + Command);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));

        builder.OpenComponent<Icon>(12);
        builder.AddComponentParameter(13, "Name", _copied ? "check" : "copy");
        builder.AddComponentParameter(14, "Size", 12);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Copies <see cref="Command"/> and confirms it with a brief check in the same control.</summary>
    private async Task CopyAsync()
    {
        try
        {
            // This throws JSException where the clipboard API is absent, such as on plain HTTP.
            // The catch below swallows it, and the icon stays "copy".
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Command);
            // The check icon shows only after the write succeeds, so a failed copy never displays
            // "Copied".
            _copied = true;
            // StateHasChanged is needed here because the render that follows the event comes only
            // after this whole method, including the delay, has finished.
            StateHasChanged();
            await Task.Delay(1500);
            // No explicit render follows this reset. The icon goes back to "copy" on the re-render
            // that comes once the handler's task completes.
            _copied = false;
        }
        catch (JSException)
        {
            // No clipboard in this context — the command stays visible to select by hand.
        }
    }
}
