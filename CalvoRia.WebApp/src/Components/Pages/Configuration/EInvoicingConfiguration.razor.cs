/*
 * Backs a configuration page that links the application to an e-invoicing platform, shows the link
 * and feed status, and lets the user trigger background work. Initialization stops early unless
 * the module registry reports the "EInvoicing" module enabled; otherwise it resolves the link
 * service and loads status. Link and unlink set _busy while they run and write the new status
 * straight into _status. The manual sync buttons and replay enqueue Hangfire jobs from a
 * short-lived DI scope. Static helpers turn states into labels and badge variants.
 */
using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Features.Counter;
using CalvoRia.Modules.EInvoicing.Jobs;
using CalvoRia.Modules.EInvoicing.Link;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.Modules.EInvoicing.Services;
using CalvoRia.WebApp.Components.Shared;
using Hangfire;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.WebApp.Components.Pages.Configuration;

public partial class EInvoicingConfiguration : ComponentBase
{
    [Inject]
    private IServiceScopeFactory ScopeFactory
    {
        get;
        set;
    } = null!;

    [Inject]
    private ToastService Toast
    {
        get;
        set;
    } = null!;

    [Inject]
    private IServiceProvider Services
    {
        get;
        set;
    } = null!;

    [Inject]
    private CalvoRia.SharedKernel.Contracts.Modules.IModuleRegistry ModuleRegistry
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Stays null when the module is disabled or no implementation is registered, because
    /// GetService returns null then. Every action method returns early in that case.
    /// </summary>
    private IEInvoicingLinkService? _link;
    private EInvoicingLinkStatus? _status;
    private string? _activationCode;
    private bool _checking;
    private bool _busy;

    private EInvoicingFeedSnapshot? _feeds;

    protected override async Task OnInitializedAsync()
    {
        // Comparing with true makes a missing module (null) behave the same as a disabled one.
        if (ModuleRegistry.GetModule("EInvoicing")?.IsEnabled != true)
        {
            return;
        }

        _link = this.Services.GetService<IEInvoicingLinkService>();
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        if (_link is null)
        {
            return;
        }

        // The flag is cleared in finally so it resets even if either call throws. The exception
        // still propagates to the caller.
        _checking = true;
        try
        {
            _status = await _link.GetStatusAsync();
            // The feed service comes from a new scope that is disposed when the method ends, so
            // its scoped dependencies do not live as long as the component.
            using var scope = this.ScopeFactory.CreateScope();
            _feeds = await scope.ServiceProvider.GetRequiredService<EInvoicingFeedStatus>().GetAsync();
        }
        finally
        {
            _checking = false;
        }
    }

    private async Task LinkAsync()
    {
        if (_link is null)
        {
            return;
        }

        // Validation runs before _busy is set, so an empty or blank code never shows a busy state.
        if (string.IsNullOrWhiteSpace(_activationCode))
        {
            this.Toast.Error("Enter the activation code first.");
            return;
        }

        _busy = true;
        try
        {
            var result = await _link.LinkAsync(_activationCode);
            if (result.IsError)
            {
                this.Toast.Error(result.FirstError.Description);
                return;
            }

            // Clearing the code after success keeps it from being submitted a second time.
            _status = result.Value;
            _activationCode = null;
            this.Toast.Success($"Linked to {result.Value.CompanyName}.");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task UnlinkAsync()
    {
        if (_link is null)
        {
            return;
        }

        _busy = true;
        try
        {
            await _link.UnlinkAsync();
            // The status is built locally instead of fetched again. Its message tells the user the
            // code must also be revoked on the platform side.
            _status = new EInvoicingLinkStatus(
                EInvoicingLinkState.NotLinked,
                null,
                null,
                null,
                "Unlinked. Revoke the activation code on the platform as well.");
            this.Toast.Success("Unlinked from the e-invoicing platform.");
        }
        finally
        {
            _busy = false;
        }
    }

    private void QueueMasterData()
    {
        using var scope = this.ScopeFactory.CreateScope();
        var jobs = scope.ServiceProvider.GetRequiredService<IBackgroundJobClient>();
        // Hangfire stores the call and runs it later on a worker, so the page can only confirm
        // queuing, not the result.
        jobs.Enqueue<EInvoicingMasterDataJob>(job => job.ExecuteAsync(CancellationToken.None));
        this.Toast.Success("Master-data sync queued. Check now in a minute to see the result.");
    }

    private void QueueStanding()
    {
        using var scope = this.ScopeFactory.CreateScope();
        var jobs = scope.ServiceProvider.GetRequiredService<IBackgroundJobClient>();
        jobs.Enqueue<EInvoicingStandingJob>(job => job.ExecuteAsync(CancellationToken.None));
        this.Toast.Success("Standing refresh queued. Check now in a minute to see the result.");
    }

    private async Task ReplayAsync(string documentId)
    {
        using var scope = this.ScopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<CounterTransactionsHandler>();
        // The counter job is queued only when the handler accepts the replay. Status is reloaded
        // either way so the list reflects the attempt.
        if (await handler.ReplayAsync(documentId))
        {
            var jobs = scope.ServiceProvider.GetRequiredService<IBackgroundJobClient>();
            jobs.Enqueue<EInvoicingCounterJob>(job => job.ExecuteAsync(CancellationToken.None));
            this.Toast.Success("Queued for another attempt.");
        }

        await CheckAsync();
    }

    /// <summary>
    /// Only NeedsAttention gets a spaced label; every other value shows its enum name.
    /// </summary>
    private static string StatusLabel(CounterTransactionStatus status) =>
        status == CounterTransactionStatus.NeedsAttention ? "Needs attention" : status.ToString();

    /// <summary>
    /// Null and any state not listed fall to "Not linked".
    /// </summary>
    private static string Describe(EInvoicingLinkState? state) =>
        state switch
        {
            EInvoicingLinkState.Linked => "Linked",
            EInvoicingLinkState.Revoked => "Credential rejected",
            EInvoicingLinkState.Unreachable => "Platform unreachable",
            _ => "Not linked"
        };

    /// <summary>
    /// The cases match Describe, so the label and the colour agree; for example, Unreachable gives
    /// "Platform unreachable" with Warning.
    /// </summary>
    private static Badge.BadgeVariant BadgeFor(EInvoicingLinkState? state) =>
        state switch
        {
            EInvoicingLinkState.Linked => Badge.BadgeVariant.Success,
            EInvoicingLinkState.Revoked => Badge.BadgeVariant.Danger,
            EInvoicingLinkState.Unreachable => Badge.BadgeVariant.Warning,
            _ => Badge.BadgeVariant.Neutral
        };
}
