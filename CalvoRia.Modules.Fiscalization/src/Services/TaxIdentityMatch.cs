using Telvonex.FDMS.Contracts.Operations;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// The result of resolving a fiscal tax identity against the FDMS-registered tax set.
///
/// <para>
/// <c>Tax</c> is the registered definition that was matched (its <c>TaxId</c> and <c>TaxPercent</c>
/// are authoritative). <c>MatchedByName</c> records whether the match was found by name because the
/// identifier did not match the registered <c>TaxId</c> numerically.
/// </para>
/// </summary>
public sealed record TaxIdentityMatch(TaxRate Tax, bool MatchedByName);
