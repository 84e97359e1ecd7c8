/*
 * Edits a single configuration setting and draws nothing while no setting is loaded. A parent
 * calls Show with the setting and the edit right. The input writes each keystroke into _value.
 * SaveAsync checks required values, then writes through the management service. On success it
 * posts a toast, clears the setting so the dialog disappears, and raises OnSaved. Cancel only
 * clears the setting, so nothing is saved and OnSaved is not raised.
 */
using CalvoRia.WebApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CalvoRia.WebApp.Components.Shared;

/// <summary>Edits one setting: opened by Show, saved through the configuration management service.</summary>
public sealed class ConfigurationEditDialog : ComponentBase
{
    [Inject] private IConfigurationManagementService Settings { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;

    [Parameter] public EventCallback OnSaved { get; set; }

    private ConfigurationSettingViewModel? _setting;
    private bool _canEdit;
    private string? _value;
    private string? _error;

    public void Show(ConfigurationSettingViewModel setting, bool canEdit, bool canDelete, PendingRestartSummary? pendingRestart = null)
    {
        (_setting, _canEdit, _value, _error) = (setting, canEdit, setting.IsSecret ? "" : setting.Value, null);
        // Show is called directly by the parent rather than from an event handler, so without this
        // call the dialog would not render until something else did.
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        if (_setting is null) return;
        // A whitespace-only value counts as missing. For example, "   " for a required setting
        // shown as Port sets "Port is required." and makes no service call.
        if (_setting.IsRequired && string.IsNullOrWhiteSpace(_value))
        {
            _error = $"{_setting.DisplayName} is required.";
            return;
        }
        // A null value is sent as an empty string.
        var (success, error) = await Settings.SaveSettingAsync(_setting.Key, _value ?? "");
        if (!success)
        {
            _error = error;
            return;
        }
        Toast.Success($"{_setting.DisplayName} saved" + (_setting.RequiresRestart ? "; it takes effect after a restart." : "."));
        // The setting is cleared before OnSaved runs, so the next render drops the dialog even if
        // the parent's handler fails.
        _setting = null;
        await OnSaved.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_setting is null) return;
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "open", true);
        builder.AddAttribute(2, "class", "config-edit-dialog");
        builder.OpenElement(3, "h3");
        builder.AddContent(4, _setting.DisplayName);
        builder.CloseElement();
        builder.OpenElement(5, "p");
        builder.AddContent(6, _setting.Description);
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", _setting.IsSecret ? "password" : "text");
        builder.AddAttribute(9, "value", _value);
        builder.AddAttribute(10, "disabled", !_canEdit);
        // The binder copies each input event's value into _value.
        builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder<string?>(this, v => _value = v, _value));
        builder.CloseElement();
        if (_error is not null)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "text-danger");
            builder.AddContent(14, _error);
            builder.CloseElement();
        }
        if (_canEdit)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, SaveAsync));
            builder.AddContent(18, "Save");
            builder.CloseElement();
        }
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create(this, () => _setting = null));
        builder.AddContent(22, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }
}
