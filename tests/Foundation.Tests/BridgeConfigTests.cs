/*
 * Checks how the bridge configuration is located, bound and validated, how a service command line
 * is cut down to its executable path, how DPAPI-wrapped secrets round-trip, and how the legacy
 * AutoAllocate flag maps to a matching mode.
 */
using Microsoft.Extensions.Configuration;
using Telvonex.SagePastel.Bridge.ConfigTool.Wizard;
using Telvonex.SagePastel.Bridge.Host.Hosting;

namespace Foundation.Tests;

public class BridgeConfigTests
{
    [Fact]
    public void LocatesAndLoadsAWrittenConfigFile()
    {
        var dir = Directory.CreateTempSubdirectory("bridge").FullName;
        var file = Path.Combine(dir, "bridge-config.json");
        // The Listen section and the home currency are complete, so Validate below should raise no
        // issue about either.
        File.WriteAllText(file, """
            { "Listen": { "Url": "http://127.0.0.1:5701/", "SharedSecret": "s" },
              "Pastel": { "SqlServer": "sql", "CompanyDatabase": "Co", "CurrencyMode": "SingleCurrency",
                          "HomeCurrencyCode": "USD", "ClearingGlAccountCode": "8400" } }
            """);

        // A path passed explicitly is reported with the command-line source text, and Exists is
        // true because the file was just written.
        var location = BridgeConfigLocator.Resolve(file);
        Assert.True(location.Exists);
        Assert.Equal("given on the command line", location.Source);

        var config = new BridgeConfig();
        // Binding goes through the standard JSON provider, so the string "SingleCurrency" has to
        // parse into CurrencyMode by name.
        new ConfigurationBuilder().AddJsonFile(location.Path).Build().Bind(config);
        Assert.Equal(CurrencyMode.SingleCurrency, config.Pastel.CurrencyMode);
        Assert.Equal("Co", config.Pastel.CompanyDatabase);
        // Only Listen and HomeCurrencyCode issues are ruled out; Validate may still report fields
        // this minimal file leaves out.
        Assert.DoesNotContain(config.Validate(), issue => issue.StartsWith("Listen") || issue.StartsWith("Pastel.HomeCurrencyCode"));

        // Clearing the value after binding shows that Validate reads the object's current state,
        // not the file.
        config.Pastel.HomeCurrencyCode = "";
        Assert.Contains(config.Validate(), issue => issue.StartsWith("Pastel.HomeCurrencyCode"));
    }

    [Fact]
    public void NothingFoundPointsAtACandidateAndServicePathsDropArguments()
    {
        // With no path given, the locator still returns a candidate ending in bridge-config.json,
        // tagged "not found".
        var location = BridgeConfigLocator.Resolve(null);
        Assert.Equal("not found", location.Source);
        Assert.EndsWith("bridge-config.json", location.Path);

        // An unquoted command line ends the path at the first space; a quoted one keeps spaces
        // inside the quotes; an unclosed quote or no .exe gives null.
        Assert.Equal(@"C:\Bridge\svc.exe", BridgeConfigLocator.ExtractExePath(@"C:\Bridge\svc.exe -run"));
        Assert.Equal(@"C:\My Bridge\svc.exe", BridgeConfigLocator.ExtractExePath("\"C:\\My Bridge\\svc.exe\" -run"));
        Assert.Null(BridgeConfigLocator.ExtractExePath("\"unterminated"));
        Assert.Null(BridgeConfigLocator.ExtractExePath("no-exe-here"));
    }

    [Fact]
    public void SecretIsProtectedAndUnprotected()
    {
        // The wrapped form is recognised by IsWrapped, no longer contains the plain text, and
        // Decrypt reverses it on the same machine.
        var wrapped = DpapiSecret.Encrypt("bridge-secret");

        Assert.True(DpapiSecret.IsWrapped(wrapped));
        Assert.DoesNotContain("bridge-secret", wrapped);
        Assert.Equal("bridge-secret", DpapiSecret.Decrypt(wrapped));
        Assert.False(DpapiSecret.IsUnusablePlaceholder(wrapped));
        Assert.Equal("plain", DpapiSecret.Decrypt("plain"));
    }

    [Fact]
    public void PlaceholderOrForeignWrapIsUnusable()
    {
        // The literal placeholder and a wrap around bytes Encrypt did not produce both count as
        // unusable, and decrypting the latter throws instead of returning text.
        Assert.True(DpapiSecret.IsUnusablePlaceholder("<dpapi:BASE64_GATEWAY_PASSWORD>"));
        var foreign = "<dpapi:" + Convert.ToBase64String(new byte[48]) + ">";
        Assert.True(DpapiSecret.IsUnusablePlaceholder(foreign));
        Assert.Throws<DpapiSecretException>(() => DpapiSecret.Decrypt(foreign));
    }

    [Fact]
    public void MatchingModeResolvesFromLegacyFlagAndConflictIsReported()
    {
        var config = new BridgeConfig();
        // With neither setting touched the mode is Suggest; turning AutoAllocate off maps it to
        // None.
        Assert.Equal(MatchingMode.Suggest, config.Pastel.EffectiveMatchingMode);
        config.Pastel.AutoAllocate = false;
        Assert.Equal(MatchingMode.None, config.Pastel.EffectiveMatchingMode);

        // Setting MatchingMode explicitly while AutoAllocate is false is reported as a conflict.
        config.Pastel.MatchingMode = MatchingMode.Suggest;
        Assert.Contains(config.Validate(), issue => issue.StartsWith("Pastel.MatchingMode (is"));
    }
}
