namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// String fields default to empty rather than null, so an unset value reads as empty text.
/// </summary>
public record PayslipResultDto
{
    public string EmployeeCode { get; init; } = string.Empty;
    public string EmployeeName { get; init; } = string.Empty;
    public string Department { get; init; } = string.Empty;
    public string BankName { get; init; } = string.Empty;
    public decimal GrossPay { get; init; }
    public decimal TotalDeductions { get; init; }
    public decimal NetPay { get; init; }
    /// <summary>
    /// Period fields default to zero when not set, which is outside any real month.
    /// </summary>
    public int PeriodYear { get; init; }
    public int PeriodMonth { get; init; }
    public DateTime PayRunDate { get; init; }
    public string EmployeeEmail { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a payslip without pay items enumerates nothing instead of
    /// failing.
    /// </summary>
    public List<PayslipLineDto> Lines { get; init; } = new();
}

public record PayslipLineDto
{
    /// <summary>Pay item code (transaction type) from Sage PyTransactionType.</summary>
    public int ItemCode { get; init; }
    /// <summary>Description of the pay item (e.g., "Basic Salary", "PAYE Tax").</summary>
    public string Description { get; init; } = string.Empty;
    /// <summary>Pay item type: 1=Earnings, 2=Deduction, 3=Memo.</summary>
    public int ReconType { get; init; }
    /// <summary>Amount for this pay item.</summary>
    public decimal Amount { get; init; }
}
