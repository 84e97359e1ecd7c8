/*
 * Fetches employee codes and single payslips from Dalrofen's HR gRPC client and maps the replies
 * into shared DTOs wrapped in ErrorOr values. GetPayslipAsync makes two calls in order: first the
 * payslip, which it maps through MapToResult, then the employee record, which fills in the email.
 * If the second call fails, the failure is logged and the payslip is still returned. RpcExceptions
 * from the other calls become NotFound or Failure errors rather than escaping.
 */
using Telvonex.Dalrofen.GrpcService.HumanResources;
using static Telvonex.Dalrofen.GrpcService.HumanResources.HumanResourcesService;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using ErrorOr;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// Reads employees and payslips from Dalrofen over gRPC, turning RPC failures into ErrorOr errors
/// instead of letting them escape.
/// </summary>
public class DalrofenPayslipService : IPayslipService
{
    private readonly HumanResourcesService.HumanResourcesServiceClient _client;
    private readonly ILogger<DalrofenPayslipService> _logger;

    public DalrofenPayslipService(
        HumanResourcesService.HumanResourcesServiceClient client,
        ILogger<DalrofenPayslipService> logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Sends one search with payroll system "ZZ" and leavers excluded, and returns each employee's
    /// numeric code as a string in response order. An empty search gives an empty list, not an
    /// error. An RpcException is logged and returned as Payslip.RpcError.
    /// </summary>
    public async Task<ErrorOr<List<string>>> GetEmployeeListAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.SearchEmployeesAsync(
                new SearchEmployeesRequest { PayrollSystem = "ZZ", IncludeLeavers = false },
                cancellationToken: cancellationToken);
            return response.Employees
                .Select(e => e.EmpCode.ToString())
                .ToList();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error fetching employee list from Dalrofen");
            return Error.Failure("Payslip.RpcError", ex.Message);
        }
    }

    public async Task<ErrorOr<PayslipResultDto>> GetPayslipAsync(
        string employeeNumber,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The period is always requested as the first day of the month, so year and month 3
            // become a string ending in "-03-01".
            var targetDate = new DateTime(periodYear, periodMonth, 1).ToString("yyyy-MM-dd");
            _logger.LogDebug("Fetching payslip for employee {EmpCode}, period {Period}", employeeNumber, targetDate);

            var response = await _client.GetPayslipAsync(new GetPayslipRequest
            {
                EmpCode = int.Parse(employeeNumber),
                TargetDate = targetDate,
            }, cancellationToken: cancellationToken);

            // A reply with no response object or no payslip counts as not found rather than as a
            // failure.
            if (response?.Payslip == null)
            {
                return Error.NotFound("Payslip.NotFound",
                    $"No payslip found for employee {employeeNumber}, period {periodYear}-{periodMonth}");
            }

            // The payslip is mapped before the email lookup, so a failed lookup still leaves a
            // complete result to return.
            var result = MapToResult(response.Payslip);

            // Fetch HR/master-file employee to get email address
            try
            {
                // This call has its own try block, so an RPC error here drops only the email;
                // otherwise the outer catch would turn it into a failure of the whole payslip.
                var employee = await _client.GetEmployeeAsync(new GetEmployeeRequest
                {
                    EmpCode = int.Parse(employeeNumber)
                }, cancellationToken: cancellationToken);

                if (employee?.Employee != null)
                {
                    // A null email becomes an empty string. If the reply has no employee,
                    // EmployeeEmail stays as MapToResult left it. The with expression produces a
                    // new record carrying the email.
                    var email = employee.Employee.Email ?? string.Empty;
                    result = result with { EmployeeEmail = email };
                }
            }
            catch (RpcException ex)
            {
                _logger.LogWarning(ex, "Failed to fetch employee email for {Employee}, proceeding without email", employeeNumber);
            }

            return result;
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
        {
            // The filtered catch runs before the general one, so a NotFound status is returned as
            // not found without an error log.
            return Error.NotFound("Payslip.NotFound", ex.Message);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error fetching payslip for employee {Employee}", employeeNumber);
            return Error.Failure("Payslip.RpcError", ex.Message);
        }
    }

    /// <summary>
    /// Takes the year from characters 0–3 and the month from characters 5–6 of TargetDate, so it
    /// relies on a "yyyy-MM…" layout. PayRunDate is set to the first of that month. Totals and line
    /// amounts are converted from floating point to decimal.
    /// </summary>
    private static PayslipResultDto MapToResult(PayslipRecord proto)
    {
        var year = int.Parse(proto.TargetDate[..4]);
        var month = int.Parse(proto.TargetDate[5..7]);

        var result = new PayslipResultDto
        {
            EmployeeCode = proto.EmpCode.ToString(),
            EmployeeName = proto.FullName,
            Department = proto.Department,
            BankName = proto.BankName,
            GrossPay = (decimal)proto.Totals.Gross,
            TotalDeductions = (decimal)proto.Totals.TotalDeductions,
            NetPay = (decimal)proto.Totals.NetPay,
            PeriodYear = year,
            PeriodMonth = month,
            PayRunDate = new DateTime(year, month, 1),
            Lines = new List<PayslipLineDto>()
        };

        // Copies the lines in proto order, taking each line's current-period amount.
        foreach (var line in proto.Lines)
        {
            result.Lines.Add(new PayslipLineDto
            {
                ItemCode = line.ItemCode,
                Description = line.Description,
                ReconType = line.Recon,
                Amount = (decimal)line.AmountThisPeriod,
            });
        }

        return result;
    }
}
