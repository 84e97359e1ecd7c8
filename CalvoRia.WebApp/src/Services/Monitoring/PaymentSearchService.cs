using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.WebApp.Services.Monitoring;

public enum PaymentStatusFilter { All, Completed, Processing, NeedsAttention }

public sealed record PaymentSearchRequest
{
    public string? SearchTerm { get; init; }
    public DateOnly? DateFrom { get; init; }
    public DateOnly? DateTo { get; init; }
    public PaymentStatusFilter StatusFilter { get; init; }
    public string? SortColumn { get; init; }
    public string SortDirection { get; init; } = "Descending";
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 25;
}

public sealed record PaymentSearchItem(Guid Id, DateTimeOffset Date, string SoltevikPaymentId, string? AccountNumber, decimal? Amount,
    string? Currency, string? ErpReceiptRef, string StatusDisplay);

public sealed record PaymentSearchResult(IReadOnlyList<PaymentSearchItem> Items, int TotalCount);

public interface IPaymentSearchService
{
    Task<PaymentSearchResult> SearchAsync(PaymentSearchRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Searches the payment workflows by payment id, account or ERP receipt, date range and status group.</summary>
public sealed class PaymentSearchService(IDbContextFactory<PaymentsDbContext> payments) : IPaymentSearchService
{
    private static readonly PaymentWorkflowStatus[] Processing =
        [PaymentWorkflowStatus.Received, PaymentWorkflowStatus.ReceiptCreated, PaymentWorkflowStatus.Processing];

    private static readonly PaymentWorkflowStatus[] Done = [PaymentWorkflowStatus.Completed, PaymentWorkflowStatus.Reversed];

    public async Task<PaymentSearchResult> SearchAsync(PaymentSearchRequest request, CancellationToken cancellationToken = default)
    {
        await using var db = await payments.CreateDbContextAsync(cancellationToken);
        var query = db.PaymentWorkflows.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim();
            query = query.Where(w => w.SoltevikPaymentId.Contains(term) || (w.AccountNumber != null && w.AccountNumber.Contains(term))
                                     || (w.ErpTransactionId != null && w.ErpTransactionId.Contains(term)));
        }
        if (request.DateFrom is { } from)
        {
            var fromMs = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds();
            query = query.Where(w => w.CreatedTimestamp >= fromMs);
        }
        if (request.DateTo is { } to)
        {
            var toMs = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds();
            query = query.Where(w => w.CreatedTimestamp < toMs);
        }
        query = request.StatusFilter switch
        {
            PaymentStatusFilter.Completed => query.Where(w => Done.Contains(w.Status)),
            PaymentStatusFilter.Processing => query.Where(w => Processing.Contains(w.Status)),
            PaymentStatusFilter.NeedsAttention => query.Where(w => !Done.Contains(w.Status) && !Processing.Contains(w.Status)),
            _ => query,
        };

        var descending = !string.Equals(request.SortDirection, "Ascending", StringComparison.OrdinalIgnoreCase);
        query = request.SortColumn switch
        {
            "Account" => descending ? query.OrderByDescending(w => w.AccountNumber) : query.OrderBy(w => w.AccountNumber),
            "Amount" => descending ? query.OrderByDescending(w => (double?)w.Amount) : query.OrderBy(w => (double?)w.Amount),
            "Status" => descending ? query.OrderByDescending(w => w.Status) : query.OrderBy(w => w.Status),
            _ => descending ? query.OrderByDescending(w => w.CreatedTimestamp) : query.OrderBy(w => w.CreatedTimestamp),
        };

        var total = await query.CountAsync(cancellationToken);
        var page = await query.Skip((Math.Max(1, request.Page) - 1) * request.PageSize).Take(request.PageSize).ToListAsync(cancellationToken);
        return new PaymentSearchResult(
            page.Select(w => new PaymentSearchItem(w.Id, w.Created, w.SoltevikPaymentId, w.AccountNumber, w.Amount, w.Currency, w.ErpTransactionId,
                Done.Contains(w.Status) ? "Completed" : Processing.Contains(w.Status) ? "Processing" : "Needs Attention")).ToList(),
            total);
    }
}
