using System.Net;
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.WebApp.Infrastructure;

/// <summary>
/// Refuses requests from other machines with 403 unless Security:AdminUiAllowRemote is true.
/// A request without a remote address (in-process) counts as local.
/// </summary>
public static class LoopbackOnlyGate
{
    public static WebApplication UseLoopbackOnlyUnlessAllowed(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            var remote = context.Connection.RemoteIpAddress;
            // A missing address (an in-process request), a loopback address, or a request to the
            // machine's own address counts as local. Only other callers are checked against the
            // setting.
            if (remote is null || IPAddress.IsLoopback(remote) || remote.Equals(context.Connection.LocalIpAddress)
                || app.Configuration.GetValue<bool>(SecurityConfigurationKeys.GetFullKey(SecurityConfigurationKeys.AdminUiAllowRemote)))
            {
                await next(context);
                return;
            }

            app.Logger.LogWarning("Refused {Method} {Path} from remote address {Remote}", context.Request.Method, context.Request.Path, remote);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsync("Remote access to the CalvoRia admin UI is disabled (Security:AdminUiAllowRemote).");
        });
        return app;
    }
}
