using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Responses;

/// <summary>
/// Represents the response from the close day operation.
/// </summary>
internal record CloseDayResponse
{
	/// <summary>
	/// Gets or sets the operation ID.
	/// </summary>
	[JsonPropertyName("operationID")]
	public required string OperationId { get; set; }
}
