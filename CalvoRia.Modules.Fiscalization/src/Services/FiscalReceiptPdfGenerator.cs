/*
 * Reissues a fiscalised transaction as an A4 PDF. RenderAsync loads the transaction's history
 * record, deserialises the retained signed receipt JSON, and fetches the cached device and
 * taxpayer configuration. It passes these to the static composition methods, where each method
 * fills one region of the page: the header, the body with parties, the note reference, the line
 * table and the totals, and the footer with the QR code. The footer's QR URL and verification code
 * come from the history record, not from the receipt payload. Failures are returned as ErrorOr
 * values rather than thrown: NotFound when there is no record or no stored payload, and Failure
 * when the payload cannot be read or is null.
 */
using System.Text.Json;
using ErrorOr;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;
using CalvoRia.Modules.Fiscalization.Application;
using Microsoft.Extensions.Logging;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Reissues a fiscalised receipt as the ZIMRA invoice document on an A4 page, with the
/// fiscal QR code so the holder can verify it on ZIMRA's portal.
///
/// <para>
/// The document is <b>regenerated</b>, not stored. The PDF is reproduced from what is
/// stored — the declared document rebuilt from
/// <see cref="Domain.FiscalizedTransactionHistory.SignedReceiptJson"/>, the device and
/// taxpayer from FDMS's cached configuration.
/// </para>
/// <para>
/// Because the document is rebuilt from the signed receipt payload, that payload must be
/// retained; receipts fiscalised before it was retained cannot be reissued.
/// </para>
/// </summary>
public sealed class FiscalReceiptPdfGenerator : IFiscalReceiptPdfGenerator
{
    /// <summary>
    /// Case-insensitive binding lets the stored JSON fill Receipt properties whatever casing it was
    /// serialised with. The options instance is static, so every call reuses it.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Only these three receipt types get a printed title. Header falls back to the enum member's
    /// name for any other ReceiptType value.
    /// </summary>
    private static readonly Dictionary<ReceiptType, string> Titles = new()
    {
        [ReceiptType.FiscalInvoice] = "FISCAL TAX INVOICE",
        [ReceiptType.CreditNote] = "FISCAL CREDIT NOTE",
        [ReceiptType.DebitNote] = "FISCAL DEBIT NOTE",
    };

    private readonly IFiscalizationHistoryRepository _history;
    private readonly IFiscalIssuerProvider _issuers;
    private readonly ILogger<FiscalReceiptPdfGenerator> _logger;

    /// <summary>
    /// Runs once per process, before any instance exists, so the QuestPDF licence setting is in
    /// place before GeneratePdf is ever called.
    /// </summary>
    static FiscalReceiptPdfGenerator()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public FiscalReceiptPdfGenerator(
        IFiscalizationHistoryRepository history,
        IFiscalIssuerProvider issuers,
        ILogger<FiscalReceiptPdfGenerator> logger)
    {
        _history = history;
        _issuers = issuers;
        _logger = logger;
    }

    public async Task<ErrorOr<FiscalReceiptDocument>> RenderAsync(
        string transactionId,
        CancellationToken cancellationToken = default)
    {
        // The record supplies every stored value used below: GlobalReceiptNumber,
        // SignedReceiptJson, QrCodeUrl and VerificationCode.
        var record = await _history.FindByTransactionIdAsync(transactionId, cancellationToken);
        if (record is null)
        {
            return Error.NotFound(
                "Fdms.ReceiptNotFound",
                $"No fiscalised receipt is recorded for transaction '{transactionId}'.");
        }

        // A whitespace-only payload is treated like a missing one. It is reported as NotFound
        // rather than Failure because the record exists but holds no copy of the declared
        // document.
        if (string.IsNullOrWhiteSpace(record.SignedReceiptJson))
        {
            return Error.NotFound(
                "Fdms.ReceiptCopyUnavailable",
                $"Transaction '{transactionId}' was fiscalised (receipt {record.GlobalReceiptNumber}) before "
                + "signed receipts were retained, so no copy of the declared document exists to reissue. "
                + "Verify it on ZIMRA's portal using the QR link recorded against it.");
        }

        Receipt? receipt;
        try
        {
            // A malformed payload throws JsonException, handled below. The literal JSON "null"
            // does not throw; it yields null, which is checked separately afterwards.
            receipt = JsonSerializer.Deserialize<Receipt>(record.SignedReceiptJson, ReceiptJsonOptions);
        }
        catch (JsonException ex)
        {
            // Only the unreadable case is logged. The error returned to the caller carries no
            // exception detail.
            _logger.LogError(ex, "Stored receipt for transaction {TransactionId} could not be read", transactionId);
            return Error.Failure(
                "Fdms.ReceiptCopyUnreadable",
                $"The stored receipt for transaction '{transactionId}' could not be read.");
        }

        // Reached when the payload deserialises to null without throwing, for example when it is
        // the text "null".
        if (receipt is null)
        {
            return Error.Failure(
                "Fdms.ReceiptCopyUnreadable",
                $"The stored receipt for transaction '{transactionId}' was empty.");
        }

        // The configuration may be null. The composition methods then print "—" in place of the
        // taxpayer name, TIN and device serial, and omit the optional contact lines.
        var device = await _issuers.GetAsync(cancellationToken);

        // Compose only describes the layout. GeneratePdf renders it into the byte array that is
        // returned.
        var bytes = Compose(receipt, record.QrCodeUrl, record.VerificationCode, device).GeneratePdf();

        // The file name comes from the record's global number: 1234 gives
        // "fiscal-receipt-1234.pdf".
        return new FiscalReceiptDocument($"fiscal-receipt-{record.GlobalReceiptNumber}.pdf", bytes);
    }

    // ---- composition ------------------------------------------------------

    private static Document Compose(Receipt receipt, string? qrCodeUrl, string? verificationCode, Telvonex.FDMS.Contracts.Operations.CachedDeviceConfig? device)
    {
        // A single page definition. QuestPDF repeats the header and footer on each page if the
        // content overflows onto further pages.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(15, Unit.Millimetre);
                // Sets a 9pt near-black default that the region methods override text by text.
                page.DefaultTextStyle(t => t.FontSize(9).FontColor("#1a1a1a"));

                page.Header().Element(e => Header(e, receipt, device));
                page.Content().Element(e => Body(e, receipt, device));
                page.Footer().Element(e => Footer(e, qrCodeUrl, verificationCode));
            });
        });
    }

    private static void Header(IContainer container, Receipt receipt, Telvonex.FDMS.Contracts.Operations.CachedDeviceConfig? device)
    {
        // Two blocks: seller details in a flexible-width column on the left, and a fixed 220pt
        // block on the right with the title, invoice number and date.
        container.PaddingBottom(10).BorderBottom(2).BorderColor("#1a1a1a").Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text(device?.Taxpayer.Name ?? "—").FontSize(12).Bold();
                // The { Length: > 0 } pattern skips both null and empty strings, so the line is
                // omitted rather than printed blank.
                if (device?.BranchAddressLine is { Length: > 0 } address)
                {
                    col.Item().Text(address).FontColor("#6a6a6a");
                }

                // IsNullOrWhiteSpace is true when device is null, so the null-forgiving branch is
                // reached only when device is non-null and the taxpayer has a VAT number.
                col.Item().Text($"TIN {device?.Taxpayer.Tin ?? "—"}  ·  VAT {(string.IsNullOrWhiteSpace(device?.Taxpayer.VatNumber) ? "not VAT registered" : device!.Taxpayer.VatNumber)}")
                    .FontColor("#6a6a6a");
                if (device?.Taxpayer.BranchEmail is { Length: > 0 } email)
                {
                    col.Item().Text(email).FontColor("#6a6a6a");
                }

                if (device?.Taxpayer.BranchPhone is { Length: > 0 } phone)
                {
                    col.Item().Text(phone).FontColor("#6a6a6a");
                }
            });

            row.ConstantItem(220).AlignRight().Column(col =>
            {
                col.Item().Text(Titles.GetValueOrDefault(receipt.ReceiptType, receipt.ReceiptType.ToString())).FontSize(15).Bold();
                // Counter and global number are joined with a slash: counter 17 and global number
                // 1234 print "Invoice no 17/1234".
                col.Item().Text($"Invoice no {receipt.ReceiptCounter}/{receipt.ReceiptGlobalNo}")
                    .Bold().FontSize(10).FontFamily("Consolas");
                // Prints ReceiptDate in 24-hour form exactly as deserialised; no time zone
                // conversion is applied here.
                col.Item().Text(receipt.ReceiptDate.ToString("yyyy-MM-dd HH:mm:ss"))
                    .FontColor("#6a6a6a");
            });
        });
    }

    private static void Body(IContainer container, Receipt receipt, Telvonex.FDMS.Contracts.Operations.CachedDeviceConfig? device)
    {
        container.PaddingTop(12).Column(col =>
        {
            col.Spacing(12);

            col.Item().Element(e => Parties(e, receipt, device));

            // The shaded reference block appears only when the receipt carries CreditDebitNote.
            // The verb is "Credits" for a CreditNote and "Debits" for every other type.
            if (receipt.CreditDebitNote is { } reference)
            {
                var verb = receipt.ReceiptType == ReceiptType.CreditNote ? "Credits" : "Debits";
                col.Item().Background("#f4f4f4").BorderLeft(3).BorderColor("#1a1a1a").Padding(8).Column(c =>
                {
                    c.Item().Text($"{verb} receipt global no {reference.ReceiptGlobalNo?.ToString() ?? "—"}").Bold();
                    // Receipt notes are printed only inside this block, so notes on a receipt
                    // without a CreditDebitNote reference do not appear on the page.
                    if (!string.IsNullOrWhiteSpace(receipt.ReceiptNotes))
                    {
                        c.Item().Text(receipt.ReceiptNotes).FontColor("#4a4a4a");
                    }
                });
            }

            col.Item().Element(e => Lines(e, receipt));
            col.Item().Element(e => Totals(e, receipt));
        });
    }

    private static void Parties(IContainer container, Receipt receipt, Telvonex.FDMS.Contracts.Operations.CachedDeviceConfig? device)
    {
        // Two equal-width columns: fiscal device identifiers on the left and buyer details on the
        // right.
        container.Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("FISCAL DEVICE").FontSize(8).Bold().FontColor("#6a6a6a").LetterSpacing(0.1f);
                col.Item().PaddingTop(3).Text(text =>
                {
                    // A monospace font plus padded labels keeps the values lined up in one column.
                    text.DefaultTextStyle(s => s.FontFamily("Consolas").FontSize(8));
                    text.Line($"Device serial no   {device?.Taxpayer.DeviceSerialNo ?? "—"}");
                    text.Line($"Receipt counter    {receipt.ReceiptCounter}");
                    text.Line($"Receipt global no  {receipt.ReceiptGlobalNo}");
                    text.Line($"Customer ref       {receipt.InvoiceNo ?? "—"}");
                });
            });

            row.RelativeItem().Column(col =>
            {
                col.Item().Text("BUYER").FontSize(8).Bold().FontColor("#6a6a6a").LetterSpacing(0.1f);
                // A receipt without BuyerData is shown as a cash sale. With BuyerData, the name
                // and TIN fall back to "—" and the VAT line is omitted when blank.
                if (receipt.BuyerData is { } buyer)
                {
                    col.Item().PaddingTop(3).Text(buyer.BuyerRegisterName ?? "—").Bold();
                    col.Item().Text($"TIN {buyer.BuyerTIN ?? "—"}").FontColor("#4a4a4a");
                    if (!string.IsNullOrWhiteSpace(buyer.VatNumber))
                    {
                        col.Item().Text($"VAT {buyer.VatNumber}").FontColor("#4a4a4a");
                    }
                }
                else
                {
                    col.Item().PaddingTop(3).Text("Not provided — cash sale").FontColor("#6a6a6a");
                }
            });
        });
    }

    private static void Lines(IContainer container, Receipt receipt)
    {
        container.Table(table =>
        {
            // The widths are in points. Only the description column stretches, so long item names
            // wrap there.
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(18);   // #
                c.RelativeColumn();     // description
                c.ConstantColumn(58);   // hs code
                c.ConstantColumn(30);   // tax
                c.ConstantColumn(46);   // rate
                c.ConstantColumn(42);   // qty
                c.ConstantColumn(52);   // unit
                c.ConstantColumn(58);   // total
            });

            // Declaring the header through table.Header makes QuestPDF repeat it whenever the
            // table breaks across pages.
            table.Header(h =>
            {
                HeaderCell(h.Cell(), "#");
                HeaderCell(h.Cell(), "DESCRIPTION");
                HeaderCell(h.Cell(), "HS CODE");
                HeaderCell(h.Cell(), "TAX");
                HeaderCell(h.Cell(), "RATE", right: true);
                HeaderCell(h.Cell(), "QTY", right: true);
                HeaderCell(h.Cell(), "UNIT", right: true);
                HeaderCell(h.Cell(), "TOTAL", right: true);
            });

            // Table cells fill row by row in call order, so each iteration must add exactly eight
            // cells matching the column definitions. Adding or removing a column means changing
            // the definitions, the header and this loop together.
            foreach (var line in receipt.ReceiptLines)
            {
                Cell(table.Cell(), line.ReceiptLineNo.ToString());
                Cell(table.Cell(), line.ReceiptLineName);
                Cell(table.Cell(), line.ReceiptLineHSCode ?? "—", mono: true);
                Cell(table.Cell(), line.TaxCode ?? "—", mono: true);
                // A rate of 15.5 prints "15.50%"; a null rate prints "Exempt".
                Cell(table.Cell(), FormatRate(line.TaxPercent), right: true);
                // N2 uses the current culture's separators: 1234.5 prints "1,234.50" under en-US.
                Cell(table.Cell(), line.ReceiptLineQuantity.ToString("N2"), right: true);
                Cell(table.Cell(), (line.ReceiptLinePrice?.ToString("N2") ?? "—"), right: true);
                Cell(table.Cell(), line.ReceiptLineTotal.ToString("N2"), right: true);
            }
        });
    }

    private static void Totals(IContainer container, Receipt receipt)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("TAX SUMMARY").FontSize(8).Bold().FontColor("#6a6a6a").LetterSpacing(0.1f);
                // The four columns hold tax code, rate, tax-inclusive sales amount and tax amount,
                // with one row per receipt tax entry.
                col.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(34);
                        c.ConstantColumn(60);
                        c.RelativeColumn();
                        c.ConstantColumn(58);
                    });

                    table.Header(h =>
                    {
                        HeaderCell(h.Cell(), "CODE");
                        HeaderCell(h.Cell(), "RATE");
                        HeaderCell(h.Cell(), "AMOUNT INCL.", right: true);
                        HeaderCell(h.Cell(), "TAX", right: true);
                    });

                    foreach (var tax in receipt.ReceiptTaxes)
                    {
                        Cell(table.Cell(), tax.TaxCode ?? "—", mono: true);
                        Cell(table.Cell(), FormatRate(tax.TaxPercent));
                        Cell(table.Cell(), tax.SalesAmountWithTax.ToString("N2"), right: true);
                        Cell(table.Cell(), tax.TaxAmount.ToString("N2"), right: true);
                    }
                });
            });

            row.ConstantItem(200).PaddingLeft(20).Column(col =>
            {
                // Both totals are summed from the tax summaries, not from the line items. With
                // taxes of 115.00 incl./15.00 tax and 50.00 incl./0.00 tax, totalIncl is 165.00,
                // totalTax is 15.00 and the subtotal is 150.00.
                var totalTax = receipt.ReceiptTaxes.Sum(t => t.TaxAmount);
                var totalIncl = receipt.ReceiptTaxes.Sum(t => t.SalesAmountWithTax);

                col.Item().Text("TOTALS").FontSize(8).Bold().FontColor("#6a6a6a").LetterSpacing(0.1f);
                col.Item().PaddingTop(2).Element(e => TotalRow(e, "Subtotal (excl. VAT)", totalIncl - totalTax));
                foreach (var tax in receipt.ReceiptTaxes)
                {
                    // The "0.##" format drops trailing zeros, so 15.00 gives "Total 15% VAT" and
                    // 14.5 gives "Total 14.5% VAT"; a null rate gives the exempt label.
                    var label = tax.TaxPercent.HasValue
                        ? $"Total {tax.TaxPercent.Value:0.##}% VAT"
                        : "Total: Exempt from VAT";
                    col.Item().Element(e => TotalRow(e, label, tax.TaxAmount));
                }
                col.Item().Element(e => TotalRow(e, "Total VAT", totalTax, bold: true));

                col.Item().PaddingTop(6).Text("PAYMENT").FontSize(8).Bold().FontColor("#6a6a6a").LetterSpacing(0.1f);
                // Each payment gets its own row, showing the money type as its string form and the
                // amount in N2.
                foreach (var payment in receipt.ReceiptPayments)
                {
                    col.Item().PaddingTop(2).Row(r =>
                    {
                        r.RelativeItem().Text(payment.MoneyTypeCode.ToString()).FontColor("#4a4a4a");
                        r.ConstantItem(70).AlignRight().Text(payment.PaymentAmount.ToString("N2"));
                    });
                }

                // The closing figure is the receipt's own ReceiptTotal, not the sums computed
                // above.
                col.Item().PaddingTop(6).BorderTop(2).BorderColor("#1a1a1a").PaddingTop(5).AlignRight()
                    .Text($"Invoice total, {receipt.ReceiptCurrency} {receipt.ReceiptTotal:N2}").FontSize(12).Bold();
            });
        });
    }

    private static void Footer(IContainer container, string? qrCodeUrl, string? verificationCode)
    {
        // The QR image cell appears only when a code could be rendered. The text column is always
        // present and takes the full row width when the image is absent.
        container.PaddingTop(10).BorderTop(1).BorderColor("#dcdcdc").PaddingTop(8).Row(row =>
        {
            if (RenderQrCode(qrCodeUrl) is { } qrPng)
            {
                row.ConstantItem(85).Height(85).Image(qrPng).FitArea();
            }

            row.RelativeItem().PaddingLeft(12).Column(col =>
            {
                col.Item().Text("Verify this receipt with ZIMRA").FontSize(8).Bold();
                col.Item().Text("Scan the code or visit").FontSize(7.5f).FontColor("#6a6a6a");
                col.Item().Text(qrCodeUrl).FontSize(7.5f).FontColor("#1a1a1a");
                // The verification code is printed as stored on the record, and only when it is
                // not blank.
                if (!string.IsNullOrWhiteSpace(verificationCode))
                {
                    col.Item().Text($"Verification code {verificationCode}").FontSize(7.5f).FontFamily("Consolas").FontColor("#4a4a4a");
                }

                col.Item().PaddingTop(3).Text(
                    "Reissued copy of a fiscalised receipt. Amounts shown are tax inclusive.")
                    .FontSize(7.5f).FontColor("#6a6a6a");
            });
        });
    }

    // ---- helpers ----------------------------------------------------------

    /// <summary>
    /// The code ZIMRA prints beside the QR reference and validates on its portal — the
    /// receipt's signature rendered and chunked four characters at a time. Consumers
    /// type it in, so the dashes are PART OF THE CODE. Returned verbatim when already
    /// in that form.
    /// </summary>
    public static string FormatVerificationCode(string code)
    {
        // Any dash marks the code as already formatted, so it is returned unchanged, with no
        // uppercasing or stripping.
        if (code.Contains('-', StringComparison.Ordinal))
        {
            return code;
        }

        // Keeps letters and digits, uppercases them and groups them in fours, leaving the last
        // group shorter if needed. "ab12cd34e" cleans to 9 characters, giving (9+3)/4 = 3 groups:
        // "AB12-CD34-E". A code with nothing left after cleaning gives "—".
        var cleaned = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return cleaned.Length == 0
            ? "—"
            : string.Join('-', Enumerable.Range(0, (cleaned.Length + 3) / 4)
                .Select(i => cleaned.Substring(i * 4, Math.Min(4, cleaned.Length - i * 4))));
    }

    /// <summary>A tax line's rate: the percentage, or "Exempt" when there is none.</summary>
    public static string FormatRate(decimal? percent) =>
        percent is { } value ? $"{value:0.00}%" : "Exempt";

    private static void HeaderCell(IContainer cell, string text, bool right = false)
    {
        // Header cells get a dark 1pt bottom rule and smaller grey bold text, which sets them
        // apart from the body cells.
        var styled = cell.BorderBottom(1).BorderColor("#1a1a1a").PaddingVertical(3).PaddingHorizontal(2);
        (right ? styled.AlignRight() : styled).Text(text).FontSize(7.5f).Bold().FontColor("#6a6a6a");
    }

    private static void Cell(IContainer cell, string text, bool right = false, bool mono = false)
    {
        // Body cells get a lighter 0.5pt rule. Monospace cells also drop to 8pt so codes fit their
        // narrow columns.
        var styled = cell.BorderBottom(0.5f).BorderColor("#dcdcdc").PaddingVertical(3).PaddingHorizontal(2);
        var block = (right ? styled.AlignRight() : styled).Text(text);
        if (mono)
        {
            block.FontSize(8).FontFamily("Consolas");
        }
    }

    /// <summary>
    /// The label stretches and the amount sits in a fixed 70pt right-aligned cell in N2 form. The
    /// bold flag applies to both the label and the amount.
    /// </summary>
    private static void TotalRow(IContainer container, string label, decimal amount, bool bold = false)
    {
        container.PaddingVertical(1).Row(row =>
        {
            var labelBlock = row.RelativeItem().Text(label).FontSize(8.5f);
            if (bold) labelBlock.Bold();
            var amountBlock = row.ConstantItem(70).AlignRight().Text(amount.ToString("N2")).FontSize(8.5f);
            if (bold) amountBlock.Bold();
        });
    }

    /// <summary>
    /// Renders the ZIMRA verification URL as a QR code PNG.
    /// </summary>
    private static byte[]? RenderQrCode(string? qrCodeUrl)
    {
        // A blank URL yields no image, and Footer then omits the image cell.
        if (string.IsNullOrWhiteSpace(qrCodeUrl))
        {
            return null;
        }

        using var generator = new QRCodeGenerator();
        // Error-correction level M lets a scanner still decode the code with roughly 15% of it
        // damaged.
        using var data = generator.CreateQrCode(qrCodeUrl, QRCodeGenerator.ECCLevel.M);
        using var code = new PngByteQRCode(data);
        // Eight pixels per module plus the quiet-zone border. Footer scales the PNG into an 85pt
        // square, and FitArea keeps its aspect ratio.
        return code.GetGraphic(pixelsPerModule: 8, drawQuietZones: true);
    }
}
