/*
 * Exercises the secure connection-string store against a per-test file. A value is saved
 * protected, then read back through the store and through the configuration provider, then
 * deleted; an entry that cannot be decrypted or a file that is not JSON degrades to absent or
 * empty instead of failing.
 */
using Microsoft.Extensions.Configuration;
using Telvonex.Soltevik.SecureConfig;

namespace Foundation.Tests;

public sealed class SecureConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("secure-config").FullName;

    /// <summary>
    /// xUnit creates a new instance for each test, so pointing the static _testStorePath here gives
    /// every test its own empty store, which Dispose deletes.
    /// </summary>
    public SecureConfigTests() => SecureConfigStore._testStorePath = Path.Combine(_dir, "secure-config.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SavedValueIsStoredProtectedAndReadsBackThroughStoreAndProvider()
    {
        SecureConfigStore.SetConnectionString("Billing", "Server=db;Password=s3cret");

        Assert.DoesNotContain("s3cret", File.ReadAllText(SecureConfigStore.StorePath));
        Assert.Equal("Server=db;Password=s3cret", SecureConfigStore.GetConnectionString("Billing"));
        var config = new ConfigurationBuilder().AddSecureConfigStore().Build();
        Assert.Equal("Server=db;Password=s3cret", config["Soltevik:ConnectionStrings:Billing"]);

        SecureConfigStore.DeleteConnectionString("Billing");
        Assert.Null(SecureConfigStore.GetConnectionString("Billing"));
    }

    [Fact]
    public void UndecryptableEntryReadsAsAbsentAndCorruptFileAsEmpty()
    {
        SecureConfigStore.SetConnectionString("Good", "ok");
        // Inserts a Foreign entry at the opening brace, whose base64 content was not produced by
        // the store's own protection.
        var raw = File.ReadAllText(SecureConfigStore.StorePath).Replace("{", "{\"Foreign\":\"" + Convert.ToBase64String(new byte[40]) + "\",");
        File.WriteAllText(SecureConfigStore.StorePath, raw);

        Assert.Null(SecureConfigStore.GetConnectionString("Foreign"));
        // Good still reads back; the Foreign entry is left out instead of failing the whole read.
        Assert.Equal(["Good"], SecureConfigStore.GetAllConnectionStrings().Keys);

        File.WriteAllText(SecureConfigStore.StorePath, "{ not json");
        Assert.Empty(SecureConfigStore.GetAllConnectionStrings());
    }
}
