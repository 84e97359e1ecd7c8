using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Errors;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// Holds the provider when a unary call fails with the schema-behind contract
/// error, and throws the hold in place of the RPC error.
/// </summary>
internal sealed class DalrofenSchemaBehindInterceptor(IErpProviderHold hold) : Interceptor
{
    /// <summary>
    /// Wraps only the response task; headers, status, trailers and dispose pass through to the
    /// underlying call unchanged.
    /// </summary>
    public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
        TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context,
        AsyncUnaryCallContinuation<TRequest, TResponse> continuation)
    {
        var call = continuation(request, context);

        return new AsyncUnaryCall<TResponse>(
            Guard(call.ResponseAsync),
            call.ResponseHeadersAsync,
            call.GetStatus,
            call.GetTrailers,
            call.Dispose);
    }

    private async Task<TResponse> Guard<TResponse>(Task<TResponse> response)
    {
        try
        {
            // The await must sit inside the try, or a faulted response would reach the caller as a
            // plain RpcException.
            return await response;
        }
        catch (Grpc.Core.RpcException ex) when (
            DalrofenSchemaBehind.TryRead(ex) is { } behind)
        {
            throw Held(behind, ex);
        }
    }

    private CalvoRia.SharedKernel.Errors.ErpProviderHeldException Held(
        (string Message, string Command) behind,
        Grpc.Core.RpcException ex)
    {
        // The hold is recorded before the exception is built, so hold.Current is set when it is
        // read.
        hold.Hold(DalrofenSchemaBehind.Provider, behind.Message, behind.Command);
        return new CalvoRia.SharedKernel.Errors.ErpProviderHeldException(hold.Current!, ex);
    }
}

/// <summary>
/// Reads the schema-behind contract error from a failed call.
/// </summary>
internal static class DalrofenSchemaBehind
{
    public const string Provider = "Dalrofen";

    /// <summary>
    /// Trailer that makes this a plugin contract error rather than a connection
    /// or host error.
    /// </summary>
    private const string ReasonTrailer = "error-reason";

    /// <summary>
    /// Compared ordinally, so the reason must match exactly, including case.
    /// </summary>
    private const string SchemaBehindReason = "schema-behind";
    private const string CommandTrailer = "schema-command";

    /// <summary>
    /// The hold reason and the command it names, or null if this exception is
    /// not the schema-behind contract error.
    /// </summary>
    public static (string Message, string Command)? TryRead(RpcException ex)
    {
        // Only FailedPrecondition can be the schema-behind error, so other statuses return null
        // without reading trailers.
        if (ex.StatusCode != StatusCode.FailedPrecondition)
        {
            return null;
        }

        if (!string.Equals(ex.Trailers.GetValue(ReasonTrailer), SchemaBehindReason, StringComparison.Ordinal))
        {
            return null;
        }

        // The command trailer may be absent, in which case Command is null.
        return (ex.Status.Detail, ex.Trailers.GetValue(CommandTrailer));
    }

    /// <summary>
    /// Records the schema-behind hold and throws it with the reason and the
    /// named command attached, if this exception is the schema-behind contract
    /// error. A no-op otherwise.
    /// </summary>
    public static void ThrowIfHeld(RpcException ex, IErpProviderHold hold)
    {
        // Same test as the interceptor, for callers that catch the RpcException themselves.
        if (TryRead(ex) is not { } behind)
        {
            return;
        }

        hold.Hold(Provider, behind.Message, behind.Command);
        throw new ErpProviderHeldException(hold.Current!, ex);
    }
}
