/*
 * Renders the FDMS settings page as a hand-built Blazor component and runs an on-demand connection
 * test. On initialization it reads an optional focus key from the query string. LoadSettingsAsync
 * then fetches the FDMS settings and the diagnostic report, derives the enabled flag, API URL and
 * device id, and has GroupSettings sort the settings into cards. BuildRenderTree shows a spinner
 * until loading ends, then the certificate and tax-mapping panels, one card per subcategory with
 * Advanced collapsible, and the connection card. Saves from the edit dialog, inline rows and
 * certificate uploads all re-run LoadSettingsAsync. TestConnection reads certificate and device
 * details from IConfiguration rather than from the loaded list.
 */
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.WebApp.Components.Features.Configuration;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Text.Json;

namespace CalvoRia.WebApp.Components.Pages.Configuration;

// Served as the zimra-fdms Settings tab (FdmsSettingsPanel); /configuration/fdms is LegacyConfigurationRedirect's.
[InteractiveServerRenderMode]
public class FdmsConfiguration : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private PendingRestartService PendingRestartService { get; set; } = null!;
    
    [Inject] private Microsoft.Extensions.Configuration.IConfiguration Configuration { get; set; } = null!;
    [Inject] private IConnectionTestService ConnectionTestService { get; set; } = null!;
    [Inject] private CalvoRia.Modules.Fiscalization.Services.FdmsCertificateService CertificateService { get; set; } = null!;
    [Inject] private IConfigurationDoctorService ConfigurationDoctor { get; set; } = null!;
    [Inject] private IConfigurationManagementService ConfigService { get; set; } = null!;

    /// <summary>
    /// Holds the dialog instance captured by the reference capture at the end of BuildRenderTree.
    /// It is null until the first render completes, and HandleRowClick relies on it being set by
    /// then.
    /// </summary>
    private ConfigurationEditDialog? _editDialog;

    /// <summary>
    /// Starts true so the first render shows the spinner. OnInitializedAsync clears it in its
    /// finally block.
    /// </summary>
    private bool isLoading = true;
    private bool canEdit;
    private bool canDelete;
    
    /// <summary>
    /// The exact strings stored here ("Unknown", "Testing...", "Healthy", "Degraded", "Unhealthy")
    /// are matched literally by GetStatusColorClass and GetStatusIconName. Any other text falls to
    /// their default branch.
    /// </summary>
    private string connectionStatus = "Unknown";
    private bool testInProgress;
    /// <summary>
    /// Null until a test runs or fails early. TestConnection resets it to null at the start of each
    /// run so no stale result shows.
    /// </summary>
    private TestResult? testResult;
    
    private bool advancedExpanded;
    /// <summary>
    /// Ordered subcategory groups built by GroupSettings. The key is null for settings without a
    /// subcategory, although the declared type says string.
    /// </summary>
    private List<KeyValuePair<string, List<ConfigurationSettingViewModel>>> groupedSettings = new();

    // Pre-evaluated diagnostic state, populated from
    // IConfigurationDoctorService.GetReportAsync at load time.
    private Dictionary<string, ConfigurationSettingEvaluation> evaluationByKey =
        new(StringComparer.OrdinalIgnoreCase);

    // FDMS connection state managed separately from configuration settings
    private bool fdmsEnabled;
    /// <summary>
    /// Configured value when set, otherwise the setting's default, and null if no ApiUrl setting
    /// exists. A null or empty value disables the test button.
    /// </summary>
    private string? fdmsApiUrl;
    /// <summary>
    /// Zero means not configured. Together with an empty URL it disables the test button.
    /// </summary>
    private int deviceId;
    
    // Highlight row indicated by ?focus=<KEY> query string.
    private string? _focusKey;
    /// <summary>
    /// Null until LoadSettingsAsync first completes. When null or empty, the render shows the "No
    /// FDMS settings found" alert instead of cards.
    /// </summary>
    private List<ConfigurationSettingViewModel>? settings;
    /// <summary>
    /// Ensures the scroll to the focused row happens once per component instance, not on every
    /// later render.
    /// </summary>
    private bool _focusScrolled;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the diffing stays stable. The helper
        // methods use 24 to 109, so the outer tree resumes at 110 further down.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "FDMS Configuration - Contoso Soltevik");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-5 pb-8");

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", "FDMS Configuration");
        builder.AddComponentParameter(8, "Subtitle", "Manage ZIMRA Fiscal Device Management System integration settings");
        builder.AddAttribute(9, "Breadcrumbs", (RenderFragment)(crumbs =>
        {
            crumbs.OpenComponent<Breadcrumb>(10);
            crumbs.AddComponentParameter(11, "Items", new List<Breadcrumb.BreadcrumbItem>
            {
                new Breadcrumb.BreadcrumbItem("Configuration", "/configuration"),
                new Breadcrumb.BreadcrumbItem("FDMS", null)
            });
            crumbs.CloseComponent();
        }));
        builder.CloseComponent();

        // Only the header renders while loading. The panels, cards and connection card all wait
        // for the data.
        if (isLoading)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex min-h-[300px] items-center justify-center");
            builder.OpenComponent<Loading>(14);
            builder.AddComponentParameter(15, "Label", "Loading settings...");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<CertificateUploadPanel>(16);
            // After a certificate change, the settings and evaluations are reloaded so the
            // displayed state and diagnostics match the new certificate setup.
            builder.AddComponentParameter(17, "OnCertificateChanged", EventCallback.Factory.Create(this, async () =>
            {
                await LoadSettingsAsync();
                StateHasChanged();
            }));
            builder.CloseComponent();

            builder.OpenComponent<ServiceTaxMappingPanel>(18);
            builder.CloseComponent();

            // The connection status card still renders below this alert, so a test can be
            // attempted even with no settings listed.
            if (settings is null || !settings.Any())
            {
                builder.OpenComponent<Alert>(19);
                builder.AddComponentParameter(20, "Variant", Alert.AlertVariant.Info);
                builder.AddComponentParameter(21, "Title", "No FDMS settings found");
                builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(23, "\r\n                Settings will be available after configuration definitions are seeded.\r\n            ");
                }));
                builder.CloseComponent();
            }
            else
            {
                foreach (var group in groupedSettings)
                {
                    // The group with the exact key "Advanced" gets the collapsible card.
                    // GroupSettings always orders it to a late position.
                    if (group.Key == "Advanced")
                    {
                        BuildAdvancedCard(builder, group);
                    }
                    else
                    {
                        BuildGroupCard(builder, group);
                    }
                }
            }

            BuildConnectionStatusCard(builder);
        }

        builder.CloseElement();
        builder.AddMarkupContent(110, "\r\n\r\n");

        // The dialog renders outside the loading branch, so it exists from the first render
        // whether or not loading succeeded.
        builder.OpenComponent<ConfigurationEditDialog>(111);
        // After a save in the dialog the page reloads, so the derived enabled flag, URL, device id
        // and evaluations pick up the new values.
        builder.AddComponentParameter(112, "OnSaved", EventCallback.Factory.Create(this, async () =>
        {
            await LoadSettingsAsync();
            StateHasChanged();
        }));
        builder.AddComponentReferenceCapture(113, value => _editDialog = (ConfigurationEditDialog)value);
        builder.CloseComponent();
    }

    private void BuildAdvancedCard(RenderTreeBuilder builder, KeyValuePair<string, List<ConfigurationSettingViewModel>> group)
    {
        builder.OpenComponent<Card>(24);
        builder.AddComponentParameter(25, "Padded", false);
        builder.AddAttribute(26, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(27, "button");
            header.AddAttribute(28, "type", "button");
            header.AddAttribute(29, "class", "flex w-full items-center justify-between gap-3 px-5 py-3 text-left transition-colors hover:bg-surface-sunken/30");
            // Clicking anywhere on the header button flips advancedExpanded. The resulting
            // re-render swaps the caret icon and shows or hides the body.
            header.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAdvancedExpansion));

            header.OpenElement(31, "div");
            header.AddAttribute(32, "class", "flex items-center gap-2");
            header.OpenComponent<Icon>(33);
            header.AddComponentParameter(34, "Name", "sliders-horizontal");
            header.AddComponentParameter(35, "Size", 16);
            header.AddComponentParameter(36, "Class", "text-text-muted");
            header.CloseComponent();
            header.AddMarkupContent(37, "\r\n                                    ");
            header.OpenElement(38, "span");
            header.AddAttribute(39, "class", "text-sm text-text-muted");
            header.AddContent(40, "Advanced (");
            // Shows the group size, e.g. "Advanced (7 settings)", even while the body is
            // collapsed.
            header.AddContent(41, group.Value.Count);
            header.AddContent(42, " settings)");
            header.CloseElement();
            header.CloseElement();

            header.AddMarkupContent(43, "\r\n                                ");
            header.OpenComponent<Icon>(44);
            header.AddComponentParameter(45, "Name", advancedExpanded ? "caret-up" : "caret-down");
            header.AddComponentParameter(46, "Size", 14);
            header.AddComponentParameter(47, "Class", "text-text-muted");
            header.CloseComponent();
            header.CloseElement();
        }));
        builder.AddAttribute(48, "Body", (RenderFragment)(body =>
        {
            // When collapsed, the SettingsTable is not rendered at all. A focus key pointing at an
            // advanced setting then has no row to scroll to until the section is expanded.
            if (advancedExpanded)
            {
                body.OpenElement(49, "div");
                body.AddAttribute(50, "class", "px-5 py-4");
                body.OpenComponent<SettingsTable>(51);
                body.AddComponentParameter(52, "Settings", group.Value);
                body.AddComponentParameter(53, "CanEdit", canEdit);
                body.AddComponentParameter(54, "Evaluations", evaluationByKey);
                body.AddComponentParameter(55, "FocusKey", _focusKey);
                body.AddComponentParameter(56, "OnRowClick", EventCallback.Factory.Create<ConfigurationSettingViewModel>(this, HandleRowClick));
                body.AddComponentParameter(57, "OnSaved", EventCallback.Factory.Create(this, HandleInlineSaved));
                body.CloseComponent();
                body.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildGroupCard(RenderTreeBuilder builder, KeyValuePair<string, List<ConfigurationSettingViewModel>> group)
    {
        builder.OpenComponent<Card>(58);
        builder.AddAttribute(59, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(60, "div");
            header.AddAttribute(61, "class", "flex items-center gap-2");
            header.OpenComponent<Icon>(62);
            // A null subcategory and any name not listed in SubcategoryIcon both get the default
            // gear icon.
            header.AddComponentParameter(63, "Name", SubcategoryIcon(group.Key));
            header.AddComponentParameter(64, "Size", 18);
            header.AddComponentParameter(65, "Class", "text-accent");
            header.CloseComponent();
            header.AddMarkupContent(66, "\r\n                                ");
            header.OpenElement(67, "h2");
            header.AddAttribute(68, "class", "text-sm font-semibold text-text");
            // Settings with no subcategory are titled "General". GroupSettings places that group
            // first.
            header.AddContent(69, group.Key ?? "General");
            header.CloseElement();
            header.CloseElement();
        }));
        builder.AddAttribute(70, "Body", (RenderFragment)(body =>
        {
            body.OpenComponent<SettingsTable>(71);
            body.AddComponentParameter(72, "Settings", group.Value);
            body.AddComponentParameter(73, "CanEdit", canEdit);
            body.AddComponentParameter(74, "Evaluations", evaluationByKey);
            body.AddComponentParameter(75, "FocusKey", _focusKey);
            body.AddComponentParameter(76, "OnRowClick", EventCallback.Factory.Create<ConfigurationSettingViewModel>(this, HandleRowClick));
            body.AddComponentParameter(77, "OnSaved", EventCallback.Factory.Create(this, HandleInlineSaved));
            body.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildConnectionStatusCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConnectionStatusCard>(78);
        builder.AddComponentParameter(79, "Title", "Connection Status");
        builder.AddComponentParameter(80, "StatusLabel", connectionStatus);
        builder.AddComponentParameter(81, "StatusColorClass", GetStatusColorClass());
        builder.AddComponentParameter(82, "StatusIcon", GetStatusIconName());
        builder.AddComponentParameter(83, "TestInProgress", testInProgress);
        // The test is blocked when there is no URL or the device id is 0. Both values come from
        // LoadSettingsAsync.
        builder.AddComponentParameter(84, "TestDisabled", string.IsNullOrEmpty(fdmsApiUrl) || deviceId == 0);
        builder.AddComponentParameter(85, "OnTestConnection", EventCallback.Factory.Create(this, TestConnection));
        builder.AddComponentParameter(86, "TestResult", testResult);
        builder.AddAttribute(87, "InfoContent", (RenderFragment)(info =>
        {
            info.OpenComponent<Grid>(88);
            info.AddComponentParameter(89, "Columns", 1);
            info.AddComponentParameter(90, "ColumnsMd", (int?)3);
            info.AddComponentParameter(91, "Gap", Grid.GridGap.Medium);
            info.AddAttribute(92, "ChildContent", (RenderFragment)(cells =>
            {
                cells.OpenElement(93, "div");
                cells.AddMarkupContent(94, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Enabled</p>\r\n                        ");
                cells.OpenElement(95, "p");
                cells.AddAttribute(96, "class", "mt-0.5 text-sm text-text");
                cells.AddContent(97, fdmsEnabled ? "Yes" : "No");
                cells.CloseElement();
                cells.CloseElement();

                cells.AddMarkupContent(98, "\r\n                    ");
                cells.OpenElement(99, "div");
                cells.AddMarkupContent(100, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Device ID</p>\r\n                        ");
                cells.OpenElement(101, "p");
                cells.AddAttribute(102, "class", "mt-0.5 text-sm text-text");
                // Only positive ids are shown. A zero or negative parsed id displays "Not
                // configured".
                cells.AddContent(103, deviceId > 0 ? deviceId.ToString() : "Not configured");
                cells.CloseElement();
                cells.CloseElement();

                cells.AddMarkupContent(104, "\r\n                    ");
                cells.OpenElement(105, "div");
                cells.AddMarkupContent(106, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">API URL</p>\r\n                        ");
                cells.OpenElement(107, "p");
                cells.AddAttribute(108, "class", "mt-0.5 truncate font-mono text-sm text-text");
                cells.AddContent(109, fdmsApiUrl ?? "Not configured");
                cells.CloseElement();
                cells.CloseElement();
            }));
            info.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // canEdit and canDelete are set to true unconditionally here and passed to every
            // SettingsTable and to the edit dialog.
            isLoading = true;
            
            canEdit = true;
            canDelete = true;
            
            // Capture optional ?focus=<KEY> query param to scroll/highlight
            // the matching setting row once loaded.
            var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
            // If the parameter appears more than once, e.g. ?focus=a&focus=b,
            // StringValues.ToString joins the values into "a,b".
            var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
            if (query.TryGetValue("focus", out var focusValue))
            {
                _focusKey = focusValue.ToString();
            }
            
            await LoadSettingsAsync();
        }
        catch (Exception ex)
        {
            // Any failure while reading the query or loading settings ends up here, including a
            // duplicate key in the diagnostic report.
            Toast.Error($"Failed to load FDMS configuration: {ex.Message}");
        }
        finally
        {
            // Clearing the flag even after a failure lets the page render its content, with
            // settings still null showing the info alert, instead of a permanent spinner.
            isLoading = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This waits until loading has finished, because the setting rows only exist after data
        // arrives. It also needs a focus key and fires only once.
        if (!_focusScrolled && !isLoading && !string.IsNullOrEmpty(_focusKey))
        {
            _focusScrolled = true;
            // Colons and dots become hyphens and the text is lowercased, e.g. focus "Fdms:ApiUrl"
            // becomes "setting-fdms-apiurl". Only a row whose element id follows this same form is
            // found.
            var elementId = "setting-" + _focusKey.Replace(':', '-').Replace('.', '-').ToLowerInvariant();
            await JS.InvokeVoidAsync("scrollToElement", elementId);
        }
    }

    /// <summary>
    /// Callback when a setting is saved inline. Reloads settings so the
    /// derived state and the diagnostic evaluation are refreshed.
    /// </summary>
    private async Task HandleInlineSaved()
    {
        await LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        // Load FDMS settings
        settings = await ConfigService.GetSettingsByCategoryAsync("FDMS");
        
        // Pull the evaluated dataset the Configuration Doctor uses to
        // colour rows.
        var report = await ConfigurationDoctor.GetReportAsync();
        // ToDictionary throws on two keys that differ only by case, because of the
        // case-insensitive comparer. That exception reaches the catch in OnInitializedAsync only
        // during the initial load.
        evaluationByKey = report.EvaluatedSettings
            .ToDictionary(e => e.Key, StringComparer.OrdinalIgnoreCase);
        
        // Find enabled state from settings (no fallback to certificate presence)
        var enabledSetting = settings?.FirstOrDefault(s => s.Key == CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("IsEnabled"));
        // Requires the setting to be configured and its value to be exactly "true" in ordinal
        // comparison. "True" or "1" gives false, and the default value is never consulted.
        fdmsEnabled = enabledSetting?.IsConfigured == true && enabledSetting.Value == "true";
        
        // Get API URL from settings
        var apiUrlSetting = settings?.FirstOrDefault(s => s.Key == CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("ApiUrl"));
        // Unlike the enabled flag, the URL falls back to the setting's DefaultValue when no value
        // is configured.
        fdmsApiUrl = apiUrlSetting?.IsConfigured == true 
            ? apiUrlSetting.Value 
            : apiUrlSetting?.DefaultValue;
        
        // Get Device ID from settings
        var deviceIdSetting = settings?.FirstOrDefault(s => s.Key == CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceId"));
        // The id is only overwritten when the setting is configured and parses as an int.
        // Otherwise deviceId keeps its previous value, 0 on first load.
        if (deviceIdSetting?.IsConfigured == true && int.TryParse(deviceIdSetting.Value, out var parsedDeviceId))
        {
            deviceId = parsedDeviceId;
        }

        // Grouping runs last so the cards are rebuilt from the freshly loaded list on every
        // reload.
        GroupSettings();
    }

    private void GroupSettings()
    {
        if (settings is null)
        {
            return;
        }

        // Groups are ordered by key: no subcategory first (0), "Advanced" at 999, others by their
        // smallest DisplayOrder. For example, Fiscal Day with minimum 5 precedes Connection with
        // minimum 10. A named group whose minimum exceeds 999 sorts after Advanced. Within a
        // group, rows sort by DisplayOrder, then by Key.
        groupedSettings = settings
            .GroupBy(s => s.Subcategory)
            .OrderBy(g => g.Key switch
            {
                null => 0,
                "Advanced" => 999,
                _ => g.Min(s => s.DisplayOrder)
            })
            .Select(g => new KeyValuePair<string, List<ConfigurationSettingViewModel>>(
                g.Key!,
                g.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Key).ToList()
            ))
            .ToList();
    }

    private void ToggleAdvancedExpansion()
    {
        advancedExpanded = !advancedExpanded;
    }

    private async Task TestConnection()
    {
        // StateHasChanged is called before any await so the "Testing..." label and the in-progress
        // flag render while the test runs.
        testInProgress = true;
        testResult = null;
        connectionStatus = "Testing...";
        StateHasChanged();

        try
        {
            // Load the device signing certificate (the store entry when there
            // is one, else the configured PKCS#12 file / password) and pass it
            // to the shared test service.
            var certificate = LoadDeviceCertificate();
            // On an early return here, the finally block still clears testInProgress.
            if (certificate is null)
            {
                return; // testResult already populated by LoadDeviceCertificate.
            }

            // The certificate is disposed as soon as the test call finishes, including when it
            // throws.
            using (certificate)
            {
                // Device name and model version come straight from IConfiguration. A missing value
                // is sent as an empty string, as is a null URL.
                testResult = await ConnectionTestService.TestFdmsAsync(
                    fdmsApiUrl ?? string.Empty,
                    deviceId,
                    Configuration.GetValue<string>(CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceName")) ?? string.Empty,
                    Configuration.GetValue<string>(CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceModelVersionNo")) ?? string.Empty,
                    certificate);
            }

            // Success with Degraded maps to "Degraded", success without it to "Healthy", and any
            // failure to "Unhealthy".
            connectionStatus = testResult.Success ? (testResult.Degraded ? "Degraded" : "Healthy") : "Unhealthy";
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a failed result with zero duration, and its message goes
            // into Details.
            testResult = new TestResult(
                Success: false,
                Message: "Connection test failed",
                Details: ex.Message,
                Duration: TimeSpan.Zero,
                Degraded: false);
            connectionStatus = "Unhealthy";
        }
        finally
        {
            testInProgress = false;
        }
    }

    /// <summary>
    /// Loads the ZIMRA device signing certificate, as the server does: the store
    /// entry when there is one, else the configured PKCS#12 file / password.
    /// Returns null when misconfigured; in that case <see cref="testResult"/> is
    /// populated with an unhealthy result describing the problem.
    /// </summary>
    private System.Security.Cryptography.X509Certificates.X509Certificate2? LoadDeviceCertificate()
    {
        // The certificate settings are read from IConfiguration, not from the settings
        // list loaded for the page. A value saved on this page only takes effect here once the
        // configuration source reflects it.
        var certPath = Configuration.GetValue<string>(CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceCertificateFilePath"));
        // A thumbprint takes precedence over the file path in the checks below and is passed to
        // the certificate service alongside it.
        var thumbprint = Configuration.GetValue<string>(CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceCertificateThumbprint"));

        // With neither a path nor a thumbprint there is nothing to load, so the method fails
        // before touching the filesystem or the store.
        if (string.IsNullOrEmpty(certPath) && string.IsNullOrEmpty(thumbprint))
        {
            testResult = new TestResult(
                Success: false,
                Message: "No device certificate is configured",
                Details: "Set Fdms:DeviceCertificateFilePath, or upload a certificate above.",
                Duration: TimeSpan.Zero,
                Degraded: false);
            connectionStatus = "Unhealthy";
            return null;
        }

        // The file's existence is checked only when no thumbprint is set. With a thumbprint, a
        // missing or empty path is not an error at this point.
        if (string.IsNullOrEmpty(thumbprint) && !System.IO.File.Exists(certPath))
        {
            testResult = new TestResult(
                Success: false,
                Message: "The configured device certificate file does not exist",
                Details: certPath,
                Duration: TimeSpan.Zero,
                Degraded: false);
            connectionStatus = "Unhealthy";
            return null;
        }

        try
        {
            var certPassword = Configuration.GetValue<string>(CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceCertificatePassword"));
            var certStore = Configuration.GetValue<string>(CalvoRia.SharedKernel.Configuration.FdmsConfigurationKeys.GetFullKey("DeviceCertificateStore"));
            // An empty store setting defaults to "CurrentUser". Password and store are read only
            // once the earlier checks pass.
            var certificate = CertificateService.LoadCertificate(thumbprint, certPassword, string.IsNullOrEmpty(certStore) ? "CurrentUser" : certStore, certPath);
            // An error result is turned into an exception so the catch below builds the same
            // unhealthy result for service errors as for thrown ones.
            return certificate.IsError ? throw new InvalidOperationException(certificate.FirstError.Description) : certificate.Value;
        }
        catch (Exception ex)
        {
            testResult = new TestResult(
                Success: false,
                Message: "Could not load the device certificate",
                Details: $"{certPath}: {ex.Message}",
                Duration: TimeSpan.Zero,
                Degraded: false);
            connectionStatus = "Unhealthy";
            return null;
        }
    }

    private void HandleRowClick(ConfigurationSettingViewModel setting)
    {
        // The dialog is always opened with the page-level permissions and no pending-restart
        // state.
        _editDialog!.Show(setting, canEdit, canDelete, pendingRestart: null);
    }

    /// <summary>
    /// Maps the known subcategory names to icon names. Unknown names and null fall to "gear-six".
    /// </summary>
    private static string SubcategoryIcon(string? subcategory) => subcategory switch
    {
        "Connection" => "link",
        "Fiscal Day" => "calendar",
        "Offline Queue" => "list",
        "Diagnostics" => "pulse",
        _ => "gear-six"
    };

    /// <summary>
    /// "Testing..." shares the warning colour with "Degraded". Any status outside these strings,
    /// including the initial "Unknown", gets the unknown dot.
    /// </summary>
    private string GetStatusColorClass()
    {
        return connectionStatus switch
        {
            "Healthy" => "dot-ok",
            "Degraded" => "dot-warn",
            "Unhealthy" => "dot-err",
            "Testing..." => "dot-warn",
            _ => "dot-unknown"
        };
    }

    /// <summary>
    /// Uses the same status strings as GetStatusColorClass, so a new status must be added to both
    /// switches.
    /// </summary>
    private string GetStatusIconName()
    {
        return connectionStatus switch
        {
            "Healthy" => "check-circle",
            "Degraded" => "warning",
            "Unhealthy" => "x-circle",
            "Testing..." => "hourglass",
            _ => "question"
        };
    }

    /// <summary>
    /// A private render-mode attribute applied to this component as [InteractiveServerRenderMode].
    /// It makes the page run with interactive server rendering, which the click handlers and JS
    /// calls need.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
