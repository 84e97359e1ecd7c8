/*
 * Shows the fiscal device as the revenue service (ZIMRA) records it, next to this installation's
 * own fiscal-day tracking, and lets the user re-read it on demand. LoadAsync fills the shared
 * fields: the overview from an optional service, the local day from workflow monitoring, and the
 * mismatch and warning texts derived from both. It runs once at initialisation and again from the
 * Refresh button. BuildRenderTree then reads those fields: the first matching state wins, and the
 * full view stacks alerts above four tabs. The tabs, connection card and table helpers are render
 * fragments built on demand, so every render reflects the latest load.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Navigation;
using Alert = Telvonex.Axiom.Components.Feedback.Alert;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.FDMS.Contracts.Operations;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services.Features.BuiltInFeatures;
using CalvoRia.WebApp.Services.Integrations;
using CalvoRia.WebApp.Services.Monitoring;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.WebApp.Components.Pages.Fiscalization
{
    /// <summary>
    /// The fiscalisation device the way ZIMRA keeps it, beside what this installation
    /// believes.
    /// </summary>
    // Served as the zimra-fdms Overview tab (FdmsDevicePanel); /fiscal/device is LegacyConfigurationRedirect's.
    [FdmsDevice.InteractiveServerRenderMode]
    public class FdmsDevice : ComponentBase
    {
        /// <summary>
        /// Applied to the component so it runs interactively on the server. The Refresh button and
        /// the tab switch both use event callbacks, and those need an interactive render mode.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }

        [Inject]
        private ILogger<FdmsDevice> Logger { get; set; }

        [Inject]
        private ToastService Toast { get; set; }

        [Inject]
        private IWorkflowMonitoringService WorkflowMonitoring { get; set; }

        /// <summary>
        /// The overview service is resolved through the provider at load time rather than injected.
        /// An unregistered service then comes back as null and the page shows the not-configured
        /// alert, instead of failing when injection runs.
        /// </summary>
        [Inject]
        private IServiceProvider Services { get; set; }

        /// <summary>
        /// Stays null until a load succeeds. If a read throws, it keeps whatever value it had
        /// before, so a failed first load also leads to the not-configured branch.
        /// </summary>
        private FdmsDeviceOverview _overview;
        /// <summary>
        /// Null when workflow monitoring reports no current day.
        /// </summary>
        private LocalFiscalDay _localDay;
        /// <summary>
        /// Null hides the disagreement alert. Any other value becomes that alert's body text as it
        /// stands.
        /// </summary>
        private string _mismatch;
        /// <summary>
        /// Set only at the end of a load that did not throw. Until then the header shows no "Read"
        /// time.
        /// </summary>
        private DateTimeOffset? _lastRead;
        /// <summary>
        /// True while LoadAsync runs. The Refresh button is disabled from it, so a click cannot
        /// start a second read on top of one in progress.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Index of the selected tab, in the order the tabs are added: 0 fiscal day, 1 device, 2
        /// taxes, 3 queue. It survives refreshes because every render passes it back to the Tabs
        /// component.
        /// </summary>
        private int _activeTab;
        /// <summary>
        /// Starts as an empty array rather than null, so the Count check in rendering is always
        /// safe.
        /// </summary>
        private IReadOnlyList<string> _connectionWarnings = Array.Empty<string>();
        /// <summary>
        /// Starts true so the first render shows the spinner. It is cleared after the first load
        /// and never set again, so later refreshes keep the old content on screen while they run.
        /// </summary>
        private bool _isLoading = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title through the framework's PageTitle component.
            builder.OpenComponent<PageTitle>(0);
            builder.AddComponentParameter(1, "ChildContent", Text("Fiscal Device"));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "space-y-5 pb-8");

            builder.OpenComponent<PageHeader>(4);
            builder.AddComponentParameter(5, "Title", "Fiscal Device");
            builder.AddComponentParameter(6, "Subtitle", "What ZIMRA holds for this device, and where our record differs");
            // Passed as a fragment, so it is evaluated on each render and the button's Disabled
            // state follows _isBusy.
            builder.AddComponentParameter(7, "Actions", RenderActions);
            builder.CloseComponent();

            // The branches are tried in order and only the first match renders. A device that is
            // switched off and also has configuration errors shows only the switched-off notice.
            // The tabs appear only when the overview exists, is enabled and has no configuration
            // errors.
            if (_isLoading)
            {
                builder.OpenComponent<Loading>(8);
                builder.AddComponentParameter(9, "Label", "Reading device...");
                builder.CloseComponent();
            }
            else if (_overview is null)
            {
                // Reached when the overview service is not registered, or when the very first read
                // threw before an overview was stored.
                builder.AddContent(10, AlertFragment(
                    Alert.AlertVariant.Warning,
                    "Fiscalisation is not configured",
                    Text("No FDMS device is wired up on this installation, so there is nothing to report.")));
            }
            else if (!_overview.IsEnabled)
            {
                builder.AddContent(11, AlertFragment(
                    Alert.AlertVariant.Info,
                    "Fiscalisation is switched off",
                    RenderSwitchedOff));
            }
            else if (_overview.ConfigurationErrors.Count > 0)
            {
                // Configuration errors stop the tabs from rendering, because those tabs would read
                // an overview built from incomplete settings.
                builder.AddContent(12, AlertFragment(
                    Alert.AlertVariant.Danger,
                    "Fiscalisation is on, but its settings are incomplete",
                    RenderConfigurationErrors));
            }
            else
            {
                // Being unreachable does not hide the tabs. They still render the last stored
                // answer, and this banner says so.
                if (_overview.ServerUnreachableReason is { } unreachable)
                {
                    builder.AddContent(13, AlertFragment(
                        Alert.AlertVariant.Warning,
                        "ZIMRA could not be reached",
                        content =>
                        {
                            // Each fragment writes into its own region of the render tree, so
                            // sequence numbers inside it start again at 0 without clashing with
                            // the outer builder.
                            content.AddContent(0, unreachable);
                            content.OpenElement(1, "div");
                            content.AddAttribute(2, "class", "mt-1 text-xs");
                            content.AddContent(3, "Everything below is the last answer they gave, not the current one.");
                            content.CloseElement();
                        }));
                }

                if (_mismatch is { } mismatch)
                {
                    builder.AddContent(14, AlertFragment(
                        Alert.AlertVariant.Danger,
                        "ZIMRA and this installation disagree",
                        Text(mismatch)));
                }

                // Only one certificate alert can show: expired takes precedence over expiring
                // soon.
                if (_overview.CertificateExpired)
                {
                    builder.AddContent(15, AlertFragment(
                        Alert.AlertVariant.Danger,
                        "The device certificate has expired",
                        Text("Nothing can be fiscalised until it is renewed.")));
                }
                else if (_overview.CertificateExpiringSoon)
                {
                    // Relies on Config and CertificateValidTo being set whenever
                    // CertificateExpiringSoon is true; otherwise .Value throws during rendering.
                    // The date shows the day, the full month name and the year, converted to the
                    // server's local time.
                    builder.AddContent(16, AlertFragment(
                        Alert.AlertVariant.Warning,
                        "The device certificate expires soon",
                        Text($"Expires {_overview.Config.CertificateValidTo.Value.ToLocalTime().ToString("d MMMM yyyy")}. Renew before it lapses; fiscalisation stops the moment it does.")));
                }

                // The title is singular for exactly one warning, for example "1 thing needs
                // attention", and otherwise counts them, for example "3 things need attention".
                if (_connectionWarnings.Count > 0)
                {
                    builder.AddContent(17, AlertFragment(
                        Alert.AlertVariant.Warning,
                        _connectionWarnings.Count == 1 ? "1 thing needs attention" : $"{_connectionWarnings.Count} things need attention",
                        content =>
                        {
                            content.OpenElement(0, "ul");
                            content.AddAttribute(1, "class", "mt-1 list-disc space-y-1 pl-5");
                            foreach (var warning in _connectionWarnings)
                            {
                                content.OpenElement(2, "li");
                                content.AddContent(3, warning);
                                content.CloseElement();
                            }
                            content.CloseElement();
                        }));
                }

                // ActiveTab is passed in and ActiveTabChanged writes it back, which keeps the
                // selection in _activeTab across renders.
                builder.OpenComponent<Tabs>(18);
                builder.AddComponentParameter(19, "ActiveTab", _activeTab);
                // The callback is created against this component, so the page re-renders after
                // each tab change.
                builder.AddComponentParameter(20, "ActiveTabChanged", EventCallback.Factory.Create<int>(this, value => { _activeTab = value; }));
                builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(tabs =>
                {
                    // The order of these four calls sets the tab indexes that _activeTab refers
                    // to.
                    tabs.AddContent(0, TabFragment("Fiscal day", "calendar-days", RenderFiscalDay));
                    tabs.AddContent(1, TabFragment("Device", "cpu-chip", RenderDevice));
                    tabs.AddContent(2, TabFragment("Taxes", "receipt-percent", RenderTaxes));
                    tabs.AddContent(3, TabFragment("Queue", "queue-list", RenderQueue));
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The initial read passes false. Only the Refresh button passes true, and only a true call
        /// can raise the success toast.
        /// </summary>
        protected override Task OnInitializedAsync() => LoadAsync(refreshConfig: false);

        /// <summary>
        /// Loads everything the page shows and ends with a re-render. The overview comes first
        /// because the mismatch and warning texts are derived from it. Whatever fails is logged and
        /// shown as a toast, and the busy and loading flags are always cleared.
        /// </summary>
        private async Task LoadAsync(bool refreshConfig)
        {
            _isBusy = true;

            try
            {
                // GetService returns null for an unregistered type instead of throwing.
                var service = Services.GetService<FdmsDeviceOverviewService>();

                if (service is null)
                {
                    // Returning from inside the try still runs the finally block, so the spinner
                    // clears and the not-configured alert renders.
                    _overview = null;
                    return;
                }

                _overview = await service.GetAsync(refreshConfig);

                _localDay = await ReadLocalDayAsync();

                // Needs both the server's day and the local day, which is why it runs only after
                // both reads have finished.
                _mismatch = FdmsDeviceOverviewService.DescribeMismatch(
                    _overview.ServerDay,
                    _localDay);

                // The current UTC time is passed in as the reference point for any age-based
                // warnings the service builds.
                _connectionWarnings = FdmsDeviceOverviewService.DescribeConnectionWarnings(
                    _overview,
                    DateTime.UtcNow);

                // Reached only when every read above succeeded, so the "Read" time never marks a
                // failed attempt.
                _lastRead = DateTimeOffset.UtcNow;

                // Only claim success when ZIMRA was truly reached. A refresh that couldn't
                // read the device would otherwise wear a green “Refreshed from
                // ZIMRA” toast right next to its red “could not be reached” banner.
                if (refreshConfig && _overview.ServerUnreachableReason is null)
                    Toast.Success("Refreshed from ZIMRA");
            }
            catch (Exception ex)
            {
                // Fields assigned before the throw keep their new values and later ones keep their
                // previous values. For example, a failure in ReadLocalDayAsync leaves a fresh
                // overview beside the old local day and mismatch text.
                Logger.LogError(ex, "Error reading the fiscal device");
                Toast.Error("Could not read the fiscal device");
            }
            finally
            {
                // Runs on every path, including the early return and failures, so the spinner and
                // the disabled button never stay stuck.
                _isLoading = false;
                _isBusy = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Maps the monitoring summary's current day onto a LocalFiscalDay. A null summary and a
        /// summary without a current day both give null, which the local card shows as "No fiscal
        /// day workflow today".
        /// </summary>
        private async Task<LocalFiscalDay> ReadLocalDayAsync()
        {
            var summary = await WorkflowMonitoring.GetFiscalDayStatusSummaryAsync();
            var current = summary?.CurrentDay;

            if (current is null)
                return null;

            return new LocalFiscalDay(
                current.FiscalDate,
                current.FdmsDayNumber,
                current.Status,
                current.RetryCount,
                current.LastErrorMessage);
        }

        /// <summary>
        /// Header actions: the time of the last successful read, if there is one, followed by the
        /// Refresh button.
        /// </summary>
        private RenderFragment RenderActions => builder =>
        {
            if (_lastRead is { } lastRead)
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "text-xs text-text-muted");
                builder.AddContent(2, "Read ");
                // ToLocalTime converts to the time zone of the process running the component,
                // which is the server in this render mode. "T" is the culture's long time pattern.
                builder.AddContent(3, lastRead.ToLocalTime().ToString("T"));
                builder.CloseElement();
            }

            builder.OpenComponent<Button>(4);
            builder.AddComponentParameter(5, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(6, "Disabled", _isBusy);
            // The lambda returns LoadAsync's task, so the event callback awaits the whole load
            // before its automatic re-render.
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(refreshConfig: true)));
            builder.AddComponentParameter(8, "ChildContent", Text("Refresh from ZIMRA"));
            builder.CloseComponent();
        };

        private RenderFragment RenderSwitchedOff => builder =>
        {
            // Shown when the overview reports the device is disabled. The link target comes from
            // FiscalCompliance.Href.
            builder.AddContent(0, "Payments are posted to the ERP and returned to Soltevik without a fiscal invoice. If this client should be fiscalising, turn on Fiscal compliance under ");
            builder.OpenElement(1, "a");
            builder.AddAttribute(2, "class", "font-medium underline");
            builder.AddAttribute(3, "href", FiscalCompliance.Href);
            builder.AddContent(4, "System › Features");
            builder.CloseElement();
            builder.AddContent(5, "; it checks the device certificate first.");
        };

        /// <summary>
        /// Lists each configuration error as a bullet, then links to the integration settings built
        /// for "zimra-fdms".
        /// </summary>
        private RenderFragment RenderConfigurationErrors => builder =>
        {
            builder.OpenElement(0, "ul");
            builder.AddAttribute(1, "class", "list-disc pl-5");
            foreach (var error in _overview.ConfigurationErrors)
            {
                builder.OpenElement(2, "li");
                builder.AddContent(3, error);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "mt-2 text-xs");
            builder.AddContent(6, "Nothing has been read from ZIMRA, and receipts cannot be fiscalised until this is fixed — ");
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "class", "font-medium underline");
            builder.AddAttribute(9, "href", IntegrationRoutes.Settings("zimra-fdms", null));
            builder.AddContent(10, "open the ZIMRA FDMS settings");
            builder.CloseElement();
            builder.AddContent(11, ".");
            builder.CloseElement();
        };

        /// <summary>
        /// Fiscal day tab: the server card and the local card sit stacked on narrow screens and
        /// side by side from the medium breakpoint, followed by numbering and a close warning when
        /// they apply.
        /// </summary>
        private RenderFragment RenderFiscalDay => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "space-y-4 pt-4");

            builder.AddContent(2, GridFragment(1, 2, grid =>
            {
                grid.AddContent(0, CardFragment(
                    BadgedHeading("ZIMRA's record", Badge.BadgeVariant.Info, "Authoritative"),
                    RenderServerDay));
                grid.AddContent(1, CardFragment(
                    BadgedHeading("This installation", Badge.BadgeVariant.Secondary, "Our belief"),
                    RenderLocalDay));
            }));

            // The numbering card appears only when the overview carries counters.
            if (_overview.Counters is { } counters)
            {
                builder.AddContent(3, CardFragment(Heading("Receipt numbering"), body =>
                {
                    body.AddContent(0, GridFragment(2, 4, stats =>
                    {
                        stats.AddContent(0, Stat("Last receipt counter", counters.LastReceiptCounter.ToString()));
                        stats.AddContent(1, Stat("Last global number", counters.LastReceiptGlobalNo.ToString()));
                        // "g" is the culture's short date and time. A receipt that was never
                        // submitted shows a dash.
                        stats.AddContent(2, Stat("Last submitted", counters.LastSubmittedAt?.ToLocalTime().ToString("g") ?? "—"));
                        stats.AddContent(3, Stat("Hash chain", counters.HashChainStarted ? "Linked" : "Not started"));
                    }));

                    body.OpenElement(1, "p");
                    body.AddAttribute(2, "class", "mt-3 text-xs text-text-muted");
                    body.AddContent(3, "Each receipt carries the previous receipt's hash, so these numbers must only move forward. ");
                    // The in-flight note is added inside the same paragraph, after the
                    // explanation, and only when a global number is currently marked as being
                    // sent.
                    if (counters.InFlightGlobalNo is { } inFlight)
                    {
                        body.OpenElement(4, "span");
                        body.AddAttribute(5, "class", "text-warning");
                        body.AddContent(6, $"Global number {inFlight} is marked as being sent.");
                        body.CloseElement();
                    }
                    body.CloseElement();
                }));
            }

            // Appears on this tab only, below the cards, whenever the overview gives a reason the
            // day cannot be closed.
            if (_overview.CloseBlockedReason is { } blocked)
            {
                builder.AddContent(4, AlertFragment(
                    Alert.AlertVariant.Warning,
                    "The day cannot be closed through the API",
                    Text(blocked)));
            }

            builder.CloseElement();
        };

        /// <summary>
        /// ZIMRA's side of the day. Without a server day it shows an empty state instead of rows.
        /// </summary>
        private RenderFragment RenderServerDay => builder =>
        {
            if (_overview.ServerDay is { } day)
            {
                builder.AddContent(0, DefinitionList("space-y-2 text-sm",
                    Row("Fiscal day", day.FiscalDayNo.ToString()),
                    Row("Status", day.Status.ToString()),
                    Row("Opened", day.OpenedAt?.ToLocalTime().ToString("g") ?? "—"),
                    Row("Receipts counted here", day.ReceiptCount.ToString())));

                // The one-hour wording is fixed text; whether the status counts as stale comes
                // from the overview's flag.
                if (_overview.StatusStale)
                {
                    builder.OpenElement(1, "p");
                    builder.AddAttribute(2, "class", "mt-3 text-xs text-warning");
                    builder.AddContent(3, "This is over an hour old. Refresh before acting on it.");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddContent(4, Empty("No answer from ZIMRA",
                    "The fiscal day cannot be confirmed until they respond."));
            }
        };

        /// <summary>
        /// This installation's side of the day, taken from the workflow monitoring summary.
        /// </summary>
        private RenderFragment RenderLocalDay => builder =>
        {
            if (_localDay is { } local)
            {
                builder.AddContent(0, DefinitionList("space-y-2 text-sm",
                    Row("Tracking date", local.FiscalDate.ToString("d MMM yyyy")),
                    Row("Fiscal day", local.FiscalDayNo?.ToString() ?? "—"),
                    Row("Workflow status", local.Status),
                    Row("Retries", local.RetryCount.ToString())));

                // The last error appears only when it contains something other than whitespace, so
                // an empty message adds no red line.
                if (!string.IsNullOrWhiteSpace(local.LastError))
                {
                    builder.OpenElement(1, "p");
                    builder.AddAttribute(2, "class", "mt-3 text-xs text-danger");
                    builder.AddContent(3, local.LastError);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddContent(4, Empty("No fiscal day workflow today",
                    "Nothing has been opened or scheduled for today."));
            }
        };

        /// <summary>
        /// Device tab. With a stored configuration it shows registration, operating limits, the
        /// connection card and a staleness alert. Without one it still shows the connection card,
        /// so connectivity can be checked before the first fetch.
        /// </summary>
        private RenderFragment RenderDevice => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "space-y-4 pt-4");

            if (_overview.Config is { } config)
            {
                builder.AddContent(2, CardFragment(
                    header =>
                    {
                        header.OpenElement(0, "div");
                        header.AddAttribute(1, "class", "flex items-center justify-between gap-2");
                        header.AddContent(2, Heading("Registered to"));
                        header.OpenElement(3, "span");
                        // The age label turns to the warning colour when the overview flags the
                        // configuration as stale.
                        header.AddAttribute(4, "class", "text-xs " + (_overview.ConfigStale ? "text-warning" : "text-text-muted"));
                        // Combined with DescribeAge, this reads for example "From ZIMRA 3 h ago",
                        // or "From ZIMRA — never" when no age is known.
                        header.AddContent(5, "From ZIMRA " + DescribeAge(_overview.ConfigAge));
                        header.CloseElement();
                        header.CloseElement();
                    },
                    GridFragment(1, 2, grid =>
                    {
                        grid.AddContent(0, DefinitionList("space-y-2 text-sm",
                            Row("Taxpayer", config.Taxpayer.Name),
                            Row("TIN", config.Taxpayer.Tin),
                            Row("VAT number", config.Taxpayer.VatNumber ?? "Not VAT registered"),
                            Row("Device", $"{_overview.DeviceId} · {config.Taxpayer.DeviceSerialNo}")));
                        grid.AddContent(1, DefinitionList("space-y-2 text-sm",
                            Row("Branch", config.Taxpayer.BranchName),
                            Row("Address", config.BranchAddressLine ?? "—"),
                            Row("Phone", config.Taxpayer.BranchPhone ?? "—"),
                            Row("Email", config.Taxpayer.BranchEmail ?? "—")));
                    })));

                builder.AddContent(3, CardFragment(
                    Heading("Operating limits"),
                    GridFragment(2, 4, stats =>
                    {
                        stats.AddContent(0, Stat("Environment", _overview.Environment ?? "—"));
                        stats.AddContent(1, Stat("Mode", config.OperatingMode.ToString()));
                        stats.AddContent(2, Stat("Day limit", $"{config.DayMaxHrs} h"));
                        // The expiry date, with day, abbreviated month and year, in server local
                        // time, or a dash when none is known.
                        stats.AddContent(3, Stat("Certificate", config.CertificateValidTo is { } expiry ? expiry.ToLocalTime().ToString("d MMM yyyy") : "—"));
                    })));

                // The same connection fragment is rendered in both branches of this tab.
                builder.AddContent(4, RenderConnection);

                if (_overview.ConfigStale)
                {
                    builder.AddContent(5, AlertFragment(
                        Alert.AlertVariant.Warning,
                        "This description is over a day old",
                        Text("Registered details change at ZIMRA, not here. Refresh before relying on them.")));
                }
            }
            else
            {
                builder.AddContent(6, Empty("ZIMRA has never been asked about this device",
                    "Use 'Refresh from ZIMRA' to fetch the registered organisation, taxes and limits."));

                builder.AddContent(7, RenderConnection);
            }

            builder.CloseElement();
        };

        /// <summary>
        /// Connection card. The left list shows the configured API, device model and certificate
        /// source; the right list shows the server probe and whether this device is accepted.
        /// </summary>
        private RenderFragment RenderConnection => builder =>
        {
            builder.AddContent(0, CardFragment(Heading("Connection to ZIMRA"), body =>
            {
                body.AddContent(0, GridFragment(1, 2, grid =>
                {
                    grid.AddContent(0, DefinitionList("space-y-2 text-sm",
                        Row("API", _overview.Connection?.ApiUrl ?? "—", "text-right font-mono text-xs text-text break-all"),
                        Row("Device model", _overview.Connection is { } connection ? connection.ModelName + " " + connection.ModelVersion : "—"),
                        Row("Certificate", _overview.Connection?.CertificateSource ?? "—", "text-right text-xs text-text break-all")));

                    grid.OpenElement(1, "dl");
                    grid.AddAttribute(2, "class", "space-y-2 text-sm");
                    // Without a server probe result, the clock row is left out entirely and the
                    // server row reads "Not answering".
                    if (_overview.Server is { } server)
                    {
                        grid.AddContent(3, Row("Server", $"{server.Health} · {server.ResponseTimeMs} ms",
                            "text-right font-medium " + (server.IsSlow ? "text-warning" : "text-text")));
                        grid.AddContent(4, Row("Clock difference", DescribeSkew(server.ClockSkew)));
                    }
                    else
                    {
                        grid.AddContent(5, Row("Server", "Not answering", "text-right font-medium text-danger"));
                    }
                    // "Accepted" here means only that the overview gave no unreachable reason.
                    grid.AddContent(6, Row("This device",
                        _overview.ServerUnreachableReason is null ? "Accepted" : "Refused or unreachable",
                        "text-right font-medium " + (_overview.ServerUnreachableReason is null ? "text-text" : "text-danger")));
                    grid.CloseElement();
                }));

                // The hint needs both conditions: the server answered and the device still failed.
                // When the server did not answer at all, the row above already says so and no hint
                // is added.
                if (_overview.Server is not null && _overview.ServerUnreachableReason is not null)
                {
                    body.OpenElement(1, "p");
                    body.AddAttribute(2, "class", "mt-3 text-xs text-warning");
                    body.AddContent(3, "ZIMRA's server answers but this device's requests do not succeed — usually the certificate, not the network.");
                    body.CloseElement();
                }
            }));
        };

        /// <summary>
        /// Taxes tab: a table of registered taxes, or an empty state when none are cached.
        /// </summary>
        private RenderFragment RenderTaxes => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pt-4");

            builder.AddContent(2, CardFragment(Heading("Registered taxes"), body =>
            {
                if (_overview.RegisteredTaxes.Count > 0)
                {
                    body.OpenElement(0, "div");
                    body.AddAttribute(1, "class", "overflow-x-auto");
                    body.OpenElement(2, "table");
                    body.AddAttribute(3, "class", "w-full text-sm");
                    body.AddContent(4, TableHead("Tax", "Id", "Rate", "Valid from"));
                    body.OpenElement(5, "tbody");
                    foreach (var tax in _overview.RegisteredTaxes)
                    {
                        body.OpenElement(6, "tr");
                        body.AddAttribute(7, "class", "border-b border-border/50");
                        body.AddContent(8, Cell("py-2 pr-4", tax.TaxName));
                        body.AddContent(9, Cell("py-2 pr-4 tabular-nums", tax.TaxId.ToString()));
                        // A tax with no percentage shows "Exempt". A percentage of 15 shows as
                        // "15%".
                        body.AddContent(10, Cell("py-2 pr-4 tabular-nums", tax.TaxPercent is { } percent ? $"{percent}%" : "Exempt"));
                        body.AddContent(11, Cell("py-2", tax.ValidFrom.ToString("d MMM yyyy")));
                        body.CloseElement();
                    }
                    // The three closes end tbody, table and the scrolling div, in that order,
                    // matching the opens above.
                    body.CloseElement();
                    body.CloseElement();
                    body.CloseElement();

                    body.OpenElement(12, "p");
                    body.AddAttribute(13, "class", "mt-3 text-xs text-text-muted");
                    body.AddContent(14, "These are the only taxes a receipt line may be declared under. A line resolving to anything else is refused rather than declared under a substitute.");
                    body.CloseElement();
                }
                else
                {
                    body.AddContent(15, Empty("No tax rates cached",
                        "Refresh from ZIMRA, or open a fiscal day, to populate them."));
                }
            }));

            builder.CloseElement();
        };

        /// <summary>
        /// Queue tab. A null queue means the offline queue is disabled, so both cards are replaced
        /// by a single empty state.
        /// </summary>
        private RenderFragment RenderQueue => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pt-4");

            if (_overview.Queue is { } queue)
            {
                builder.AddContent(2, CardFragment(Heading("Offline queue"), body =>
                {
                    body.AddContent(0, GridFragment(2, 4, stats =>
                    {
                        stats.AddContent(0, Stat("Pending", queue.Pending.ToString()));
                        // The queue's Processing count is labelled "Sending" for the user.
                        stats.AddContent(1, Stat("Sending", queue.Processing.ToString()));
                        stats.AddContent(2, Stat("Failed", queue.Failed.ToString()));
                        stats.AddContent(3, Stat("Delivered", queue.Completed.ToString()));
                    }));

                    body.AddContent(1, DefinitionList("mt-4 space-y-2 text-sm",
                        Row("Oldest waiting since", queue.OldestPendingAt?.ToLocalTime().ToString("g") ?? "—"),
                        Row("Last delivered", queue.LastSuccessAt?.ToLocalTime().ToString("g") ?? "—")));

                    // The alert appears only when at least one receipt has failed, and its title
                    // repeats the count, for example "2 receipt(s) will not retry on their own".
                    if (queue.Failed > 0)
                    {
                        body.AddContent(2, AlertFragment(
                            Alert.AlertVariant.Warning,
                            $"{queue.Failed} receipt(s) will not retry on their own",
                            Text("A fiscal day cannot be closed while receipts are undelivered."),
                            "mt-4"));
                    }
                }));

                builder.AddContent(3, CardFragment(Heading("Recent send errors"), body =>
                {
                    // The property pattern treats a null list and an empty list the same way; both
                    // lead to the "No send errors" state.
                    if (queue.RecentErrors is { Count: > 0 } errors)
                    {
                        body.OpenElement(0, "div");
                        body.AddAttribute(1, "class", "overflow-x-auto");
                        body.OpenElement(2, "table");
                        body.AddAttribute(3, "class", "w-full text-sm");
                        body.AddContent(4, TableHead("Queued", "Receipt", "Attempts", "Error", "Next try"));
                        body.OpenElement(5, "tbody");
                        foreach (var item in errors)
                        {
                            body.OpenElement(6, "tr");
                            body.AddAttribute(7, "class", "border-b border-border/50 align-top");
                            body.AddContent(8, Cell("py-2 pr-4 whitespace-nowrap", item.QueuedAt.ToLocalTime().ToString("g")));
                            // Global number 42 on day 7 shows "#42 · day 7". With no global number
                            // it shows "— · day 7", and with neither it shows "—".
                            body.AddContent(9, Cell("py-2 pr-4 tabular-nums whitespace-nowrap",
                                (item.GlobalNo is { } globalNo ? $"#{globalNo}" : "—") + (item.FiscalDayNo is { } day ? $" · day {day}" : "")));
                            body.AddContent(10, Cell("py-2 pr-4 tabular-nums", item.Attempts.ToString()));
                            body.AddContent(11, Cell("py-2 pr-4 text-danger", item.Error));
                            // "t" is the culture's short time. An item with no next retry time
                            // reads "won't retry".
                            body.AddContent(12, Cell("py-2 whitespace-nowrap", item.NextRetryAt?.ToLocalTime().ToString("t") ?? "won't retry"));
                            body.CloseElement();
                        }
                        body.CloseElement();
                        body.CloseElement();
                        body.CloseElement();
                    }
                    else
                    {
                        body.AddContent(13, Empty("No send errors",
                            "No waiting receipt has failed to reach ZIMRA."));
                    }
                }, "mt-4"));
            }
            else
            {
                builder.AddContent(4, Empty("The offline queue is disabled",
                    "Receipts are submitted synchronously; nothing is held for later."));
            }

            builder.CloseElement();
        };

        /// <summary>
        /// Wraps a plain string as a fragment for parameters that expect content.
        /// </summary>
        private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

        private static RenderFragment Heading(string title) => builder =>
        {
            builder.OpenElement(0, "h2");
            builder.AddAttribute(1, "class", "text-base font-semibold text-text");
            builder.AddContent(2, title);
            builder.CloseElement();
        };

        private static RenderFragment BadgedHeading(string title, Badge.BadgeVariant variant, string badge) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-center gap-2");
            builder.AddContent(2, Heading(title));
            builder.OpenComponent<Badge>(3);
            builder.AddComponentParameter(4, "Variant", variant);
            builder.AddComponentParameter(5, "Size", Badge.BadgeSize.Sm);
            builder.AddComponentParameter(6, "ChildContent", Text(badge));
            builder.CloseComponent();
            builder.CloseElement();
        };

        /// <summary>
        /// Builds a Card with header and body. The Class parameter is sent only when given, so
        /// callers without a class pass no Class parameter at all.
        /// </summary>
        private static RenderFragment CardFragment(RenderFragment header, RenderFragment body, string cssClass = null) => builder =>
        {
            builder.OpenComponent<Card>(0);
            if (cssClass is not null)
                builder.AddComponentParameter(1, "Class", cssClass);
            builder.AddComponentParameter(2, "Header", header);
            builder.AddComponentParameter(3, "Body", body);
            builder.CloseComponent();
        };

        /// <summary>
        /// Builds a Grid: the first number is the base column count and the second applies from the
        /// medium breakpoint. For example, 2 and 4 lays four stats out as two rows of two on small
        /// screens and one row of four wider.
        /// </summary>
        private static RenderFragment GridFragment(int columns, int columnsMd, RenderFragment content) => builder =>
        {
            builder.OpenComponent<Grid>(0);
            builder.AddComponentParameter(1, "Columns", columns);
            builder.AddComponentParameter(2, "ColumnsMd", columnsMd);
            builder.AddComponentParameter(3, "Gap", Grid.GridGap.Md);
            builder.AddComponentParameter(4, "ChildContent", content);
            builder.CloseComponent();
        };

        /// <summary>
        /// Builds an Alert. As with cards, Class is passed only when the caller supplies one.
        /// </summary>
        private static RenderFragment AlertFragment(Alert.AlertVariant variant, string title, RenderFragment content, string cssClass = null) => builder =>
        {
            builder.OpenComponent<Alert>(0);
            builder.AddComponentParameter(1, "Variant", variant);
            if (cssClass is not null)
                builder.AddComponentParameter(2, "Class", cssClass);
            builder.AddComponentParameter(3, "Title", title);
            builder.AddComponentParameter(4, "ChildContent", content);
            builder.CloseComponent();
        };

        private static RenderFragment TabFragment(string title, string iconName, RenderFragment content) => builder =>
        {
            builder.OpenComponent<Tab>(0);
            builder.AddComponentParameter(1, "Title", title);
            builder.AddComponentParameter(2, "IconName", iconName);
            builder.AddComponentParameter(3, "ChildContent", content);
            builder.CloseComponent();
        };

        private static RenderFragment Stat(string label, string value) => builder =>
        {
            builder.OpenComponent<StatCard>(0);
            builder.AddComponentParameter(1, "Label", label);
            builder.AddComponentParameter(2, "Value", value);
            builder.CloseComponent();
        };

        private static RenderFragment Empty(string title, string description) => builder =>
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Title", title);
            builder.AddComponentParameter(2, "Description", description);
            builder.CloseComponent();
        };

        /// <summary>
        /// Wraps row fragments in a dl. Each row renders in its own region, so the shared sequence
        /// number inside the loop does not clash.
        /// </summary>
        private static RenderFragment DefinitionList(string cssClass, params RenderFragment[] rows) => builder =>
        {
            builder.OpenElement(0, "dl");
            builder.AddAttribute(1, "class", cssClass);
            foreach (var row in rows)
                builder.AddContent(2, row);
            builder.CloseElement();
        };

        /// <summary>
        /// One label and value pair. Values are right-aligned by default; callers pass other
        /// classes for long text such as URLs, which need wrapping.
        /// </summary>
        private static RenderFragment Row(string label, string value, string valueClass = "text-right font-medium text-text") => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex justify-between gap-4");
            builder.OpenElement(2, "dt");
            builder.AddAttribute(3, "class", "text-text-muted");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "dd");
            builder.AddAttribute(6, "class", valueClass);
            builder.AddContent(7, value);
            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// Every header cell gets right padding except the last, matching the data cells, whose
        /// last column also uses plain "py-2".
        /// </summary>
        private static RenderFragment TableHead(params string[] columns) => builder =>
        {
            builder.OpenElement(0, "thead");
            builder.OpenElement(1, "tr");
            builder.AddAttribute(2, "class", "border-b border-border text-left text-xs uppercase tracking-wide text-text-muted");
            for (var i = 0; i < columns.Length; i++)
            {
                builder.OpenElement(3, "th");
                builder.AddAttribute(4, "class", i == columns.Length - 1 ? "py-2" : "py-2 pr-4");
                builder.AddContent(5, columns[i]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        };

        private static RenderFragment Cell(string cssClass, string text) => builder =>
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddContent(2, text);
            builder.CloseElement();
        };

        /// <summary>
        /// How far apart this server's clock and ZIMRA's are.
        /// </summary>
        private static string DescribeSkew(TimeSpan? skew)
        {
            // A missing skew reads as a dash.
            if (skew is not { } offset)
                return "—";

            return offset.Duration() < TimeSpan.FromSeconds(30)
                ? "in step"
                : $"{(int)offset.Duration().TotalMinutes} min {(offset > TimeSpan.Zero ? "ahead" : "behind")}";
        }

        /// <summary>
        /// Thresholds are checked from smallest to largest and each value is truncated: 5 min gives
        /// "5 min ago", 90 min gives "1 h ago", and 36 h gives "1 d ago". Under two minutes reads
        /// "just now", and a null age reads "— never".
        /// </summary>
        private static string DescribeAge(TimeSpan? age) => age is not { } span
            ? "— never"
            : span.TotalMinutes < 2 ? "just now"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h ago"
            : $"{(int)span.TotalDays} d ago";
    }
}
