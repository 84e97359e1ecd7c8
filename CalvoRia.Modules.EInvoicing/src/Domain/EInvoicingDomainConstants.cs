/*
 * Defines the states a counter transaction can be in, the labels for each kind of pushed record,
 * and the key names for stored sync state.
 */
namespace CalvoRia.Modules.EInvoicing.Domain;

/// <summary>The states of a counter transaction.</summary>
public enum CounterTransactionStatus
{
    /// <summary>
    /// Pending is 0, so it is the value of an unset status.
    /// </summary>
    Pending = 0,
    Posted = 1,
    Held = 2,
    NeedsAttention = 3,
}

/// <summary>Kind labels for pushed records.</summary>
public static class PushedRecordKinds
{
    public const string Buyer = "buyer";
    public const string Product = "product";
    public const string Provider = "provider";
    public const string Standing = "standing";
}

/// <summary>Sync state keys.</summary>
public static class SyncStateNames
{
    public const string StandingCursor = "standing-cursor";
    /// <summary>
    /// Both run keys share the "last-run:" prefix.
    /// </summary>
    public const string LastMasterDataRun = "last-run:master-data";
    public const string LastStandingRun = "last-run:standing";
    /// <summary>
    /// The trailing colon lets a name be appended directly, as in "capability:" + name.
    /// </summary>
    public const string CapabilityPrefix = "capability:";
}
