namespace CalvoRia.Modules.Statements.Services.Channels;

/// <summary>
/// Final outcome of building one SolteVik bill.
/// </summary>
internal enum SoltevikBillBuildStatus
{
    /// <summary>A part set for the account was produced; deliverable.</summary>
    Built,

    /// <summary>
    /// The account's outstanding balance was zero or negative AND the tenant policy suppresses messages in
    /// that case — a deliberate tenant choice, not a build failure.
    /// </summary>
    SkippedNonPositive,

    /// <summary>
    /// Any build failure; SkippedNonPositive is kept separate so that a tenant opt-out is not
    /// counted here.
    /// </summary>
    Error
}
