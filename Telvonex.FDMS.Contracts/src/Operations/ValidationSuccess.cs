namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Represents a successful validation response.
/// </summary>
public sealed record ValidationSuccess
{
}
