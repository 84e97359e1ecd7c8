/*
 * Stands in as an IEmailService that never sends anything and always reports that payslip email
 * distribution is not configured.
 */
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;

namespace CalvoRia.Modules.Payslips.Services;

internal sealed class UnavailableEmailService : IEmailService
{
    /// <summary>
    /// All inputs are ignored, and a completed task holding a failure error is returned without
    /// throwing.
    /// </summary>
    public Task<ErrorOr<Success>> SendPayslipEmailAsync(
        string toEmail,
        byte[] pdfAttachment,
        string employeeName,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<Success>>(Error.Failure(
            "PayslipDistribution.NotConfigured",
            "Payslip email distribution is not configured."));
}
