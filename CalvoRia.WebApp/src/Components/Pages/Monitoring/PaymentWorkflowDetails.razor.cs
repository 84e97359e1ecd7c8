/*
 * Code-behind for a Blazor page that shows one payment workflow, found by the guid in either of
 * two routes. Each time parameters are set, it loads the workflow and its history together, then
 * looks up a fiscalization record by the workflow's ERP transaction id and splits that record's
 * summary into lines. Any load error becomes a toast, and the loading flag is always cleared at
 * the end. Static helpers turn a workflow status into step labels, badge variants and display
 * text.
 */
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.Modules.Fiscalization.Application;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Contracts.Operations;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services.Monitoring;

namespace CalvoRia.WebApp.Components.Pages.Monitoring;

[Route("/monitoring/payments/{workflowId:guid}")]
[Route("/payments/{workflowId:guid}")]
public partial class PaymentWorkflowDetails
{
    /// <summary>
    /// Bound from the route; the guid constraint means paths without a valid guid never reach this
    /// page.
    /// </summary>
    [Parameter]
    public Guid WorkflowId { get; set; }

    [Inject]
    private ToastService Toast { get; set; } = null!;

    /// <summary>
    /// Used only to resolve the fiscalization repository as an optional service, so the page still
    /// works when that service is not registered.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IWorkflowDetailsService WorkflowDetails { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render shows the loading state before any data arrives.
    /// </summary>
    private bool _isLoading = true;
    private PaymentWorkflow? _workflow;
    private List<PaymentWorkflowHistory>? _history;

    /// <summary>
    /// The plain-language path each fiscal line took. Fetched separately, after
    /// the workflow and its history have been loaded.
    /// </summary>
    private List<string>? _taxResolution;

    /// <summary>
    /// Runs again whenever the route's WorkflowId changes on the same component, so the page
    /// reloads its data.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadWorkflowAsync();
    }

    private async Task LoadWorkflowAsync()
    {
        try
        {
            _isLoading = true;

            // Both requests start before either is awaited, so they run concurrently; if either
            // fails, WhenAll throws and the previously loaded workflow and history stay in place.
            var workflowTask = WorkflowDetails.GetPaymentWorkflowDetailsAsync(WorkflowId);
            var historyTask = WorkflowDetails.GetPaymentWorkflowHistoryAsync(WorkflowId);

            await Task.WhenAll(workflowTask, historyTask);

            // The tasks have already completed here, so these awaits only unwrap their results.
            _workflow = await workflowTask;
            _history = await historyTask;

            // Separate fetch: the workflow and history are already assigned, so a
            // failure here still leaves them showing.
            _taxResolution = null;
            // GetService returns null when nothing is registered, and then the tax lookup is
            // skipped.
            var historyRepository = Services.GetService<IFiscalizationHistoryRepository>();
            if (historyRepository is not null && !string.IsNullOrEmpty(_workflow?.ErpTransactionId))
            {
                var record = await historyRepository.FindByTransactionIdAsync(_workflow.ErpTransactionId, CancellationToken.None);
                if (!string.IsNullOrWhiteSpace(record?.TaxResolutionSummary))
                {
                    // For example, "A; B; " splits into "A", "B" and an empty entry, and the empty
                    // entry is dropped.
                    _taxResolution = record.TaxResolutionSummary
                        .Split("; ", StringSplitOptions.RemoveEmptyEntries)
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // This also catches failures in the tax lookup, which arrive after the workflow and
            // history are set.
            Toast.Error($"Error loading workflow: {ex.Message}");
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Returns null for Completed and for any status not listed.
    /// </summary>
    private static string? GetStepLabel(PaymentWorkflowStatus s) => s switch
    {
        PaymentWorkflowStatus.Received => "Create ERP Receipt",
        PaymentWorkflowStatus.ReceiptCreated => "Process",
        PaymentWorkflowStatus.ErpCreationFailed or PaymentWorkflowStatus.FiscalizationFailed
            or PaymentWorkflowStatus.GatewayUpdateFailed or PaymentWorkflowStatus.RequiresManualReview => "Retry",
        _ => null
    };

    /// <summary>
    /// Completed maps to Success and the four failure statuses map to Danger; any other status,
    /// such as Received, maps to Warning.
    /// </summary>
    private static Badge.BadgeVariant StatusBadgeVariant(PaymentWorkflowStatus s) => s switch
    {
        PaymentWorkflowStatus.Completed => Badge.BadgeVariant.Success,
        PaymentWorkflowStatus.ErpCreationFailed or PaymentWorkflowStatus.FiscalizationFailed
            or PaymentWorkflowStatus.GatewayUpdateFailed or PaymentWorkflowStatus.RequiresManualReview => Badge.BadgeVariant.Danger,
        _ => Badge.BadgeVariant.Warning
    };

    /// <summary>
    /// Uses the same status grouping as StatusBadgeVariant, so the text and the badge colour stay
    /// consistent.
    /// </summary>
    private static string GetStatusDisplay(PaymentWorkflowStatus s) => s switch
    {
        PaymentWorkflowStatus.Completed => "Completed",
        PaymentWorkflowStatus.ErpCreationFailed or PaymentWorkflowStatus.FiscalizationFailed
            or PaymentWorkflowStatus.GatewayUpdateFailed or PaymentWorkflowStatus.RequiresManualReview => "Needs Attention",
        _ => "Processing"
    };

    private static string GetPlainLanguageError(PaymentWorkflowStatus s) => s switch
    {
        PaymentWorkflowStatus.ErpCreationFailed => "ERP receipt creation failed",
        PaymentWorkflowStatus.FiscalizationFailed => "ZIMRA fiscalization failed",
        PaymentWorkflowStatus.GatewayUpdateFailed => "Payment gateway update failed",
        PaymentWorkflowStatus.RequiresManualReview => "Requires manual review",
        _ => s.ToString()
    };

    /// <summary>
    /// A null status gives "Unknown", and an unlisted value falls back to its enum name.
    /// </summary>
    private static string GetStageName(PaymentWorkflowStatus? s) => s switch
    {
        PaymentWorkflowStatus.Received => "Payment Received",
        PaymentWorkflowStatus.ReceiptCreated => "Processing",
        PaymentWorkflowStatus.Completed => "Completed",
        PaymentWorkflowStatus.ErpCreationFailed => "ERP Creation Failed",
        PaymentWorkflowStatus.FiscalizationFailed => "Fiscalization Failed",
        PaymentWorkflowStatus.GatewayUpdateFailed => "Gateway Update Failed",
        PaymentWorkflowStatus.RequiresManualReview => "Manual Review Required",
        _ => s?.ToString() ?? "Unknown"
    };
}
