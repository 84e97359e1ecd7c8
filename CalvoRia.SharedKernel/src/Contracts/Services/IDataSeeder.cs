namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// Interface for database seeders that populate initial data.
/// </summary>
public interface IDataSeeder
{
    /// <summary>
    /// Seeds data into the database.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task SeedAsync(CancellationToken cancellationToken = default);
}
