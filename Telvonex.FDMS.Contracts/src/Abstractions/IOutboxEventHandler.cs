using Telvonex.FDMS.Contracts.Operations;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Inversion-of-control hook for caller-supplied post-processing after outbox items.
/// </summary>
/// <remarks>
/// <para>
/// Implement this interface to keep business orchestration (emailing PDFs, external
/// view invoices, posting to an accounting system) out of the SDK / payment service.
/// </para>
/// <para>
/// The processor has <em>no knowledge</em> of what it does when FDMS accepts a receipt.
/// It simply calls <see cref="OnSubmittedAsync"/> after the outbox row moves to
/// <c>Submitted</c>, and <see cref="OnPermanentFailureAsync"/> when a row fails
/// permanently — the caller decides what each callback does.
/// </para>
/// <para>
/// Example — a Zimra <c>IZimraOutboxEventHandler</c> might:
/// <list type="bullet">
///   <item><c>OnSubmittedAsync</c>   → generate PDF, email it, mark as Synced</item>
///   <item><c>OnPermanentFailureAsync</c> → alert operator, send to dead-letter queue</item>
/// </list>
/// </para>
/// </remarks>
public interface IOutboxEventHandler
{
    /// <summary>
    /// Called when a receipt or fiscal-day-close operation has been accepted by FDMS.
    /// <para>
    /// The outbox row is already in <see cref="OutboxStatus.Submitted"/> state when
    /// this method is called.  Use this to safely perform external side-effects
    /// (generate PDF, send email, update downstream status) that must NOT be part of
    /// the SDK's transactional outbox cycle.
    /// </para>
    /// </summary>
    Task OnSubmittedAsync(OutboxEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Called when a receipt or fiscal-day-close operation has permanently failed
    /// (all retry attempts exhausted or a non-retryable HTTP error was returned).
    /// <para>
    /// The outbox row is already in <see cref="OutboxStatus.Failed"/> state when this method is called.
    /// Use this to alert operators, forward the payload to a dead-letter queue, or trigger a manual review workflow.
    /// </para>
    /// </summary>
    Task OnPermanentFailureAsync(OutboxEntry entry, string reason, CancellationToken ct = default);
}
