/*
 * Renders a server-interactive page showing the state of statement distribution: any pre-flight
 * validation issues, whether the Soltevik channel is on, with a toggle, the service provider short
 * code and where it came from, and a static placeholder card for SMS and email. On initialization
 * the component starts pre-flight validation and the channel-enabled lookup together, then
 * resolves the short code from the tenant cache first and from configuration second. Until that
 * finishes, the page shows only the title, header and a loading indicator. The toggle saves the
 * opposite enabled value as a setting and flips local state only when the save reports success. It
 * then re-runs pre-flight validation so the warning list matches the new state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using ErrorOr;
using ApplicationServices = CalvoRia.WebApp.Services;

namespace CalvoRia.WebApp.Components.Pages.Configuration;

// Served as the soltevik Settings tab (SoltevikSettingsPanel); /configuration/distribution is LegacyConfigurationRedirect's.
[DistributionConfiguration.InteractiveServerRenderModeAttribute]
public class DistributionConfiguration : ComponentBase
{
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync completes, shows
    /// the spinner instead of default field values.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Null and empty both mean no issues and hide the warning alert. It is set only from the
    /// Errors of a failed validation result.
    /// </summary>
    private List<Error>? _preflightErrors;

    private bool _soltevikEnabled;
    /// <summary>
    /// True only while ToggleSoltevikAsync is running, and passed to the toggle button's Loading
    /// parameter.
    /// </summary>
    private bool _savingSoltevik;

    private string? _shortCode;
    /// <summary>
    /// Only displayed when _shortCode is non-blank, in which case LoadAsync has set both fields
    /// together to one of its two source labels.
    /// </summary>
    private string? _shortCodeSource = string.Empty;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private IDistributionPreflightService PreflightService { get; set; } = null!;
    [Inject] private ITenantConfigRepository TenantConfigRepository { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private ApplicationServices.IConfigurationManagementService ConfigManagementService { get; set; } = null!;
    [Inject] private IChannelConfigurationService ChannelConfigService { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that Blazor uses to diff successive renders. Each
        // call site needs its own constant, and the loading, loaded, short-code and badge branches
        // use distinct numbers so a branch switch is detected.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Distribution Configuration - Telvonex Soltevik");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-5 pb-8");

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", "Distribution Configuration");
        builder.AddComponentParameter(8, "Subtitle", "Manage statement distribution channels");
        builder.AddAttribute(9, "Breadcrumbs", (RenderFragment)(crumbs =>
        {
            crumbs.OpenComponent<Breadcrumb>(10);
            crumbs.AddComponentParameter(11, "Items", new List<Breadcrumb.BreadcrumbItem>
            {
                new Breadcrumb.BreadcrumbItem("Configuration", "/configuration"),
                new Breadcrumb.BreadcrumbItem("Distribution", null)
            });
            crumbs.CloseComponent();
        }));
        builder.CloseComponent();

        // The loaded content depends on fields that LoadAsync fills, so it is withheld until the
        // flag is cleared.
        if (_isLoading)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex min-h-[300px] items-center justify-center");
            builder.OpenComponent<Loading>(14);
            builder.AddComponentParameter(15, "Label", "Loading channels...");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Shows one bullet per error, using each error's Description as the text.
            if (_preflightErrors != null && _preflightErrors.Count > 0)
            {
                builder.OpenComponent<Alert>(16);
                builder.AddComponentParameter(17, "Variant", Alert.AlertVariant.Warning);
                builder.AddComponentParameter(18, "Title", "Distribution pre-flight issues");
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(20, "ul");
                    content.AddAttribute(21, "class", "list-disc space-y-0.5 pl-5 text-xs");
                    foreach (var error in _preflightErrors)
                    {
                        content.OpenElement(22, "li");
                        content.AddContent(23, error.Description);
                        content.CloseElement();
                    }
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<Card>(24);
            builder.AddAttribute(25, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(26, "div");
                header.AddAttribute(27, "class", "flex items-center justify-between gap-3");

                header.OpenElement(28, "div");
                header.AddAttribute(29, "class", "flex items-center gap-2");
                header.OpenComponent<Icon>(30);
                header.AddComponentParameter(31, "Name", "credit-card");
                header.AddComponentParameter(32, "Size", 18);
                header.AddComponentParameter(33, "Class", "text-accent");
                header.CloseComponent();
                header.AddMarkupContent(35, "<h2 class=\"text-sm font-semibold text-text\">Soltevik Distribution</h2>");
                header.CloseElement();

                header.OpenElement(37, "div");
                header.AddAttribute(38, "class", "flex items-center gap-2");
                header.OpenElement(39, "span");
                header.AddAttribute(40, "class", "text-xs text-text-muted");
                header.AddContent(41, _soltevikEnabled ? "Enabled" : "Disabled");
                header.CloseElement();
                header.OpenComponent<Button>(43);
                // The button offers the opposite action: an enabled channel gets a secondary-style
                // Disable button, and a disabled one gets a primary-style Enable button.
                header.AddComponentParameter(44, "Variant", _soltevikEnabled ? Button.ButtonVariant.Secondary : Button.ButtonVariant.Primary);
                header.AddComponentParameter(45, "Size", Button.ButtonSize.Small);
                header.AddComponentParameter(46, "Loading", _savingSoltevik);
                // The callback is bound to this component, so the component re-renders after
                // ToggleSoltevikAsync completes and the label, variant and status text update.
                header.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSoltevikAsync));
                header.AddAttribute(48, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(49, _soltevikEnabled ? "Disable" : "Enable");
                }));
                header.CloseComponent();
                header.CloseElement();

                header.CloseElement();
            }));
            builder.AddAttribute(50, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(51, "div");
                body.AddAttribute(52, "class", "flex items-center justify-between gap-3");
                body.AddMarkupContent(53, "<span class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Service Provider Short Code</span>");
                body.OpenElement(54, "div");
                // A whitespace-only code counts as absent and shows the warning badge. For
                // example, a cached code of 4412 renders as "4412 (auto-fetched from Soltevik)".
                if (!string.IsNullOrWhiteSpace(_shortCode))
                {
                    body.OpenElement(55, "span");
                    body.AddAttribute(56, "class", "font-mono text-sm text-success");
                    body.AddContent(57, _shortCode);
                    body.CloseElement();
                    body.OpenElement(59, "span");
                    body.AddAttribute(60, "class", "ml-2 text-xs text-text-muted");
                    body.AddContent(61, "(");
                    body.AddContent(62, _shortCodeSource);
                    body.AddContent(63, ")");
                    body.CloseElement();
                }
                else
                {
                    body.OpenComponent<Badge>(64);
                    body.AddComponentParameter(65, "Variant", Badge.BadgeVariant.Warning);
                    body.AddComponentParameter(66, "Size", Badge.BadgeSize.Small);
                    body.AddAttribute(67, "ChildContent", (RenderFragment)(badge =>
                    {
                        badge.AddMarkupContent(68, "Not configured — will be auto-fetched from Soltevik on startup");
                    }));
                    body.CloseComponent();
                }
                body.CloseElement();
                body.CloseElement();

                body.OpenElement(70, "div");
                body.AddAttribute(71, "class", "mt-3");
                body.OpenComponent<Button>(72);
                body.AddComponentParameter(73, "Variant", Button.ButtonVariant.Secondary);
                body.AddComponentParameter(74, "Size", Button.ButtonSize.Small);
                body.AddComponentParameter(75, "LeadingIcon", "arrow-square-out");
                // Links to the separate Soltevik settings page, where the short code is configured.
                body.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/configuration/soltevik")));
                body.AddAttribute(77, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddMarkupContent(78, "Configure in Soltevik Settings");
                }));
                body.CloseComponent();
                body.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Card>(79);
            // Static placeholder with no state or callbacks.
            builder.AddComponentParameter(80, "Class", "border-dashed border-border-muted bg-surface-sunken/30");
            builder.AddAttribute(81, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(82, "div");
                body.AddAttribute(83, "class", "flex flex-wrap items-center gap-3");

                body.OpenElement(84, "div");
                body.AddAttribute(85, "class", "flex items-center gap-2 text-text-muted");
                body.OpenComponent<Icon>(86);
                body.AddComponentParameter(87, "Name", "envelope");
                body.AddComponentParameter(88, "Size", 16);
                body.CloseComponent();
                body.OpenComponent<Icon>(90);
                body.AddComponentParameter(91, "Name", "chat-circle");
                body.AddComponentParameter(92, "Size", 16);
                body.CloseComponent();
                body.CloseElement();

                body.AddMarkupContent(94,
                    "<div class=\"flex-1 min-w-0\"><p class=\"text-sm font-medium text-text-muted\">Telvonex Connect (SMS and email) — coming soon</p>" +
                    "<p class=\"text-xs text-text-faint\">SMS and email statements will be sent through Telvonex Connect. Channel preview is available on the Statement Details page; delivery settings will appear here when Telvonex Connect is connected.</p></div>");

                body.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Any exception from LoadAsync is turned into an error toast so the page still renders. Fields
    /// not yet assigned keep their defaults, for example Soltevik shown as Disabled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Toast.Error($"Failed to load distribution configuration: {ex.Message}");
        }
        finally
        {
            // Clearing the flag in finally removes the spinner on failure as well as success.
            _isLoading = false;
        }
    }

    private async Task LoadAsync()
    {
        // Both calls are started before anything is awaited, so the validation and the channel
        // lookup run concurrently.
        var preflightTask = PreflightService.ValidateAsync();
        var soltevikTask = ChannelConfigService.IsChannelEnabledAsync(string.Empty, DistributionChannel.Soltevik);

        // If either task faults, WhenAll throws before any field is assigned, and
        // OnInitializedAsync reports the failure. The awaits below then only read results that are
        // already complete.
        await Task.WhenAll(preflightTask, soltevikTask);

        var preflightResult = await preflightTask;
        _preflightErrors = preflightResult.IsError ? preflightResult.Errors : null;

        _soltevikEnabled = await soltevikTask;

        // The cached code takes precedence over the configured one. If both are blank, _shortCode
        // stays null and the badge is shown. For example, a blank cache and a configured value of
        // 5501 give "5501 (manual setting)".
        var cachedShortCode = TenantConfigRepository.GetCachedShortCode();
        // Reads the ServiceProviderShortCode entry under the Soltevik key prefix. The indexer
        // returns null when the key is absent, which the blank check below treats as not
        // configured.
        var configuredShortCode = Configuration[SoltevikConfigurationKeys.GetFullKey("ServiceProviderShortCode")];

        if (!string.IsNullOrWhiteSpace(cachedShortCode))
        {
            _shortCode = cachedShortCode;
            _shortCodeSource = "auto-fetched from Soltevik";
        }
        else if (!string.IsNullOrWhiteSpace(configuredShortCode))
        {
            _shortCode = configuredShortCode;
            _shortCodeSource = "manual setting";
        }
    }

    /// <summary>
    /// Persists the inverse of the current enabled flag through the configuration management
    /// service. It changes _soltevikEnabled only when the service reports success, so a failed save
    /// leaves the page showing the previous state.
    /// </summary>
    private async Task ToggleSoltevikAsync()
    {
        // Set before the first await, so the render that happens while the handler is pending can
        // show the button's loading state.
        _savingSoltevik = true;

        try
        {
            // bool.ToString yields "True" or "False", which is lowercased here. A currently
            // enabled channel therefore saves "false".
            var newValue = (!_soltevikEnabled).ToString().ToLowerInvariant();
            var (success, message) = await ConfigManagementService.SaveSettingAsync(
                "StatementDistribution:Channels:Soltevik:Enabled", newValue);

            // Toggles local state only after the save reports success. The failure branch shows
            // the service's message instead.
            if (success)
            {
                _soltevikEnabled = !_soltevikEnabled;
                Toast.Success($"Soltevik distribution {(_soltevikEnabled ? "enabled" : "disabled")}");
                // Re-validates after the change so the pre-flight alert reflects the new channel
                // state. If this throws, the toggle has already happened and the finally block
                // still clears the saving flag.
                await RefreshPreflightAsync();
            }
            else
            {
                Toast.Error($"Failed to update Soltevik channel: {message}");
            }
        }
        finally
        {
            // Runs whether the save succeeds, fails or throws, so the button never stays in its
            // loading state.
            _savingSoltevik = false;
        }
    }

    /// <summary>
    /// Uses the same result-to-list mapping as LoadAsync. A successful validation sets the list to
    /// null, which removes the alert on the next render.
    /// </summary>
    private async Task RefreshPreflightAsync()
    {
        var preflightResult = await PreflightService.ValidateAsync();
        _preflightErrors = preflightResult.IsError ? preflightResult.Errors : null;
    }

    /// <summary>
    /// Applied to the component to select the InteractiveServer render mode. Under that mode, the
    /// button callbacks above run server-side and trigger re-renders.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
