/*
 * Renders an ERP settings page for whichever provider is configured. On initialization it reads an
 * optional "focus" query value and loads the ERP-category settings and a configuration doctor
 * report. From these it derives the active provider and its URL, then groups the settings by
 * subcategory. The render tree shows a loading indicator first, then one card per settings group
 * with "Advanced" collapsible, a provider info card chosen by IsSage, and a connection status card
 * whose test button runs TestConnection. Saves from the shared ConfigurationEditDialog and from
 * inline table edits both go back through LoadSettingsAsync, so the derived provider, URL and
 * groups stay consistent with the stored settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;

using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.ErpPlugin.Dalrofen;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Components.Features.Configuration;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services;

namespace CalvoRia.WebApp.Components.Pages.Configuration;

/// <summary>
/// ERP Configuration page with dynamic provider configuration display.
/// </summary>
// Served as the ERPs' Settings tab (ErpSettingsPanel); /configuration/erp is LegacyConfigurationRedirect's.
[InteractiveServerRenderMode]
public class ErpConfiguration : ComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ToastService Toast { get; set; } = default!;

    [Inject]
    private PendingRestartService PendingRestartService { get; set; } = default!;

    [Inject]
    private IConfiguration Configuration { get; set; } = default!;

    [Inject]
    private IConnectionTestService ConnectionTestService { get; set; } = default!;

    [Inject]
    private IConfigurationDoctorService ConfigurationDoctor { get; set; } = default!;

    [Inject]
    private IConfigurationManagementService ConfigService { get; set; } = default!;

    /// <summary>
    /// Set by the component reference capture in BuildRenderTree. Row clicks can only come from a
    /// rendered table, and by then the dialog has rendered and this reference is set.
    /// </summary>
    private ConfigurationEditDialog _editDialog = null!;
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes awaiting,
    /// shows the spinner. It also keeps the focus scroll in OnAfterRenderAsync from running until
    /// the settings rows exist.
    /// </summary>
    private bool isLoading = true;
    private bool canEdit;
    private bool canDelete;
    private bool testInProgress;
    /// <summary>
    /// GetStatusColorClass and GetStatusIconName match these exact strings: "Healthy", "Unhealthy"
    /// and "Testing...". Anything else, including this initial "Unknown", falls to their default
    /// branch.
    /// </summary>
    private string connectionStatus = "Unknown";
    private TestResult? testResult;
    private bool advancedExpanded;
    private string? activeProvider;
    private string? currentProviderUrl;
    /// <summary>
    /// Raw value of the "focus" query parameter. It is passed to every SettingsTable and also
    /// turned into a DOM id for the one-time scroll.
    /// </summary>
    private string? _focusKey;
    private List<ConfigurationSettingViewModel>? erpSettings;
    /// <summary>
    /// Built only by GroupSettings. A key can be null for settings with no subcategory; such groups
    /// render under the heading "General".
    /// </summary>
    private List<KeyValuePair<string, List<ConfigurationSettingViewModel>>> groupedSettings = new();
    /// <summary>
    /// Rebuilt on every load from the doctor report. Lookups by setting key ignore case.
    /// </summary>
    private Dictionary<string, ConfigurationSettingEvaluation> evaluationByKey =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set before the JS call so the scroll runs at most once per component instance, even if
    /// another render happens while the call is awaited.
    /// </summary>
    private bool _focusScrolled;

    /// <summary>Whether the current ERP provider is Sage.</summary>
    private bool IsSage => string.Equals(activeProvider, "Sage", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames across renders. Each
    /// branch uses distinct numbers, and nested fragments restart at 0 in their own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "ERP Configuration - Telvonex Soltevik")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "space-y-5 pb-8");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "ERP Configuration");
        builder.AddComponentParameter(6, "Subtitle", "Manage ERP connection settings and test connectivity");
        builder.AddAttribute(7, "Breadcrumbs", (RenderFragment)RenderBreadcrumbs);
        builder.CloseComponent();

        if (isLoading)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex min-h-[300px] items-center justify-center");
            builder.OpenComponent<Loading>(10);
            builder.AddComponentParameter(11, "Label", "Loading settings...");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // When settings are null or empty, this alert replaces the groups, but the provider
            // info card and the connection status card below still render.
            if (erpSettings == null || !erpSettings.Any())
            {
                builder.OpenComponent<Alert>(12);
                builder.AddComponentParameter(13, "Variant", Alert.AlertVariant.Info);
                builder.AddComponentParameter(14, "Title", "No ERP settings found");
                builder.AddAttribute(15, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(0, "Settings will be available after configuration definitions are seeded.")));
                builder.CloseComponent();
            }
            else
            {
                foreach (var group in groupedSettings)
                {
                    // Only an exact, case-sensitive "Advanced" key gets the collapsible card.
                    // GroupSettings also sorts that group last.
                    if (group.Key == "Advanced")
                    {
                        builder.AddContent(16, RenderAdvancedGroup(group.Value));
                    }
                    else
                    {
                        builder.AddContent(17, RenderSettingsGroup(group.Key, group.Value));
                    }
                }
            }

            // Whichever provider info card is shown is tied to IsSage. Every value other than
            // "Sage", including null, shows the Dalrofen card.
            if (IsSage)
            {
                builder.AddContent(18, RenderSageInfo());
            }
            else
            {
                builder.AddContent(19, RenderDalrofenInfo());
            }

            builder.AddContent(20, (RenderFragment)RenderConnectionStatus);
        }

        builder.CloseElement();

        // The dialog sits outside the loading branch, so it renders and its reference is captured
        // even while settings are still loading.
        builder.OpenComponent<ConfigurationEditDialog>(21);
        // StateHasChanged is called after the reload so the refreshed groups, provider and URL
        // show at once.
        builder.AddComponentParameter(22, "OnSaved", EventCallback.Factory.Create(this, async () =>
        {
            await LoadSettingsAsync();
            StateHasChanged();
        }));
        builder.AddComponentReferenceCapture(23, value => _editDialog = (ConfigurationEditDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Edit and delete rights are granted unconditionally here. Any exception from reading the
    /// query or from either service call becomes an error toast. The finally block always clears
    /// isLoading, so the page leaves the spinner and shows whatever state was loaded; if
    /// erpSettings is still null, that is the "No ERP settings found" alert.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
            try
            {
                isLoading = true;

                canEdit = true;
                canDelete = true;

                var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
                // For example, "?focus=ERP:ActiveProvider" sets _focusKey to "ERP:ActiveProvider".
                // If the parameter is repeated, StringValues.ToString joins the values with
                // commas.
                if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("focus", out var focusParam))
                {
                    _focusKey = focusParam.ToString();
                }

                await LoadSettingsAsync();
            }
            catch (System.Exception ex)
            {
                Toast.Error($"Failed to load ERP configuration: {ex.Message}");
            }
            finally
            {
                isLoading = false;
            }
        }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs on the first render after loading ends, not necessarily the first render overall.
        // With no focus key this does nothing.
        if (!_focusScrolled && !isLoading && !string.IsNullOrEmpty(_focusKey))
        {
            _focusScrolled = true;
            // Convert setting key (e.g., "ERP:ActiveProvider" or "ERP:Dalrofen:DatabaseName")
            // to DOM ID format (e.g., "setting-erp-activeprovider" or "setting-erp-dalrofen-databasename")
            var elementId = $"setting-{_focusKey.Replace(':', '-').Replace('.', '-').ToLowerInvariant()}";
            // This needs a global JavaScript function named scrollToElement. If none is defined,
            // InvokeVoidAsync throws a JSException.
            await JS.InvokeVoidAsync("scrollToElement", elementId);
        }
    }

    /// <summary>
    /// Handles save from inline edit - reloads settings without closing any dialog.
    /// </summary>
    private async Task HandleInlineSaved()
    {
        // No StateHasChanged is needed here: this runs through an EventCallback bound to this
        // component, and Blazor re-renders the component after the handler completes.
        await LoadSettingsAsync();
    }

    /// <summary>
    /// Loads ERP provider settings grouped into basic and advanced groups.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        // Can be null. Every later use of erpSettings goes through null-conditional access or a
        // null check.
        erpSettings = await ConfigService.GetSettingsByCategoryAsync("ERP");

        // Load evaluations for inline badge display
        var report = await ConfigurationDoctor.GetReportAsync();
        // Keys are compared ignoring case. If two evaluations have keys that differ only in case,
        // ToDictionary throws; during initialization that exception ends up as the error toast.
        evaluationByKey = report.EvaluatedSettings.ToDictionary(
            e => e.Key, e => e, System.StringComparer.OrdinalIgnoreCase);

        // Extract current provider settings — provider name is bare (no subcategory).
        var activeProviderKey = ErpConfigurationKeys.GetFullKey("ActiveProvider");
        // Matching here uses ==, which is ordinal and case-sensitive, unlike evaluationByKey. The
        // first matching setting wins.
        var activeProviderSetting = erpSettings?.FirstOrDefault(s => s.Key == activeProviderKey);
        // A configured value wins over the default. If the ActiveProvider setting is missing,
        // activeProvider is null and the page treats the provider as Dalrofen, since IsSage is
        // false.
        activeProvider = activeProviderSetting?.IsConfigured == true
            ? activeProviderSetting.Value
            : activeProviderSetting?.DefaultValue;

        // Extract URL for current provider.
        // Dalrofen → gRPC service URL  |  Sage → bridge URL
        var urlKey = IsSage
            ? "ErpSettings:Sage:BridgeUrl"
            : "ErpSettings:Dalrofen:GrpcServiceUrl";

        // Uses the same exact match. For example, if the active provider is "sage", IsSage is true
        // and the BridgeUrl setting is read. If no setting matches, currentProviderUrl becomes
        // null, the test button is disabled and the info card shows its warning.
        var urlSetting = erpSettings?.FirstOrDefault(s => s.Key == urlKey);
        // A configured empty Value is kept as an empty string. Every later check uses
        // IsNullOrEmpty, so it behaves the same as a missing URL.
        currentProviderUrl = urlSetting?.IsConfigured == true ? urlSetting.Value : urlSetting?.DefaultValue;

        // Must run after erpSettings is assigned, because GroupSettings reads that field instead
        // of taking a parameter.
        GroupSettings();
    }

    private void GroupSettings()
    {
        // A null settings list leaves the previous groupedSettings in place rather than clearing
        // it.
        if (erpSettings == null) return;

        // Group by subcategory (e.g. Provider, Dalrofen, Advanced) rather than hard-coding key prefixes.
        groupedSettings = erpSettings
            .GroupBy(s => s.Subcategory)
            .OrderBy(g => g.Key is null ? 0 : g.Key == "Advanced" ? 999 : g.Min(s => s.DisplayOrder))
            .Select(g => new KeyValuePair<string, List<ConfigurationSettingViewModel>>(
                g.Key,
                g.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Key).ToList()))
            .ToList();
    }

    /// <summary>
    /// The Advanced body fragment reads this flag at render time, so toggling it mounts or unmounts
    /// that group's table.
    /// </summary>
    private void ToggleAdvancedExpansion()
    {
        advancedExpanded = !advancedExpanded;
    }

    /// <summary>
    /// State is set and StateHasChanged is called before the await, so "Testing..." and the busy
    /// state appear while the test runs. The finally block resets only testInProgress; the status
    /// and result keep the outcome. Blazor re-renders once the EventCallback completes.
    /// </summary>
    private async Task TestConnection()
    {
        testInProgress = true;
        testResult = null;
        connectionStatus = "Testing...";
        StateHasChanged();

        try
        {
            // With no active provider, the test runs as "Dalrofen", which matches the info card
            // shown for that case.
            var provider = activeProvider ?? "Dalrofen";
            // The SSL bypass flag is read from IConfiguration under the Dalrofen key, not from the
            // edited settings list, and this happens whichever provider is active. A missing value
            // reads as false.
            var bypassSslValidation = Configuration.GetValue<bool>(DalrofenConfigurationKeys.GetFullKey("BypassSslValidation"));
            // An empty string is sent when the URL is null. The status card disables the test
            // button in that case.
            testResult = await ConnectionTestService.TestErpAsync(provider, currentProviderUrl ?? string.Empty, bypassSslValidation);
            connectionStatus = testResult.Success ? "Healthy" : "Unhealthy";
        }
        catch (System.Exception ex)
        {
            // An exception from the service becomes a failed result with zero elapsed time, so the
            // card shows the exception message in the same way as a normal failure.
            testResult = new TestResult(false, "Connection test failed", ex.Message, System.TimeSpan.Zero, false);
            connectionStatus = "Unhealthy";
        }
        finally
        {
            testInProgress = false;
        }
    }

    private void HandleRowClick(ConfigurationSettingViewModel setting)
    {
        // The dialog gets the page-level edit and delete flags, which OnInitializedAsync sets.
        _editDialog.Show(setting, canEdit, canDelete);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. A null subcategory or any other name falls back to
    /// "gear-six".
    /// </summary>
    private static string SubcategoryIcon(string? subcategory) => subcategory switch
    {
        "Provider" => "arrows-left-right",
        "Dalrofen" => "hard-drives",
        "Sage" => "database",
        "Statement Generation" => "receipt",
        _ => "gear-six"
    };

    /// <summary>
    /// Keep these cases in step with the strings that TestConnection assigns to connectionStatus.
    /// The initial "Unknown" uses the default branch.
    /// </summary>
    private string GetStatusColorClass() => connectionStatus switch
    {
        "Healthy" => "dot-ok",
        "Unhealthy" => "dot-err",
        "Testing..." => "dot-warn",
        _ => "dot-unknown"
    };

    private string GetStatusIconName() => connectionStatus switch
    {
        "Healthy" => "check-circle",
        "Unhealthy" => "x-circle",
        "Testing..." => "hourglass",
        _ => "question"
    };

    /// <summary>
    /// The last item has a null link and stands for the current page.
    /// </summary>
    private void RenderBreadcrumbs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Breadcrumb>(0);
        builder.AddComponentParameter(1, "Items", new List<Breadcrumb.BreadcrumbItem>
        {
            new Breadcrumb.BreadcrumbItem("Configuration", "/configuration"),
            new Breadcrumb.BreadcrumbItem("ERP", null)
        });
        builder.CloseComponent();
    }

    /// <summary>
    /// Each call returns a new fragment that captures its arguments. It is static because it reads
    /// no component state.
    /// </summary>
    private static RenderFragment RenderIcon(string name, int size, string cssClass) => builder =>
    {
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.CloseComponent();
    };

    /// <summary>
    /// Used by both the regular group cards and the Advanced card. Row clicks open the edit dialog,
    /// and inline saves reload settings through HandleInlineSaved without opening it.
    /// </summary>
    private RenderFragment RenderSettingsTable(List<ConfigurationSettingViewModel> settings) => builder =>
    {
        builder.OpenComponent<SettingsTable>(0);
        builder.AddComponentParameter(1, "Settings", settings);
        builder.AddComponentParameter(2, "CanEdit", canEdit);
        builder.AddComponentParameter(3, "Evaluations", evaluationByKey);
        builder.AddComponentParameter(4, "FocusKey", _focusKey);
        builder.AddComponentParameter(5, "OnRowClick", EventCallback.Factory.Create<ConfigurationSettingViewModel>(this, HandleRowClick));
        builder.AddComponentParameter(6, "OnSaved", EventCallback.Factory.Create(this, HandleInlineSaved));
        builder.CloseComponent();
    };

    /// <summary>
    /// The card header is a full-width button that toggles advancedExpanded; the caret icon
    /// reflects that state. The count comes from the list passed in, so 7 settings give "Advanced
    /// (7 settings)".
    /// </summary>
    private RenderFragment RenderAdvancedGroup(List<ConfigurationSettingViewModel> settings) => builder =>
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Padded", false);
        builder.AddAttribute(2, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(0, "button");
            header.AddAttribute(1, "type", "button");
            header.AddAttribute(2, "class", "flex w-full items-center justify-between gap-3 px-5 py-3 text-left transition-colors hover:bg-surface-sunken/30");
            header.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAdvancedExpansion));
            header.OpenElement(4, "div");
            header.AddAttribute(5, "class", "flex items-center gap-2");
            header.AddContent(6, RenderIcon("sliders-horizontal", 16, "text-text-muted"));
            header.OpenElement(7, "span");
            header.AddAttribute(8, "class", "text-sm text-text-muted");
            header.AddContent(9, $"Advanced ({settings.Count} settings)");
            header.CloseElement();
            header.CloseElement();
            header.AddContent(10, RenderIcon(advancedExpanded ? "caret-up" : "caret-down", 14, "text-text-muted"));
            header.CloseElement();
        }));
        builder.AddAttribute(3, "Body", (RenderFragment)(body =>
        {
            // When collapsed, nothing is added to the body, so no SettingsTable is built for these
            // settings.
            if (!advancedExpanded) return;

            body.OpenElement(0, "div");
            body.AddAttribute(1, "class", "px-5 py-4");
            body.AddContent(2, RenderSettingsTable(settings));
            body.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// A null subcategory gets the "General" heading and the fallback gear icon.
    /// </summary>
    private RenderFragment RenderSettingsGroup(string? subcategory, List<ConfigurationSettingViewModel> settings) => builder =>
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            header.AddAttribute(1, "class", "flex items-center gap-2");
            header.AddContent(2, RenderIcon(SubcategoryIcon(subcategory), 18, "text-accent"));
            header.OpenElement(3, "h2");
            header.AddAttribute(4, "class", "text-sm font-semibold text-text");
            header.AddContent(5, subcategory ?? "General");
            header.CloseElement();
            header.CloseElement();
        }));
        builder.AddAttribute(2, "Body", RenderSettingsTable(settings));
        builder.CloseComponent();
    };

    private static RenderFragment RenderInfoHeader(string title) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2");
        builder.AddContent(2, RenderIcon("info", 18, "text-info"));
        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "text-sm font-semibold text-text");
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The href is read from currentProviderUrl when the fragment renders, and the link opens in a
    /// new tab. Both callers render it only when the URL is not null or empty.
    /// </summary>
    private RenderFragment RenderExternalLink(Button.ButtonVariant variant, string label) => builder =>
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", currentProviderUrl);
        builder.AddAttribute(2, "target", "_blank");
        builder.OpenComponent<Button>(3);
        builder.AddComponentParameter(4, "Variant", variant);
        builder.AddComponentParameter(5, "Size", Button.ButtonSize.Small);
        builder.AddComponentParameter(6, "LeadingIcon", "arrow-square-out");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// The markup is added as raw HTML, not as encoded text. Both callers pass literal strings.
    /// </summary>
    private static RenderFragment RenderWarning(string title, string markup) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-3");
        builder.OpenComponent<Alert>(2);
        builder.AddComponentParameter(3, "Variant", Alert.AlertVariant.Warning);
        builder.AddComponentParameter(4, "Title", title);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(alert => alert.AddMarkupContent(0, markup)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    private RenderFragment RenderSageInfo() => builder =>
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "Header", RenderInfoHeader("Sage Pastel Bridge"));
        builder.AddAttribute(2, "Body", (RenderFragment)(body =>
        {
            body.AddMarkupContent(0,
                "<p class=\"text-sm text-text-muted\">The Sage Pastel Bridge is a per-host Windows Service that hosts the Pastel Evolution SDK " +
                "out of process and exposes it over a loopback HTTP API. Install the matching bridge exe " +
                "(per Evolution major version) on the Pastel host and configure its " +
                "<code class=\"rounded bg-surface-sunken px-1 py-0.5 text-xs\">bridge-config.json</code> " +
                "with the same shared secret you set above. Receipts and statements flow through this bridge.</p>");

            // This warning shows when the bridge URL is null or empty. The description above
            // always shows.
            if (string.IsNullOrEmpty(currentProviderUrl))
            {
                body.AddContent(1, RenderWarning(
                    "Bridge URL not configured",
                    "Set <code class=\"font-mono\">ErpSettings:Sage:BridgeUrl</code> in the settings above."));
            }
        }));
        builder.CloseComponent();
    };

    private RenderFragment RenderDalrofenInfo() => builder =>
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "Header", RenderInfoHeader("Dalrofen Service Management"));
        builder.AddAttribute(2, "Body", (RenderFragment)(body =>
        {
            body.AddMarkupContent(0,
                "<p class=\"text-sm text-text-muted\">Dalrofen-specific configuration (database connections, module settings, etc.) is managed directly " +
                "on the Dalrofen gRPC service. Use the link below to access the service's built-in configuration UI.</p>");

            // When the URL is set, a link to it replaces the warning; otherwise the warning
            // appears instead.
            if (!string.IsNullOrEmpty(currentProviderUrl))
            {
                body.OpenElement(1, "div");
                body.AddAttribute(2, "class", "mt-3");
                body.AddContent(3, RenderExternalLink(Button.ButtonVariant.Primary, "Open Dalrofen Service Configuration"));
                body.CloseElement();
            }
            else
            {
                body.AddContent(4, RenderWarning(
                    "gRPC service URL not configured",
                    "Set the URL in the ERP settings above."));
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Both label and value are added as text, so Blazor encodes them.
    /// </summary>
    private static RenderFragment RenderLabeledValue(string label, string value, string valueClass) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "class", "text-xs font-medium uppercase tracking-wide text-text-muted");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", valueClass);
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Labels follow IsSage. A null provider or URL shows "Not configured", while an empty URL
    /// string shows as blank.
    /// </summary>
    private void RenderConnectionInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Grid>(0);
        builder.AddComponentParameter(1, "Columns", 1);
        builder.AddComponentParameter(2, "ColumnsMd", (int?)2);
        builder.AddComponentParameter(3, "Gap", Grid.GridGap.Medium);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(grid =>
        {
            grid.AddContent(0, RenderLabeledValue(
                "Active ERP Provider",
                activeProvider ?? "Not configured",
                "mt-0.5 text-sm text-text"));
            grid.AddContent(1, RenderLabeledValue(
                IsSage ? "Bridge URL" : "gRPC Service URL",
                currentProviderUrl ?? "Not configured",
                "mt-0.5 truncate font-mono text-sm text-text"));
        }));
        builder.CloseComponent();
    }

    private void RenderConnectionStatus(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConnectionStatusCard>(0);
        builder.AddComponentParameter(1, "Title", "Connection Status");
        builder.AddComponentParameter(2, "StatusLabel", connectionStatus);
        builder.AddComponentParameter(3, "StatusColorClass", GetStatusColorClass());
        builder.AddComponentParameter(4, "StatusIcon", GetStatusIconName());
        builder.AddComponentParameter(5, "TestInProgress", testInProgress);
        // The test button is disabled under the same empty-URL rule that decides the warnings and
        // the external link.
        builder.AddComponentParameter(6, "TestDisabled", string.IsNullOrEmpty(currentProviderUrl));
        builder.AddComponentParameter(7, "OnTestConnection", EventCallback.Factory.Create(this, TestConnection));
        builder.AddComponentParameter(8, "TestResult", testResult);
        builder.AddAttribute(9, "InfoContent", (RenderFragment)RenderConnectionInfo);
        builder.AddAttribute(10, "ActionsContent", (RenderFragment)(actions =>
        {
            // The external link appears only for Dalrofen. The Sage bridge URL serves a loopback API
            // rather than a page.
            if (!IsSage && !string.IsNullOrEmpty(currentProviderUrl))
            {
                actions.AddContent(0, RenderExternalLink(Button.ButtonVariant.Secondary, "Open Dalrofen Service"));
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Applied to this page through [InteractiveServerRenderMode] above. It makes the component run
    /// interactively on the server, which the click handlers, the JS interop and the dialog
    /// callbacks depend on.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
