using CalvoRia.SharedKernel.Contracts.Operations;
using Microsoft.AspNetCore.SignalR;

namespace CalvoRia.WebApp.Hubs;

/// <summary>
/// Live progress of manual operations. A client joins an operation's group by its id and then
/// receives "OperationProgress" (id, progress) and "OperationCompleted" (id, result).
/// </summary>
public sealed class SyncOperationsHub : Hub
{
    public const string ProgressMethod = "OperationProgress";
    public const string CompletedMethod = "OperationCompleted";

    public Task JoinOperation(string operationId) => Groups.AddToGroupAsync(Context.ConnectionId, operationId);

    public Task LeaveOperation(string operationId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, operationId);
}
