namespace Telvonex.SagePastel.Bridge.Host.Hosting;

/// <summary>How one secret of bridge-config.json is stored (never its value).</summary>
public enum SecretState
{
    Missing,
    PlainText,
    Encrypted,
    Undecryptable,
}

/// <summary>The state of the TelvonexPastelBridge Windows service as the status page saw it.</summary>
public enum BridgeServiceState
{
    Running,
    Stopped,
    Starting,
    Stopping,
    Other,
    NotInstalled,
    Unknown,
}
