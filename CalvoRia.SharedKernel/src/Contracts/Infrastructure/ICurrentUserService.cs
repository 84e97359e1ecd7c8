namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Provides access to the currently authenticated user's identity.
/// </summary>
public interface ICurrentUserService
{
    /// <summary>
    /// The authenticated user's ID, or Guid.Empty if not authenticated.
    /// </summary>
    Guid UserId { get; }
}
