using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.Extensions.Options;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// gRPC client interceptor that attaches the Dalrofen shared secret to every outgoing
/// call as the <c>x-api-key</c> metadata header. The value is read from
/// <see cref="DalrofenConfig.ApiKey"/> via <see cref="IOptionsMonitor{TOptions}"/>, so
/// the current configured key is resolved per call.
/// </summary>
/// <remarks>
/// No-op when the configured key is empty — the header is simply not added.
/// </remarks>
internal sealed class DalrofenApiKeyInterceptor(IOptionsMonitor<DalrofenConfig> config)
    : Interceptor
{
    /// <summary>The gRPC metadata header carrying the shared secret.</summary>
    public const string Header = "x-api-key";

    /// <summary>
    /// Applies the API-key header to an asynchronous unary call. Interceptor override.
    /// </summary>
    /// <typeparam name="TRequest">gRPC request message type.</typeparam>
    /// <typeparam name="TResponse">gRPC response message type.</typeparam>
    /// <param name="request">The outgoing request message.</param>
    /// <param name="context">The client interceptor context.</param>
    /// <param name="continuation">The downstream invocation continuation.</param>
    public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
        TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context,
        AsyncUnaryCallContinuation<TRequest, TResponse> continuation) =>
        continuation(request, WithKey(context));

    /// <summary>
    /// Applies the API-key header to a blocking call. Interceptor override.
    /// </summary>
    /// <typeparam name="TRequest">gRPC request message type.</typeparam>
    /// <typeparam name="TResponse">gRPC response message type.</typeparam>
    /// <param name="request">The outgoing request message.</param>
    /// <param name="context">The client interceptor context.</param>
    /// <param name="continuation">The downstream invocation continuation.</param>
    public override TResponse BlockingUnaryCall<TRequest, TResponse>(
        TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context,
        BlockingUnaryCallContinuation<TRequest, TResponse> continuation) =>
        continuation(request, WithKey(context));

    /// <summary>
    /// Applies the API-key header to a server-streaming call. Interceptor override.
    /// </summary>
    public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(
        TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context,
        AsyncServerStreamingCallContinuation<TRequest, TResponse> continuation) =>
        continuation(request, WithKey(context));

    /// <summary>
    /// Applies the API-key header to a client-streaming call. Interceptor override.
    /// </summary>
    public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(
        ClientInterceptorContext<TRequest, TResponse> context,
        AsyncClientStreamingCallContinuation<TRequest, TResponse> continuation) =>
        continuation(WithKey(context));

    /// <summary>
    /// Applies the API-key header to a duplex-streaming call. Interceptor override.
    /// </summary>
    public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(
        ClientInterceptorContext<TRequest, TResponse> context,
        AsyncDuplexStreamingCallContinuation<TRequest, TResponse> continuation) =>
        continuation(WithKey(context));

    /// <summary>
    /// Returns a copy of <paramref name="context"/> whose call options carry the
    /// <c>x-api-key</c> header, preserving any headers already present. Returns the
    /// original context unchanged when no key is configured.
    /// </summary>
    private ClientInterceptorContext<TRequest, TResponse> WithKey<TRequest, TResponse>(
        ClientInterceptorContext<TRequest, TResponse> context)
        where TRequest : class
        where TResponse : class
    {
        // CurrentValue is read on every call, so a reloaded key takes effect on the next call
        // without rebuilding the client.
        var apiKey = config.CurrentValue.ApiKey;
        // A whitespace-only key counts as no key, so the header is never sent with a blank value.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return context;
        }

        // When the caller set no headers, a fresh collection is created so there is something to
        // add the key to.
        var headers = context.Options.Headers ?? new Metadata();
        // An x-api-key already present, for example one set by the caller, is kept and not
        // overwritten. This also stops the header from appearing twice when the same options pass
        // through again.
        if (headers.Get(Header) is null)
        {
            // Surrounding whitespace from configuration is stripped, so " abc " is sent as "abc".
            headers.Add(Header, apiKey.Trim());
        }

        // The context and its call options cannot be changed in place, so a new context is built.
        // It keeps the original method and host and swaps only the headers.
        return new ClientInterceptorContext<TRequest, TResponse>(
            context.Method, context.Host, context.Options.WithHeaders(headers));
    }
}
