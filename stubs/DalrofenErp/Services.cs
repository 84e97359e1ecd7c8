// Stand-in for the Dalrofen ERP gRPC services (outside server): the Receipting, Debtors and HumanResources methods
// the Dalrofen plug-in calls, bound through the generated service bases, whose wire names come from the embedded
// descriptors. Every answer is computed by the Ledger.
using Grpc.Core;
using Grpc.Core.Interceptors;
using Telvonex.Dalrofen.GrpcService.Debtors;
using Telvonex.Dalrofen.GrpcService.HumanResources;
using Telvonex.Dalrofen.GrpcService.Receipting;

namespace DalrofenErp;

public sealed class ReceiptingStandIn(Ledger ledger) : ReceiptingService.ReceiptingServiceBase
{
    public override Task<ReceiptResponse> CreateCashPayment(CreateCashPaymentRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.PostReceipt("Cash", r.Lines, r.CurrencyCode, r.AmountTendered, "", r.ReceiptId));

    public override Task<ReceiptResponse> CreateCardPayment(CreateCardPaymentRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.PostReceipt("Card", r.Lines, r.CurrencyCode, r.AmountTendered, r.ExternalReference, r.ReceiptId));

    public override Task<ReceiptResponse> CreateOnlinePayment(CreateOnlinePaymentRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.PostReceipt("Online", r.Lines, r.CurrencyCode, r.AmountTendered, r.ExternalReference, r.ReceiptId));

    public override Task<ReceiptResponse> CreateBankPayment(CreateBankPaymentRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.PostReceipt("Bank", r.Lines, r.CurrencyCode, r.AmountTendered, r.ExternalReference, r.ReceiptId));

    public override Task<ReceiptResponse> CreateChequePayment(CreateChequePaymentRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.PostReceipt("Cheque", r.Lines, r.CurrencyCode, r.AmountTendered,
            r.ChequeDetails?.ChequeNumber ?? "", r.ReceiptId, r.ChequeDetails));

    public override Task<ReceiptResponse> GetReceiptByRrn(GetReceiptByRrnRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.FindByRrn(r.Rrn));

    public override Task<ReceiptResponse> GetReceiptByReference(GetReceiptByReferenceRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.FindByReference(r.ReceiptReference));
}

public sealed class DebtorsStandIn(Ledger ledger) : DebtorsService.DebtorsServiceBase
{
    public override async Task GenerateStatements(GenerateStatementsRequest r, IServerStreamWriter<StatementResponse> stream, ServerCallContext context)
    {
        foreach (var statement in ledger.Statements(r)) await stream.WriteAsync(statement, context.CancellationToken);
    }

    public override async Task StreamDebtorBalances(StreamDebtorBalancesRequest r, IServerStreamWriter<DebtorBalance> stream, ServerCallContext context)
    {
        foreach (var balance in ledger.Balances(r)) await stream.WriteAsync(balance, context.CancellationToken);
    }

    public override Task<GetCurrencyRatesResponse> GetCurrencyRates(GetCurrencyRatesRequest r, ServerCallContext context) =>
        Task.FromResult(ledger.Rates());

    public override Task<GetBillingPeriodsResponse> GetBillingPeriods(GetBillingPeriodsRequest r, ServerCallContext context) =>
        Task.FromResult(new GetBillingPeriodsResponse { Periods = { ledger.BillingPeriods(r.Count) } });

    public override Task<GetLatestBillingPeriodResponse> GetLatestBillingPeriod(GetLatestBillingPeriodRequest r, ServerCallContext context) =>
        Task.FromResult(new GetLatestBillingPeriodResponse { Period = ledger.BillingPeriods(1).FirstOrDefault() });
}

public sealed class HumanResourcesStandIn(Ledger ledger) : HumanResourcesService.HumanResourcesServiceBase
{
    public override Task<SearchEmployeesResponse> SearchEmployees(SearchEmployeesRequest r, ServerCallContext context) =>
        Task.FromResult(new SearchEmployeesResponse { Employees = { ledger.Employees(r.PayrollSystem, r.IncludeLeavers) } });

    public override Task<EmployeeResponse> GetEmployee(GetEmployeeRequest r, ServerCallContext context) =>
        Task.FromResult(new EmployeeResponse { Employee = ledger.Employee(r.EmpCode, r.IncludeLeavers) });

    public override Task<PayslipResponse> GetPayslip(GetPayslipRequest r, ServerCallContext context) =>
        Task.FromResult(new PayslipResponse { Payslip = ledger.Payslip(r.EmpCode, r.TargetDate) });
}

/// <summary>
/// Checks the x-api-key header when an ApiKey is configured, and answers FailedPrecondition with the
/// schema-behind trailers while <see cref="SchemaBehindCommand"/> is set (the server's database awaits an upgrade).
/// </summary>
public sealed class GateInterceptor(IConfiguration configuration) : Interceptor
{
    public static string? SchemaBehindCommand { get; set; }

    public override Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        var apiKey = configuration["ApiKey"];
        if (!string.IsNullOrEmpty(apiKey) && context.RequestHeaders.GetValue("x-api-key") != apiKey)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Missing or wrong API key."));
        if (SchemaBehindCommand is { } command)
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "The ERP database schema is behind this server."),
                new Metadata { { "error-reason", "schema-behind" }, { "schema-command", command } });
        return continuation(request, context);
    }
}
