namespace CalvoRia.Modules.EInvoicing.Link;

#if EINVOICING_LINKSTATE_COPY // duplicate of EInvoicingLinkState in EInvoicingLinkContracts.cs (the fuller copy, built)
public enum EInvoicingLinkState
{
	NotLinked,
	Linked,

	/// Token present but the platform no longer accepts it.
	Revoked,

	/// Could not reach the platform to check.
	Unreachable,
}
#endif

/// <summary>
/// When State is NotLinked, CompanyId, CompanyName, LinkedAt and Detail are all null.
/// </summary>
public sealed record EInvoicingLinkStatus(
	EInvoicingLinkState State,
	string? CompanyId,
	string? CompanyName,
	DateTimeOffset? LinkedAt,
	string? Detail);
