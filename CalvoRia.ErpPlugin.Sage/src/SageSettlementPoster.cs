/*
 * Posts a settlement's journal legs to Sage through the Pastel bridge client, and looks up a
 * single leg that may already be booked. PostSettlementAsync converts the request with
 * ToBridgeRequest, sends it, and matches each returned leg back to the caller's typed leg by its
 * reference. FindSettlementLegAsync queries the bridge by reference and currency. Both build the
 * ERP reference with ErpReferenceFor and return bridge errors as ErrorOr failures.
 */
using System.Linq;
using ErrorOr;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.Contracts;
using Telvonex.SagePastel.Bridge.Contracts.Models;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using Microsoft.Extensions.Logging;

namespace CalvoRia.ErpPlugin.Sage;

/// <summary>
/// <see cref="IErpSettlementPoster"/> against the Pastel bridge's
/// settlement-journal endpoints (<see cref="IPastelBridgeClient.PostSettlementJournalAsync"/>
/// and <see cref="IPastelBridgeClient.FindSettlementLegAsync"/>).
///
/// A bridge "already posted" leg is returned like a freshly booked one —
/// <see cref="ErpSettlementLegResult.AlreadyExisted"/> is reported verbatim.
/// A rejection (Pastel refused the batch) surfaces as an <see cref="ErrorOr"/> failure.
/// </summary>
public sealed class SageSettlementPoster(
    IPastelBridgeClient bridge,
    ILogger<SageSettlementPoster> logger) : IErpSettlementPoster
{
    private readonly IPastelBridgeClient _bridge = bridge;
    private readonly ILogger<SageSettlementPoster> _logger = logger;

    public async Task<ErrorOr<IReadOnlyList<ErpSettlementLegResult>>> PostSettlementAsync(
        ErpSettlementPostingRequest request,
        CancellationToken cancellationToken = default)
    {
        // The request is translated before sending. A bridge failure short-circuits below, and no
        // legs are returned.
        ErrorOr<SettlementJournalResponse> result = await _bridge.PostSettlementJournalAsync(
            ToBridgeRequest(request),
            cancellationToken);

        if (result.IsError)
        {
            _logger.LogError(
                "Pastel bridge refused settlement {SettlementId}: {Errors}",
                request.SettlementId,
                string.Join("; ", result.Errors.Select(e => e.Description)));
            // The bridge's errors are returned unchanged through ErrorOr's implicit conversion
            // from a list of errors.
            return result.Errors;
        }

        // The bridge reports legs by our own Reference, so map back to the caller's typed leg.
        Dictionary<string, SettlementLeg> legByReference = request.Legs.ToDictionary(
            l => l.Reference,
            l => l.Leg,
            StringComparer.OrdinalIgnoreCase);

        // References are matched ignoring case. ToDictionary above throws if two request legs
        // share a reference under that comparison, so request references must be unique.
        List<ErpSettlementLegResult> legs = [];
        foreach (SettlementJournalLegResult leg in result.Value.Legs)
        {
            // Legs the bridge returns with a reference that is not in the request are dropped.
            // Request legs the bridge omits simply do not appear, so the result can be shorter
            // than request.Legs.
            if (!legByReference.TryGetValue(leg.Reference, out SettlementLeg typedLeg))
                continue;

            // AlreadyExisted comes straight from the bridge, so a leg booked by an earlier attempt
            // is reported as a success with the flag set.
            legs.Add(new ErpSettlementLegResult
            {
                Leg = typedLeg,
                Reference = leg.Reference,
                ErpReference = ErpReferenceFor(leg),
                AlreadyExisted = leg.AlreadyPosted
            });
        }

        // Logs each leg as Leg=ErpReference, marking reused ones with " (existing)". For example,
        // a leg whose GL id is 77 logs its reference as GL:77.
        _logger.LogInformation(
            "Settlement {SettlementId} booked in Sage ({Database}): {Legs}",
            request.SettlementId,
            result.Value.CompanyDatabase,
            string.Join(", ", legs.Select(r => $"{r.Leg}={r.ErpReference}{(r.AlreadyExisted ? " (existing)" : "")}")));

        return legs;
    }

    /// <summary>
    /// A hit is reported with AlreadyExisted set to true, since any leg the bridge finds has
    /// already been posted.
    /// </summary>
    public async Task<ErrorOr<ErpSettlementLegResult>> FindSettlementLegAsync(
        ErpSettlementLegLookup lookup,
        CancellationToken cancellationToken = default)
    {
        ErrorOr<SettlementJournalLegResult> result = await _bridge.FindSettlementLegAsync(
            lookup.Reference,
            lookup.Currency,
            cancellationToken);

        if (result.IsError)
        {
            // Only the first error's type is checked. A not-found becomes the plugin's own
            // Erp.Settlement.LegNotFound code and keeps the bridge's description; any other
            // failure passes through with all its errors.
            return result.FirstError.Type == ErrorType.NotFound
                ? Error.NotFound(
                    code: "Erp.Settlement.LegNotFound",
                    description: result.FirstError.Description)
                : result.Errors;
        }

        return new ErpSettlementLegResult
        {
            Leg = lookup.Leg,
            Reference = lookup.Reference,
            ErpReference = ErpReferenceFor(result.Value),
            AlreadyExisted = true
        };
    }

    /// <summary>
    /// Static, so the mapping needs neither the bridge nor the logger. The settlement date becomes
    /// midnight with DateTimeKind.Unspecified, and Trim removes the trailing space left when
    /// TransferReference is empty. Each leg's accounts map one-to-one onto the bridge's debit and
    /// credit GL fields.
    /// </summary>
    internal static SettlementJournalRequest ToBridgeRequest(ErpSettlementPostingRequest request) =>
        new()
        {
            SettlementId = request.SettlementId.ToString("D"),
            Currency = request.Currency,
            TransactionDate = request.SettlementDate.ToDateTime(
                TimeOnly.MinValue, DateTimeKind.Unspecified),
            TransferReference = request.TransferReference,
            Description = $"Soltevik settlement {request.ProcessorName} {request.TransferReference}".Trim(),
            Legs = [.. request.Legs.Select(l => new SettlementJournalLeg
            {
                Reference = l.Reference,
                DebitGlAccount = l.DebitAccount,
                CreditGlAccount = l.CreditAccount,
                Amount = l.Amount,
                Description = l.Description
            })]
        };

    /// <summary>
    /// Prefers the bridge's GL transaction id, e.g. id 4512 gives "GL:4512". When the id is null,
    /// empty or whitespace, the leg's own reference is used instead.
    /// </summary>
    private static string ErpReferenceFor(SettlementJournalLegResult leg) =>
        string.IsNullOrWhiteSpace(leg.GlTransactionId)
            ? leg.Reference
            : $"GL:{leg.GlTransactionId}";
}
