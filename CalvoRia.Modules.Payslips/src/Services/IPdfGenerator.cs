/*
 * Renders payslip JSON into PDF bytes for use as an attachment.
 */
namespace CalvoRia.Modules.Payslips.Services;

public interface IPdfGenerator
{
    byte[] GeneratePayslipPdf(string payslipDataJson);
}
