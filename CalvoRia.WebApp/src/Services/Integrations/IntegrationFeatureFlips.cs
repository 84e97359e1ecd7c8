#pragma warning disable S3993
#pragma warning disable S107
#pragma warning disable S6960

using System.Collections.Generic;
using CalvoRia.WebApp.Services.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// How many payments are waiting to be posted to the ERP, were it to be switched on now.
/// </summary>
public abstract record PaymentsInFlight
{
    /// <summary>
    /// The private constructor keeps the nested Counted and Unknown as the only cases, so a switch
    /// over them is complete.
    /// </summary>
    private PaymentsInFlight() { }

    /// <summary>
    /// The Payments module was installed, and the store was read.
    /// </summary>
    public sealed record Counted(int Count) : PaymentsInFlight;

    /// <summary>
    /// The Payments module was not installed, or the store could not be read.
    /// </summary>
    public sealed record Unknown(string Reason) : PaymentsInFlight;

    /// <summary>
    /// Reads the queue through the Payments module's own contract, and counts it alone.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>No connection is sought.</b> The answer is the queue's alone.
    /// </para>
    /// <para>
    /// <b>Unknown: the event from which the module is absent.</b> Where the Payments module
    /// is not registered, a count of zero would be false good news reporting a queue that
    /// was never asked.
    /// </para>
    /// </remarks>
    public static async Task<PaymentsInFlight> CountAsync(
        IServiceScopeFactory scopes, ILogger logger, CancellationToken cancellationToken)
    {
        // Any failure, including scope creation, degrades to Unknown; only cancellation requested
        // by this caller propagates.
        try
        {
            // The scoped contract resolves from a scope of our own.
            await using var scope = scopes.CreateAsyncScope();

            var reader = scope.ServiceProvider
                .GetService<CalvoRia.Modules.Payments.Features.Payments.IPaymentBacklogReader>();

            // A missing registration means the module is not installed; reporting zero here would
            // claim an empty queue nobody read.
            if (reader is null)
                return new Unknown("the Payments module is off");

            // Passing the token lets the caller's cancellation escape through the filter below
            // instead of becoming Unknown.
            var backlog = await reader.ReadAsync(cancellationToken);
            return new Counted(backlog.Count);
        }
        // This is a display that degrades to Unknown rather than one that propagates, and
        // the one exception it must not swallow is the caller's own cancellation.
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The exception is logged because the Unknown reason shown to the user carries no
            // detail of it.
            logger.LogWarning(ex, "Could not count payments waiting for the ERP");
            return new Unknown("the payment store could not be read");
        }
    }
}

/// <summary>
/// What the integration switches would take with them beyond themselves.
/// </summary>
public abstract record FeatureImpact
{
    /// <summary>
    /// The private constructor limits the cases to Known and Unknown, so an empty Known list can
    /// mean only "nothing changes".
    /// </summary>
    private FeatureImpact() { }

    /// <summary>
    /// These are the other features the change would alter.
    /// </summary>
    public sealed record Known(IReadOnlyList<FeatureChange> Changes) : FeatureImpact;

    /// <summary>
    /// The effects could not be computed.
    /// </summary>
    /// <remarks>
    /// Its own state rather than an empty list, which is what "nothing changes" is, or null,
    /// which is what its absence is.
    /// </remarks>
    public sealed record Unknown(string Reason) : FeatureImpact;
}
