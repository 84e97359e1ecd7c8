using Microsoft.AspNetCore.WebUtilities;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// URL conventions for the integration pages. Kept in one place so a nav link, a redirect and a
/// health check that deep-links into settings all agree.
/// </summary>
public static class IntegrationRoutes
{
    public const string Hub = "/integrations";

    public static string Slug(IntegrationTab tab) => tab switch
    {
        IntegrationTab.Overview => "overview",
        IntegrationTab.Supports => "supports",
        IntegrationTab.DataFlows => "flows",
        IntegrationTab.Connection => "connection",
        IntegrationTab.Settings => "settings",
        IntegrationTab.Activity => "activity",
        _ => throw new ArgumentOutOfRangeException(nameof(tab), tab, null)
    };

    /// <summary>
    /// An unknown or null slug falls to the enum's default value rather than throwing.
    /// </summary>
    public static IntegrationTab ParseTab(string? slug) =>
        Enum.GetValues<IntegrationTab>().FirstOrDefault(t => string.Equals(Slug(t), slug, StringComparison.OrdinalIgnoreCase));

    public static string Detail(string id) => $"{Hub}/{id}";

    public static string Detail(string id, IntegrationTab tab) =>
        tab == IntegrationTab.Overview ? Detail(id) : $"{Detail(id)}?tab={Slug(tab)}";

    /// <summary>
    /// The settings tab of an integration, optionally with a setting key to focus on.
    /// </summary>
    public static string Settings(string id, string? focusKey = null) =>
        string.IsNullOrEmpty(focusKey)
            ? Detail(id, IntegrationTab.Settings)
            : QueryHelpers.AddQueryString(Detail(id, IntegrationTab.Settings), "focus", focusKey);

    /// <summary>The synthetic link into whichever ERP is actually running.</summary>
    public static string ActiveErp(IntegrationTab tab = IntegrationTab.Overview) => Detail("erp", tab);

    /// <summary>
    /// The integration page a legacy admin URL now lives on, with any query carried over,
    /// or <c>null</c> for a page that still stands on its own.
    /// </summary>
    public static string? RedirectFor(string relativeUrl)
    {
        // A null URL becomes empty and so maps to "/", which is not a legacy page.
        var url = relativeUrl ?? string.Empty;
        var cut = url.IndexOf('?');

        // Leading and trailing slashes and any fragment are dropped, so "configuration/fdms/" and
        // "/configuration/fdms#x" both find "/configuration/fdms".
        var path = "/" + (cut >= 0 ? url[..cut] : url).Split('#')[0].Trim('/');

        if (!LegacyPages.TryGetValue(path, out var target))
            return null;

        // Overview yields the bare detail path, for example "/integrations/zimra-fdms"; other tabs
        // add "?tab=...".
        var destination = Detail(target.Id, target.Tab);

        if (cut < 0)
            return destination;

        // ParseQuery accepts the leading "?"; the fragment is cut off first so it does not stick
        // to the last value.
        var query = QueryHelpers.ParseQuery(url[cut..].Split('#')[0]);

        foreach (var (key, values) in query)
        {
            // The destination already names its own tab.
            if (string.Equals(key, "tab", StringComparison.OrdinalIgnoreCase))
                continue;

            // A key may carry several values; each one is kept.
            foreach (string? value in values)
                destination = QueryHelpers.AddQueryString(destination, key, value ?? string.Empty);
        }

        return destination;
    }

    /// <summary>
    /// The page each absorbed legacy URL now lands on, keyed by path.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Id, IntegrationTab Tab)> LegacyPages { get; } =
        new Dictionary<string, (string, IntegrationTab)>(StringComparer.OrdinalIgnoreCase)
        {
            // Several legacy paths may share one destination, and "erp" targets the active-ERP
            // alias rather than a fixed connector.
            ["/configuration/soltevik"]        = ("soltevik",      IntegrationTab.Settings),
            ["/configuration/fdms"]          = ("zimra-fdms",  IntegrationTab.Settings),
            ["/configuration/erp"]           = ("erp",         IntegrationTab.Settings),
            ["/configuration/sage-bridge"]   = ("sage-pastel", IntegrationTab.Connection),
            ["/configuration/e-invoicing"]   = ("e-invoicing", IntegrationTab.Connection),
            ["/configuration/distribution"]  = ("soltevik",      IntegrationTab.Settings),
            ["/fiscal/device"]               = ("zimra-fdms",  IntegrationTab.Overview)
        };
}
