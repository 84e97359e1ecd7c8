/*
 * Sends each outgoing HTTP request through a Polly wrap that places the injected retry policy
 * outside the circuit-breaker policy. Every attempt, including each retry, therefore passes
 * through the breaker before it reaches the inner handler.
 */
using Polly;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Diagnostics;

namespace Telvonex.FDMS.Handlers;

internal class PollyDelegatingHandler : DelegatingHandler
{
    private readonly IAsyncPolicy<HttpResponseMessage> _retryPolicy;
    private readonly IAsyncPolicy<HttpResponseMessage> _circuitBreakerPolicy;

    public PollyDelegatingHandler(
        IAsyncPolicy<HttpResponseMessage> retryPolicy,
        IAsyncPolicy<HttpResponseMessage> circuitBreakerPolicy)
    {
        _retryPolicy = retryPolicy;
        _circuitBreakerPolicy = circuitBreakerPolicy;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The wrap is rebuilt on every call, but the two policy instances are fields, so breaker
        // state persists across requests.
        var policyWrap = Policy.WrapAsync(_retryPolicy, _circuitBreakerPolicy);

        return await policyWrap.ExecuteAsync(async ct =>
        {
            return await base.SendAsync(request, ct);
        }, cancellationToken);
    }
}
