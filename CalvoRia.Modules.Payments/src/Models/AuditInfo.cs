/*
 * Immutable record of optional timestamps, a status, a processing location and a free-form
 * string-keyed map of further audit values.
 */
namespace CalvoRia.Modules.Payments.Models;

public record AuditInfo
{
    public DateTimeOffset? CreatedDate { get; init; }
    public DateTimeOffset? PostedDate { get; init; }
    public DateTimeOffset? LastModifiedDate { get; init; }
    public string? Status { get; init; }
    public string? ProcessingLocation { get; init; }
    public Dictionary<string, object>? AuditFields { get; init; }
}
