using CalvoRia.SharedKernel.Contracts.Infrastructure;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// The admin UI has no sign-in (it is reachable from this machine only, see LoopbackOnlyGate), so
/// the changes it and its jobs make are recorded as the system user, Guid.Empty.
/// </summary>
public sealed class SystemUserService : ICurrentUserService
{
    public Guid UserId => Guid.Empty;
}
