/*
 * Checks that HangfireStorageMaintenance.EnsureHealthy takes a file that is not a valid SQLite
 * database and moves it aside under a corrupt- suffix, leaving the original path empty.
 */
using CalvoRia.WebApp.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;

namespace WebApp.Tests;

public sealed class HangfireStorageMaintenanceTests
{
    [Fact]
    public void A_corrupt_hangfire_database_is_moved_aside_before_the_storage_opens_it()
    {
        var dir = Directory.CreateTempSubdirectory("calvoria-hangfire-").FullName;
        var db = Path.Combine(dir, "hangfire.db");
        File.WriteAllText(db, "this is not an SQLite database");

        HangfireStorageMaintenance.EnsureHealthy(db, NullLogger.Instance);

        Assert.False(File.Exists(db));
        // The part after corrupt- varies, so the check matches only the prefix and requires
        // exactly one such file.
        Assert.Single(Directory.GetFiles(dir, "hangfire.db.corrupt-*"));
        Directory.Delete(dir, recursive: true);
    }
}
