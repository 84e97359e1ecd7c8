using System.Net.Http;
using Telvonex.Dalrofen.GrpcService.Receipting;
using Microsoft.Extensions.Http.Resilience;
using Polly;

namespace CalvoRia.ErpPlugin.Dalrofen;

/// <summary>
/// The retry gate for Dalrofen Receipting HTTP/2 calls. Retries are safe only for a
/// read, so the receipt-posting RPC is never retried — a possibly-landed receipt is
/// never re-posted.
/// </summary>
internal static class ReceiptingRetryPolicy
{
    // Receipting calls use service-qualified method paths, so read detection
    // matches the Get* prefix of the segment after the service path. Keyed off
    // the generated service descriptor, not a hand-typed literal.
    private static readonly string ServicePathPrefix = "/" + ReceiptingService.Descriptor.FullName + "/";

    private const string ReadMethodPrefix = "Get";

    /// <summary>
    /// Whether <paramref name="request"/> is a retry-safe read, judged by the method
    /// segment of its request path. A request with no resolvable path, or one outside
    /// the Receipting service, is left to the standard decider.
    /// </summary>
    public static bool IsRetrySafe(HttpRequestMessage? request)
    {
        var path = request?.RequestUri?.AbsolutePath;
        if (path is null || !path.StartsWith(ServicePathPrefix, StringComparison.Ordinal))
        {
            // True does not force a retry. It only hands the outcome to the standard decider.
            return true;
        }

        // The match is on the segment after the service path and is case-sensitive.
        // "<service>/GetReceipt" is retry-safe, but "<service>/getReceipt" or any non-Get method
        // is not.
        return path.AsSpan(ServicePathPrefix.Length).StartsWith(
            ReadMethodPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Wraps the options' standard retry decider so retries are permitted only for a
    /// read. Applied to the standard resilience handler's retry options at DI setup:
    /// the standard outage set still applies, but never for a non-read Receipting
    /// request.
    /// </summary>
    public static void ApplyTo(HttpRetryStrategyOptions retry)
    {
        // Captured before reassignment. If the lambda read retry.ShouldHandle, it would call
        // itself.
        var standardShouldHandle = retry.ShouldHandle;
        // For a non-read Receipting call, False stops every retry, even for outcomes the standard
        // set would retry.
        retry.ShouldHandle = args => IsRetrySafe(args.Context.GetRequestMessage())
            ? standardShouldHandle(args)
            : PredicateResult.False();
    }
}
