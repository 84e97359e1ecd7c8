/*
 * Turns a statement JSON string into an ExtractedStatementData by reading two layouts from the
 * same root: a nested ERP shape with string amounts and a header object, and a flat sync shape
 * with numeric properties. Nested values are read first, and flat ones only fill what is still
 * unset, so a document carrying both keeps the nested values. Header dates go through
 * ParseDateComponent, and blank or malformed JSON yields a default instance.
 */
using System.Globalization;
using System.Text.Json;

namespace CalvoRia.Modules.Statements.Features.Statements;

public static class StatementDataExtractor
{
    public static ExtractedStatementData Extract(string statementJson)
    {
        var result = new ExtractedStatementData();
        // Blank input returns all defaults: zero amounts, null strings and dates, and empty PDF
        // bytes.
        if (string.IsNullOrWhiteSpace(statementJson)) return result;

        try
        {
            using var doc = JsonDocument.Parse(statementJson);
            var root = doc.RootElement;

            // ── Path A: ERP format (consumer-centric) ──
            // consumer.accountName → CustomerName
            // ageAnalysis.total.amount → OutstandingBalance
            if (root.TryGetProperty("consumer", out var consumer) &&
                consumer.TryGetProperty("accountName", out var accountName))
            {
                result.CustomerName = accountName.GetString();
            }

            // Prefer ageAnalysis total, fall back to balances.amountDue, then currentBalance
            bool balanceSet = false;
            // The balance comes from ageAnalysis.total.amount, then balances.amountDue.amount,
            // then balances.currentBalance.amount, then flat OutstandingBalance; a candidate that
            // is missing or fails to parse falls through to the next. These amounts are JSON
            // strings parsed with the invariant culture and NumberStyles.Number, so "1,234.50"
            // becomes 1234.50, and GetString needs a string value.
            if (root.TryGetProperty("ageAnalysis", out var ageAnalysis) &&
                ageAnalysis.TryGetProperty("total", out var ageTotal) &&
                ageTotal.TryGetProperty("amount", out var ageTotalAmount) &&
                decimal.TryParse(ageTotalAmount.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var total))
            {
                result.OutstandingBalance = total;
                // A parsed zero still counts as set, so no later source can replace it.
                balanceSet = true;
            }

            if (!balanceSet && root.TryGetProperty("balances", out var balances))
            {
                // Prefer amountDue, fall back to currentBalance
                if (balances.TryGetProperty("amountDue", out var amountDue) &&
                    amountDue.TryGetProperty("amount", out var amountDueAmount) &&
                    decimal.TryParse(amountDueAmount.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var due))
                {
                    result.OutstandingBalance = due;
                    balanceSet = true;
                }

                if (!balanceSet && balances.TryGetProperty("currentBalance", out var currentBalance) &&
                    currentBalance.TryGetProperty("amount", out var currentBalanceAmount) &&
                    decimal.TryParse(currentBalanceAmount.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var cb))
                {
                    result.OutstandingBalance = cb;
                    balanceSet = true;
                }
            }

            // ── Path B: Sync format (flat properties) ──
            if (string.IsNullOrWhiteSpace(result.CustomerName) &&
                root.TryGetProperty("CustomerName", out var customerName))
            {
                result.CustomerName = customerName.GetString();
            }

            if (!balanceSet &&
                root.TryGetProperty("OutstandingBalance", out var outstandingBalance) &&
                outstandingBalance.TryGetDecimal(out var flatBalance))
            {
                // TryGetDecimal here expects a JSON number, unlike the string amounts of the
                // nested shape.
                result.OutstandingBalance = flatBalance;
            }

            if (root.TryGetProperty("balances", out var balancesForCharges) &&
                balancesForCharges.TryGetProperty("currentCharges", out var currentCharges) &&
                currentCharges.TryGetProperty("amount", out var currentChargesAmount) &&
                decimal.TryParse(currentChargesAmount.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var charges))
            {
                result.CurrentCharges = charges;
            }

            // Unlike the balance, this fallback keys on the value itself: if
            // balances.currentCharges.amount was "0.00", charges stay 0 and a flat CurrentCharges
            // of 45.10 replaces them.
            if (result.CurrentCharges == 0m &&
                root.TryGetProperty("CurrentCharges", out var flatCurrentCharges) &&
                flatCurrentCharges.TryGetDecimal(out var flatCharges))
            {
                result.CurrentCharges = flatCharges;
            }

            // Other contact fields (Sync path only)
            if (root.TryGetProperty("CustomerEmail", out var email))
            {
                result.CustomerEmail = email.GetString();
            }

            if (root.TryGetProperty("CustomerMobile", out var mobile))
            {
                result.CustomerMobile = mobile.GetString();
            }

            // Navigate deep into header for ERP date and currency fields
            if (root.TryGetProperty("header", out var header))
            {
                if (header.TryGetProperty("currencyCode", out var currencyCode))
                {
                    var code = currencyCode.GetString();
                    // A blank currencyCode leaves CurrencyCode null rather than storing an empty
                    // string.
                    if (!string.IsNullOrWhiteSpace(code))
                        result.CurrencyCode = code;
                }

                if (header.TryGetProperty("dueDate", out var dueDateProp))
                {
                    result.DueDate = ParseDateComponent(dueDateProp);
                }

                if (header.TryGetProperty("period", out var period) &&
                    period.TryGetInt32(out var periodInt))
                {
                    // A numeric period that does not fit an int leaves ErpPeriod null.
                    result.ErpPeriod = periodInt;
                }

                if (header.TryGetProperty("statementDate", out var stmtDate))
                {
                    result.StatementDate = ParseDateComponent(stmtDate);
                }
            }
        }
        catch (JsonException)
        {
            // Parsing errors yield an empty result
            return new ExtractedStatementData();
        }

        return result;
    }

    /// <summary>
    /// Builds a midnight UTC date from an object with integer year, month and day members. It
    /// returns null when any member is missing or any is zero or negative, so an all-zero date
    /// reads as no date. Positive values outside the calendar range make the DateTimeOffset
    /// constructor throw.
    /// </summary>
    private static DateTimeOffset? ParseDateComponent(JsonElement dateProp)
    {
        if (dateProp.TryGetProperty("year", out var yearEl) &&
            dateProp.TryGetProperty("month", out var monthEl) &&
            dateProp.TryGetProperty("day", out var dayEl))
        {
            var year = yearEl.GetInt32();
            var month = monthEl.GetInt32();
            var day = dayEl.GetInt32();
            if (year > 0 && month > 0 && day > 0)
            {
                return new DateTimeOffset(year, month, day, 0, 0, 0, TimeSpan.Zero);
            }
        }
        return null;
    }
}

/// <summary>
/// Numeric fields default to zero, so callers cannot tell a missing amount from a real zero.
/// Extract never sets StatementPdf, which stays an empty array.
/// </summary>
public class ExtractedStatementData
{
    public decimal OutstandingBalance { get; set; }
    public decimal CurrentCharges { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? CustomerMobile { get; set; }
    public string? CurrencyCode { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public int? ErpPeriod { get; set; }
    public DateTimeOffset? StatementDate { get; set; }
    public byte[] StatementPdf { get; set; } = Array.Empty<byte>();
}
