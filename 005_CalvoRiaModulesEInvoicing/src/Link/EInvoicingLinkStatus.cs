namespace CalvoRia.Modules.EInvoicing.Link;

public enum EInvoicingLinkState
{
	NotLinked,
	Linked,

	/// Token present but the platform no longer accepts it.
	Revoked,

	/// Could not reach the platform to check.
	Unreachable,
}

/// <summary>
/// When State is NotLinked, CompanyId, CompanyName, LinkedAt and Detail are all null.
/// </summary>
public sealed record EInvoicingLinkStatus(
	EInvoicingLinkState State,
	string? CompanyId,
	string? CompanyName,
	DateTimeOffset? LinkedAt,
	string? Detail);
