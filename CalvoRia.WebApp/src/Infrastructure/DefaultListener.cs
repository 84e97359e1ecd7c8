using CalvoRia.SharedKernel.Configuration;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace CalvoRia.WebApp.Infrastructure;

/// <summary>
/// The listener used when no Kestrel:Endpoints section is configured: loopback only, or every
/// interface when Security:AdminUiAllowRemote is true. URLs given with --urls / ASPNETCORE_URLS win.
/// </summary>
public static class DefaultListener
{
    public static void Listen(KestrelServerOptions options, IConfiguration configuration, int port)
    {
        if (!string.IsNullOrWhiteSpace(configuration[WebHostDefaults.ServerUrlsKey]))
            return;

        if (configuration.GetValue<bool>(SecurityConfigurationKeys.GetFullKey(SecurityConfigurationKeys.AdminUiAllowRemote)))
            options.ListenAnyIP(port);
        else
            options.ListenLocalhost(port);
    }
}
