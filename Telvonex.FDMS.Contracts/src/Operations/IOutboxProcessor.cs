/*
 * Contract for draining the outbox one entry at a time or all at once, reading its status and
 * listing entries that failed.
 */
using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Processes the local outbox: fiscalised receipts awaiting ZIMRA ACK.
/// </summary>
public interface IOutboxProcessor
{
    Task<Result<OutboxProcessResult>> ProcessNextAsync(CancellationToken ct = default);
    Task<Result<OutboxProcessResult>> ProcessAllAsync(CancellationToken ct = default);
    Task<OutboxStatus> GetStatusAsync(CancellationToken ct = default);
    Task<IReadOnlyList<OutboxEntry>> GetFailedAsync(CancellationToken ct = default);
}

/// <summary>
/// Outbox entry states; Pending, the first member, is the enum's default.
/// </summary>
public enum OutboxEntryStatus
{
    Pending,
    Submitted,
    Failed
}
