namespace CalvoRia.Modules.Statements.Domain;

using System.ComponentModel.DataAnnotations.Schema;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;

/// <summary>
/// Represents the delivery status of a single distribution attempt.
/// </summary>
public class StatementDistribution : AuditableEntity
{
    /// <summary>
    /// Gets or sets the associated workflow ID
    /// </summary>
    public Guid StatementWorkflowId { get; set; }

    /// <summary>
    /// Gets or sets the distribution channel
    /// </summary>
    public DistributionChannel Channel { get; set; }

    /// <summary>
    /// Gets or sets the distribution status
    /// </summary>
    public DistributionStatus Status { get; set; }

    /// <summary>
    /// Gets or sets when the distribution was attempted (as UTC timestamp in milliseconds)
    /// </summary>
    public long? AttemptedAtTimestamp { get; set; }

    /// <summary>
    /// Gets or sets when the distribution was attempted
    /// </summary>
    [NotMapped]
    public DateTimeOffset? AttemptedAt
    {
        // The stored value is Unix milliseconds in UTC, so an offset passed to the setter is lost,
        // and the getter returns the same instant expressed in UTC.
        get => AttemptedAtTimestamp.FromUnixTimeMilliseconds();
        // Null clears the stored timestamp, and sub-millisecond precision is dropped, so a value
        // that is set and then read back can differ by less than one millisecond.
        set => AttemptedAtTimestamp = value?.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Gets or sets when the distribution completed (as UTC timestamp in milliseconds)
    /// </summary>
    public long? CompletedAtTimestamp { get; set; }

    /// <summary>
    /// Gets or sets when the distribution completed
    /// </summary>
    [NotMapped]
    public DateTimeOffset? CompletedAt
    {
        // These follow the same millisecond UTC conversion as AttemptedAt; only the Timestamp
        // column is mapped to the database.
        get => CompletedAtTimestamp.FromUnixTimeMilliseconds();
        set => CompletedAtTimestamp = value?.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Gets or sets the channel-specific reference ID
    /// </summary>
    public string? ReferenceId { get; set; }

    /// <summary>
    /// Gets or sets the view link for the distributed statement
    /// </summary>
    public string? ViewLink { get; set; }

    /// <summary>
    /// Gets or sets the retry count for this attempt
    /// </summary>
    public int RetryCount { get; set; }

    /// <summary>
    /// Gets or sets the error message if the attempt failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets channel-specific metadata JSON
    /// </summary>
    public string? ChannelMetadataJson { get; set; }

    // === Navigation Properties ===

    /// <summary>
    /// Gets or sets the statement workflow reference
    /// </summary>
    public StatementWorkflow StatementWorkflow { get; set; } = null!;
}
