using CalvoRia.SharedKernel.Configuration;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.WebApp.Infrastructure;

/// <summary>
/// Keeps <see cref="HostFilteringOptions"/>'s loopback allowance from being silently cancelled.
/// </summary>
/// <remarks>
/// <para>
/// The allow list is rewritten after all configuration sources have been applied, so whatever
/// <c>AllowedHosts</c> value was configured, the loopback names are still accepted.
/// </para>
/// <para>
/// A missing <c>AllowedHosts</c> or one containing the wildcard is treated as permissive and
/// replaced: it collapses to <c>localhost;127.0.0.1;[::1]</c> for the default binding, or to a
/// bare <c>*</c> when <c>AdminUiAllowRemote</c> is true. Any other list is kept and the loopback
/// names are added to it.
/// </para>
/// </remarks>
public static class LoopbackHostFiltering
{
    /// <summary>The configuration key <see cref="HostFilteringOptions"/> binds its allow list from.</summary>
    public const string AllowedHostsKey = nameof(HostFilteringOptions.AllowedHosts);

    /// <summary>
    /// The hosts that always name this machine. Deliberately no <c>"::1"</c> entry:
    /// ASP.NET Core strips the port before it compares, and <c>::1</c> (two colons) never matches.
    /// <c>[::1]</c> is the literal the configuration layer emits and matches it on its own.
    /// </summary>
    public static readonly IReadOnlyList<string> LoopbackHosts = ["localhost", "127.0.0.1", "[::1]"];

    private const string Wildcard = "*";

    /// <summary>
    /// The raw, trimmed <c>AllowedHosts</c> value, exactly as it came out of configuration.
    /// An empty sequence means the key was not supplied.
    /// </summary>
    public static IReadOnlyList<string> Configured(IConfiguration configuration) =>
        (configuration[AllowedHostsKey] ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The list the host must actually receive.
    /// </summary>
    /// <param name="configured">The value <see cref="Configured"/> returned.</param>
    /// <param name="allowRemote">The resolved <c>AdminUiAllowRemote</c> switch.</param>
    /// <returns>
    /// For an empty or wildcard list, the loopback hosts, or a bare <c>*</c> when remote access is
    /// allowed. Otherwise the configured list plus the loopback hosts, so a reverse proxy answering
    /// for its own host name still reaches the UI on this machine.
    /// </returns>
    public static IReadOnlyList<string> Effective(IReadOnlyList<string> configured, bool allowRemote)
    {
        // A wildcard anywhere makes the whole list permissive, so "sync.example;*" drops the named
        // host and becomes loopback-only, or a bare "*" when remote access is allowed.
        if (IsPermissive(configured))
            return allowRemote ? [Wildcard] : LoopbackHosts;

        return [.. configured.Concat(LoopbackHosts).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Rewrites the allow list after the command line and the environment have both been applied.
    /// </summary>
    public static IServiceCollection AddLoopbackHostFiltering(this IServiceCollection services)
    {
        // PostConfigure runs after every Configure step, including the host's own binding of
        // AllowedHosts, so this rewrite wins whichever configuration source supplied the value.
        services.AddOptions<HostFilteringOptions>().PostConfigure<IConfiguration>((options, configuration) =>
        {
            IReadOnlyList<string> effective =
                Effective(Configured(configuration), AllowRemote(configuration));

            // The spread builds a new list, so the options never hold the shared static
            // LoopbackHosts instance.
            options.AllowedHosts = [.. effective];
        });

        return services;
    }

    /// <summary>
    /// Writes a warning when the configured list stayed permissive, so the operator sees in the
    /// log why reverse-proxy traffic for a named host was refused. Silent otherwise.
    /// </summary>
    public static WebApplication LogHostFilteringPosture(this WebApplication app)
    {
        // This reads the raw configuration, not the rewritten options, because after the rewrite
        // the options never look permissive.
        IReadOnlyList<string> configured = Configured(app.Configuration);
        if (!IsPermissive(configured))
            return app;

        string remote = SecurityConfigurationKeys.GetFullKey("AdminUiAllowRemote");
        string loopback = string.Join(';', LoopbackHosts);

        if (AllowRemote(app.Configuration))
        {
            // Message templates bind arguments by position, so the repeated {Loopback} placeholder
            // needs its value passed twice, in template order.
            app.Logger.LogWarning(
                "AllowedHosts is {Configured} and {RemoteKey} is true, so requests naming any host are accepted. " +
                "Set AllowedHosts to the reverse proxy's host name plus {Loopback} (e.g. \"sync.intranet.example;{Loopback}\") in appsettings.Production.json.",
                configured.Count == 0 ? "(not set)" : Wildcard, remote, loopback, loopback);
        }
        else
        {
            // The argument order follows the placeholders in this template, which differs from the
            // remote branch.
            app.Logger.LogWarning(
                "AllowedHosts is {Configured}; enforcing {Loopback} because {RemoteKey} is false. " +
                "A request naming any other host is refused with 400. Set AllowedHosts to \"{Loopback}\" in appsettings.Production.json to silence this.",
                configured.Count == 0 ? "(not set)" : Wildcard, loopback, remote, loopback);
        }

        return app;
    }

    /// <summary>
    /// An empty list covers a missing key and a value made only of separators or whitespace.
    /// </summary>
    private static bool IsPermissive(IReadOnlyList<string> configured) =>
        configured.Count == 0 || configured.Contains(Wildcard, StringComparer.Ordinal);

    /// <summary>
    /// A missing key reads as false, so the default is loopback-only.
    /// </summary>
    private static bool AllowRemote(IConfiguration configuration) =>
        configuration.GetValue<bool>(SecurityConfigurationKeys.GetFullKey("AdminUiAllowRemote"));
}
