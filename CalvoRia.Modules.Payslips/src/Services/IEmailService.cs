/*
 * Sends one employee's payslip PDF for a given year and month, and reports the outcome as ErrorOr.
 */
namespace CalvoRia.Modules.Payslips.Services;

using ErrorOr;

public interface IEmailService
{
    Task<ErrorOr<Success>> SendPayslipEmailAsync(
        string toEmail,
        byte[] pdfAttachment,
        string employeeName,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default);
}
