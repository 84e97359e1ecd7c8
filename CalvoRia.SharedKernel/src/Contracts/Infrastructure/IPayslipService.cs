using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Provides access to PayLite payslip data.
/// </summary>
public interface IPayslipService
{
    /// <summary>
    /// Gets the list of current employees (employee numbers) from the Employee table.
    /// </summary>
    Task<ErrorOr<List<string>>> GetEmployeeListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets full payslip data for a specific employee, year and month.
    /// Returns raw payslip fields for the given employee.
    /// </summary>
    Task<ErrorOr<PayslipResultDto>> GetPayslipAsync(string employeeNumber, int periodYear, int periodMonth, CancellationToken cancellationToken = default);
}
