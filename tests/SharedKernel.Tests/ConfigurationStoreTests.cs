/*
 * Checks the JSON configuration store and the configuration repository against a real file in a
 * temporary folder. Secrets written with sensitive set go to disk in protected form and read back
 * plain, both through the store and through the configuration provider that reads the same file. A
 * half-written file makes the next write fail and is left untouched. The repository keeps values
 * in the file and records an audit trail in a SQLite database next to it, redacting keys that are
 * defined as secret.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.DependencyInjection;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;

namespace SharedKernel.Tests;

public sealed class ConfigurationStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kernel-config-").FullName;
    private string ConfigPath => Path.Combine(_dir, "config.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Secrets_are_written_protected_and_read_back_plain_through_the_configuration_provider()
    {
        var store = new JsonConfigService(ConfigPath, NullLogger<JsonConfigService>.Instance);
        await store.SetAsync("Soltevik:ClientSecret", "s3cr3t-value", sensitive: true);
        await store.SetAsync("Soltevik:ApiUrl", "http://127.0.0.1:5901/");

        var file = await File.ReadAllTextAsync(ConfigPath);
        Assert.DoesNotContain("s3cr3t-value", file);
        // GetAllRawAsync shows the stored form with the "<dpapi:" prefix, while GetAsync returns
        // the decrypted value.
        Assert.StartsWith("<dpapi:", (await store.GetAllRawAsync())["Soltevik:ClientSecret"]);
        Assert.Equal("s3cr3t-value", await store.GetAsync("Soltevik:ClientSecret"));
        Assert.Equal("http://127.0.0.1:5901/", await store.GetAsync("Soltevik:ApiUrl"));

        // A second reader of the same file: the configuration source unprotects values itself.
        // Polling is off, so nothing watches the file.
        var configuration = new ConfigurationBuilder().AddJsonDpapiConfiguration(ConfigPath, enablePolling: false).Build();
        Assert.Equal("s3cr3t-value", configuration["Soltevik:ClientSecret"]);
        Assert.Equal("http://127.0.0.1:5901/", configuration["Soltevik:ApiUrl"]);

        await store.DeleteAsync("Soltevik:ApiUrl");
        Assert.Null(await store.GetAsync("Soltevik:ApiUrl"));

        // A file caught half-written is left as it is, not replaced by one holding only the new key.
        var half = file[..(file.Length / 2)];
        await File.WriteAllTextAsync(ConfigPath, half);
        // Parsing the truncated JSON throws, and the write is abandoned before anything is saved.
        await Assert.ThrowsAnyAsync<JsonException>(() => store.SetAsync("Soltevik:ApiUrl", "http://127.0.0.1:5902/"));
        Assert.Equal(half, await File.ReadAllTextAsync(ConfigPath));
    }

    [Fact]
    public async Task Configuration_repository_writes_values_to_the_file_and_an_audit_trail_to_sqlite()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IJsonConfigService>(new JsonConfigService(ConfigPath, NullLogger<JsonConfigService>.Instance));
        // The audit services are given the test folder, which is where configuration_audit.db is
        // expected to appear.
        services.AddConfigurationServices().AddConfigurationAuditServices(_dir);
        await using var sp = services.BuildServiceProvider();
        var repository = sp.GetRequiredService<IConfigurationRepository>();

        // The key is defined as secret before any value is set. That is why the audit shows
        // "[redacted]" and the file never holds "second" in plain text.
        await repository.UpsertDefinitionAsync(new ConfigurationDefinition { Key = "Erp:ApiKey", IsSecret = true });
        await repository.UpsertSettingAsync(new ConfigurationSetting { Id = "Erp:ApiKey", Value = "first" });
        await repository.UpsertSettingAsync(new ConfigurationSetting { Id = "Erp:ApiKey", Value = "second" });
        await repository.UpsertSettingAsync(new ConfigurationSetting { Id = "Erp:Url", Value = "http://127.0.0.1:5902" });

        Assert.True(File.Exists(Path.Combine(_dir, "configuration_audit.db")));
        var history = await repository.GetAuditHistoryAsync("Erp:ApiKey");
        // Two upserts of the same key give exactly two entries: a Create for the first and an
        // Update for the second.
        Assert.Equal(2, history.Count);
        Assert.Contains(history, h => h.Action == ConfigurationAuditAction.Create);
        Assert.Contains(history, h => h.Action == ConfigurationAuditAction.Update);
        Assert.All(history, h => Assert.Equal("[redacted]", h.NewValue));
        Assert.Equal("http://127.0.0.1:5902", Assert.Single(await repository.GetAuditHistoryAsync("Erp:Url")).NewValue);
        Assert.DoesNotContain("second", await File.ReadAllTextAsync(ConfigPath));
        // The repository still returns the plain value through the protected file.
        Assert.Equal("second", (await repository.GetSettingAsync("Erp:ApiKey"))!.Value);
    }
}
