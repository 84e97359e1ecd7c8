/*
 * Turns a JSON-serialised payslip into an A4 PDF byte array with QuestPDF. The JSON is
 * deserialised case-insensitively into a PayslipResultDto. The needed fields are copied into
 * locals, and only lines with ReconType 1 or 2 are kept. These feed one page with a header, an
 * employee details block, a line-item table, a totals block and a fixed footer. Blank input raises
 * ArgumentException directly, while parse and rendering failures are logged and rethrown wrapped
 * in InvalidOperationException.
 */
using System;
using System.Linq;
using System.Text.Json;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace CalvoRia.Modules.Payslips.Services;

/// <summary>
/// Generates payslip PDFs using QuestPDF.
/// </summary>
public class PdfGenerator : IPdfGenerator
{
    /// <summary>
    /// Used only by the catch blocks to log a failure before it is wrapped and rethrown.
    /// </summary>
    private readonly ILogger<PdfGenerator> _logger;

    public PdfGenerator(ILogger<PdfGenerator> logger) => _logger = logger;

    public byte[] GeneratePayslipPdf(string payslipDataJson)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(payslipDataJson))
            {
                throw new ArgumentException("Payslip data JSON is null or empty", nameof(payslipDataJson));
            }

            // If the JSON is the literal null, the resulting InvalidOperationException is caught
            // by the general handler below, logged, and wrapped again as "Failed to generate
            // payslip PDF".
            var payslip = JsonSerializer.Deserialize<PayslipResultDto>(
                payslipDataJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("Payslip data JSON did not contain a payslip");

            var employeeName = payslip.EmployeeName;
            var employeeCode = payslip.EmployeeCode;
            var department   = payslip.Department;
            var periodYear   = payslip.PeriodYear;
            var periodMonth  = payslip.PeriodMonth;
            var bankName     = payslip.BankName;
            var netPay       = payslip.NetPay;
            // Lines whose ReconType is anything other than 1 or 2 are dropped from the table, and
            // the third tuple element flags ReconType 2 so that its amount is drawn in red.
            var lineItems    = payslip.Lines
                .Where(line => line.ReconType is 1 or 2)
                .Select(line => (line.Description, line.Amount, line.ReconType == 2))
                .ToList();

            // The label is built only for a positive year and a month from 1 to 12, so a month of
            // 0 or 13, or a year of 0, prints "Unknown Period" and avoids an out-of-range
            // DateTime. The month name follows the current culture.
            var monthName = periodYear > 0 && periodMonth is >= 1 and <= 12
                ? new DateTime(periodYear, periodMonth, 1).ToString("MMMM yyyy")
                : "Unknown Period";
            var periodLabel = $"Payslip for {monthName}";

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(40);
                    page.DefaultTextStyle(style => style.FontSize(10));

                    // Header
                    page.Header()
                        .Column(header =>
                        {
                            header.Item().Text("PAYSLIP").Bold().FontSize(20).AlignCenter();
                            header.Item().Text(periodLabel).FontSize(14).AlignCenter();
                            header.Item().PaddingBottom(10).LineHorizontal(1);
                        });

                    // Content
                    page.Content()
                        .Column(content =>
                        {
                            // Employee Details
                            content.Item().Row(row =>
                            {
                                row.RelativeItem().Column(details =>
                                {
                                    details.Item().Text("Employee: " + employeeName).Bold();
                                    details.Item().Text("Code: " + employeeCode);
                                    details.Item().Text("Department: " + department);
                                });

                                row.RelativeItem().Column(details =>
                                {
                                    details.Item().Text("Period: " + monthName).AlignRight();
                                    details.Item().Text("Bank: " + bankName).AlignRight();
                                });
                            });

                            content.Item().PaddingVertical(10).LineHorizontal(1);

                            // Line Items
                            content.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    // The 3:1 relative widths give the description three quarters
                                    // of the table width and the amount one quarter.
                                    cols.RelativeColumn(3);
                                    cols.RelativeColumn(1);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Text("Description").Bold();
                                    header.Cell().Text("Amount").Bold().AlignRight();
                                });

                                // Cells fill left to right, so each iteration adds exactly two
                                // cells to keep description and amount on the same row.
                                foreach (var (description, amount, isDeduction) in lineItems)
                                {
                                    table.Cell().Text(description);
                                    // N2 uses the current culture, so 1234.5 renders as 1,234.50
                                    // under an English culture.
                                    table.Cell().Text(amount.ToString("N2"))
                                        .AlignRight()
                                        .FontColor(isDeduction ? Colors.Red.Medium : Colors.Black);
                                }
                            });

                            content.Item().PaddingVertical(10).LineHorizontal(1);

                            // Totals
                            content.Item().AlignRight().Column(total =>
                            {
                                // Gross pay and total deductions are printed as supplied in the
                                // DTO and are not recomputed from the filtered lines above.
                                total.Item().Text($"Gross Pay: {payslip.GrossPay:N2}");
                                total.Item().Text($"Total Deductions: {payslip.TotalDeductions:N2}")
                                    .FontColor(Colors.Red.Medium);
                                // This empty item exists only to add a 5-point gap before the
                                // emphasised net pay line.
                                total.Item().PaddingBottom(5);
                                total.Item().Text($"Net Pay: {netPay:N2}").Bold().FontSize(14);
                            });
                        });

                    // Footer
                    page.Footer()
                        .Column(footer =>
                        {
                            footer.Item().LineHorizontal(1);
                            footer.Item().Text("Sample Employer Company")
                                .FontSize(9)
                                .FontColor(Colors.Grey.Darken1)
                                .AlignCenter();
                            footer.Item().Text("This is a computer-generated document. No signature is required.")
                                .FontSize(8)
                                .FontColor(Colors.Grey.Lighten3)
                                .AlignCenter();
                        });
                });
            });

            // Layout and rendering happen here, so QuestPDF layout errors reach the general catch
            // below.
            return document.GeneratePdf();
        }
        catch (JsonException jsonException)
        {
            _logger.LogError(jsonException, "Failed to parse payslip JSON data for PDF generation");
            throw new InvalidOperationException("Payslip data is malformed and cannot be rendered as PDF", jsonException);
        }
        catch (ArgumentException)
        {
            // This rethrows the blank-input check, and any other ArgumentException, unchanged and
            // unlogged, so it is not converted by the general handler.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PDF generation failed for payslip");
            throw new InvalidOperationException("Failed to generate payslip PDF", ex);
        }
    }
}
