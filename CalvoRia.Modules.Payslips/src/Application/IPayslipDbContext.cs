/*
 * Exposes the payslip workflow and history tables plus a save call for the module's data access.
 */
namespace CalvoRia.Modules.Payslips.Application;

using CalvoRia.Modules.Payslips.Domain;

using Microsoft.EntityFrameworkCore;

public interface IPayslipDbContext
{
    DbSet<PayslipWorkflow> PayslipWorkflows { get; }
    DbSet<PayslipWorkflowHistory> PayslipWorkflowHistories { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
