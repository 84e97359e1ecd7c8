/*
 * Chainable storage setup that picks a SQLite file, named fdms.db by default.
 */
namespace Telvonex.FDMS.Contracts.Builders
{
    public interface IStorageBuilder
    {
        IStorageBuilder UseSqlite(string path, string fileName = "fdms.db");
    }
}
