/*
 * Holds the storage provider chosen by the caller. UseSqlite creates a SQLite provider from a
 * folder and file name, SetProvider accepts any provider, and each call replaces the last.
 */
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Storage;

namespace Telvonex.FDMS.Builders;

public sealed class StorageBuilder : IStorageBuilder
{
    internal IStorageProvider? Provider { get; private set; }

    public IStorageBuilder UseSqlite(string path, string fileName = "fdms.db")
    {
        Provider = new SqliteStorageProvider(path ?? throw new ArgumentNullException(nameof(path)),
                                             fileName ?? throw new ArgumentNullException(nameof(fileName)));
        return this;
    }

    public void SetProvider(IStorageProvider provider) =>
        Provider = provider ?? throw new ArgumentNullException(nameof(provider));
}
