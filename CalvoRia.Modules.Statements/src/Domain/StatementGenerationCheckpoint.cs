namespace CalvoRia.Modules.Statements.Domain;

using CalvoRia.SharedKernel.Domain;

/// <summary>
/// Represents a checkpoint marker for resumable statement generation.
/// Tracks the last successfully generated statement by ChartOfAccountId (as a decimal value)
/// for a given period and currency.
/// </summary>
public class StatementGenerationCheckpoint : BaseEntity
{
    /// <summary>
    /// Gets or sets the fiscal year for this checkpoint
    /// </summary>
    public int PeriodYear { get; set; }

    /// <summary>
    /// Gets or sets the fiscal month for this checkpoint
    /// </summary>
    public int PeriodMonth { get; set; }

    /// <summary>
    /// Gets or sets the currency for this checkpoint
    /// </summary>
    public string Currency { get; set; } = null!;

    /// <summary>
    /// Gets or sets the last completed statement account ID (CHART_OF_ACCOUNT_ID as decimal).
    /// </summary>
    public decimal LastCompletedAccount { get; set; }

    /// <summary>
    /// Gets or sets the Unix epoch milliseconds timestamp of the last checkpoint update.
    /// </summary>
    public long LastUpdatedTimestamp { get; set; }
}
