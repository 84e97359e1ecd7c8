/*
 * Books each leg of a settlement in Dalrofen as a bank payment through the receipting gRPC client,
 * and looks up receipts that are already booked. PostSettlementAsync checks the currency and every
 * leg's mapping before any call, then posts the legs one at a time in order and stops at the first
 * error. Each request carries a receipt ID hashed from the leg's reference, so resending a leg
 * sends the same ID. An AlreadyExists reply is resolved by looking the receipt up by reference and
 * marking it AlreadyExisted. Receipt numbers are formatted by
 * DalrofenErpService.GenerateReceiptReference.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Telvonex.Dalrofen.GrpcService.Common;
using Telvonex.Dalrofen.GrpcService.Receipting;
using static Telvonex.Dalrofen.GrpcService.Receipting.ReceiptingService;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// Books each leg of a settlement in Dalrofen as a bank payment, keyed by the
/// leg's reference.
/// </summary>
public sealed class DalrofenSettlementPoster(
    ReceiptingService.ReceiptingServiceClient receiptingClient,
    ILogger<DalrofenSettlementPoster> logger) : IErpSettlementPoster
{
    public async Task<ErrorOr<IReadOnlyList<ErpSettlementLegResult>>> PostSettlementAsync(
        ErpSettlementPostingRequest request,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace currency is rejected before any leg is checked.
        if (string.IsNullOrWhiteSpace(request.Currency))
        {
            return Error.Validation("Dalrofen.MissingCurrency",
                $"Settlement {request.SettlementId} carries no currency.");
        }

        // All legs are checked before anything is sent, so a bad mapping on a later leg stops the
        // run with nothing booked.
        foreach (var leg in request.Legs)
        {
            var missing = MissingDalrofenMapping(leg);
            if (missing is not null)
            {
                return Error.Validation("Erp.Settlement.MappingIncomplete",
                    $"{missing} (currency {request.Currency}).");
            }
        }

        var results = new List<ErpSettlementLegResult>();

        // Legs are posted sequentially. When a leg fails, its errors are returned and the results
        // for earlier legs are dropped, even though those receipts were created. A rerun resends
        // the earlier legs, which end up in the AlreadyExists lookup if the server reports them.
        // An empty leg list returns an empty result.
        foreach (var leg in request.Legs)
        {
            var result = await PostLegAsync(request, leg, cancellationToken);

            if (result.IsError)
            {
                return result.Errors;
            }

            results.Add(result.Value);
        }

        return results;
    }

    /// <summary>A ready receipt's number, for one already booked.</summary>
    public async Task<ErrorOr<ErpSettlementLegResult>> FindSettlementLegAsync(
        ErpSettlementLegLookup lookup,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The leg's reference is used as the receipt's RRN, matching the ExternalReference
            // that BuildRequest sends.
            var receipt = await receiptingClient.GetReceiptByRrnAsync(
                new GetReceiptByRrnRequest { Rrn = lookup.Reference },
                cancellationToken: cancellationToken);

            // AlreadyExisted is set only on this lookup path; PostLegAsync leaves it unset for a
            // fresh booking.
            return new ErpSettlementLegResult
            {
                Leg = lookup.Leg,
                Reference = lookup.Reference,
                ErpReference = DalrofenErpService.GenerateReceiptReference(
                    receipt.MachineNumber, receipt.ReceiptDate, receipt.ReceiptNumber),
                AlreadyExisted = true,
            };
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
        {
            // NotFound means no receipt carries this reference; it is returned as an error, not
            // logged.
            return Error.NotFound("Erp.Settlement.LegNotFound",
                $"No Dalrofen receipt with RRN {lookup.Reference}.");
        }
        catch (RpcException ex)
        {
            logger.LogError(ex, "gRPC error looking up settlement leg {Reference}: {StatusCode} {Detail}",
                lookup.Reference, ex.StatusCode, ex.Status.Detail);
            return Error.Failure("Dalrofen.LookupFailed",
                $"Could not look up receipt {lookup.Reference}: {ex.Status.Detail}");
        }
    }

    internal static CreateBankPaymentRequest BuildRequest(
        ErpSettlementPostingRequest settlement, ErpSettlementLegRequest leg)
    {
        // Invariant culture with "F2" always gives a period and two decimals, so 1234.5 becomes
        // "1234.50" whatever the thread culture is.
        var amount = leg.Amount.ToString("F2", CultureInfo.InvariantCulture);

        return new CreateBankPaymentRequest
        {
            ExternalReference = leg.Reference,
            ReceiptId = DeterministicReceiptId(leg.Reference).ToString(),
            CurrencyCode = settlement.Currency,
            AmountTendered = new Money { Amount = amount, Currency = settlement.Currency },
            Lines =
            {
                new ReceiptLine
                {
                    // Every payment has exactly one line, with the same amount and currency as the
                    // tendered money. The income code and GL allocation are trimmed, and the
                    // description is cut to 40 characters.
                    SequenceNumber = 1,
                    IncomeCode = leg.IncomeCode.Trim(),
                    Amount = new Money { Amount = amount, Currency = settlement.Currency },
                    CurrencyCode = settlement.Currency,
                    Description = Truncate(leg.Description),
                    Vote = new VoteLine { GlAllocation = leg.CreditAccount.Trim() },
                },
            },
        };
    }

    /// <summary>
    /// A GUID derived from the leg's reference.
    /// </summary>
    internal static Guid DeterministicReceiptId(string reference)
    {
        // Hashes a fixed prefix plus the reference as UTF-8 with SHA-256 and keeps the first 16
        // bytes, so the same reference always yields the same GUID.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("telvonex-sync/settlement-leg/" + reference))[..16];
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50); // version 5
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // RFC 4122 variant

        // Reading the bytes big-endian keeps array order equal to the GUID's text order, so the
        // version and variant bits set above land in their standard positions.
        return new Guid(bytes, bigEndian: true);
    }

    private async Task<ErrorOr<ErpSettlementLegResult>> PostLegAsync(
        ErpSettlementPostingRequest settlement,
        ErpSettlementLegRequest leg,
        CancellationToken cancellationToken)
    {
        try
        {
            var receipt = await receiptingClient.CreateBankPaymentAsync(
                BuildRequest(settlement, leg), cancellationToken: cancellationToken);

            var erpReference = DalrofenErpService.GenerateReceiptReference(
                receipt.MachineNumber, receipt.ReceiptDate, receipt.ReceiptNumber);

            logger.LogInformation(
                "Settlement {SettlementId} {Leg} leg booked in Dalrofen as {Receipt}: {Amount} {Currency}, income code {IncomeCode}, Cr {Clearing}",
                settlement.SettlementId, leg.Leg, erpReference, leg.Amount, settlement.Currency, leg.IncomeCode, leg.CreditAccount);

            return new ErpSettlementLegResult
            {
                Leg = leg.Leg,
                Reference = leg.Reference,
                ErpReference = erpReference,
            };
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.AlreadyExists)
        {
            // The server already holds this leg, so its existing receipt is fetched. Any error
            // from that lookup, such as NotFound, becomes this leg's result.
            logger.LogInformation(
                "Settlement leg {Reference} already receipted in Dalrofen; looking it up.", leg.Reference);

            return await FindSettlementLegAsync(
                new ErpSettlementLegLookup
                {
                    Leg = leg.Leg,
                    Reference = leg.Reference,
                    Currency = settlement.Currency,
                }, cancellationToken);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.InvalidArgument)
        {
            // A server rejection is returned as a validation error carrying the server's detail
            // text.
            logger.LogWarning(ex, "Dalrofen refused settlement leg {Reference}: {Detail}",
                leg.Reference, ex.Status.Detail);

            return Error.Validation("Dalrofen.ValidationFailed", ex.Status.Detail);
        }
        catch (RpcException ex)
        {
            // Any other status is logged with its code and returned as a generic creation failure.
            logger.LogError(ex, "gRPC error booking settlement leg {Reference}: {StatusCode} {Detail}",
                leg.Reference, ex.StatusCode, ex.Status.Detail);

            return Error.Failure("Dalrofen.CreationFailed",
                $"Settlement leg {leg.Reference} failed: {ex.Status.Detail}");
        }
    }

    /// <summary>
    /// Returns a message for the first problem found, checking in order income code, credit
    /// account, then amount, or null if the leg is complete. Any leg other than Net gets the fee
    /// income code message.
    /// </summary>
    private static string? MissingDalrofenMapping(ErpSettlementLegRequest leg)
    {
        if (string.IsNullOrWhiteSpace(leg.IncomeCode))
        {
            return leg.Leg != SettlementLeg.Net
                ? "Dalrofen needs FeeIncomeCode: the income code whose bank is the commission expense account"
                : "Dalrofen needs NetIncomeCode: the income code whose bank receives the net transfer";
        }

        if (string.IsNullOrWhiteSpace(leg.CreditAccount))
        {
            return "Dalrofen needs ClearingGl: the GL allocation the settlement credits";
        }

        // The negated test rejects both zero and negative amounts.
        return !(leg.Amount > 0)
            ? $"The {leg.Leg} leg has no positive amount"
            : null;
    }

    /// <summary>
    /// A description longer than 40 characters keeps its first 40; a 50-character description loses
    /// its last 10.
    /// </summary>
    private static string Truncate(string value)
        => value.Length > MaxDescriptionLength ? value[..MaxDescriptionLength] : value;

    private const int MaxDescriptionLength = 40;
}
