using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Services.ConfigurationDoctor;
using Microsoft.Data.Sqlite;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// Service interface for configuration doctor operations.
/// </summary>
public interface IConfigurationDoctorService
{
    /// <summary>
    /// Gets a comprehensive health report of all configuration values.
    /// </summary>
    Task<ConfigurationDoctorReport> GetReportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an unknown configuration key from the database.
    /// </summary>
    Task<(bool Success, string Message)> DeleteUnknownKeyAsync(string key, CancellationToken cancellationToken = default);
}
