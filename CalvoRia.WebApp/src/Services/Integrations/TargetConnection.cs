/*
 * Models a connection check's result as one of three cases: reachable, unreachable, or missing a
 * setting.
 */
namespace CalvoRia.WebApp.Services.Integrations;

public abstract record TargetConnection
{
    /// <summary>
    /// The private constructor keeps types outside this record from adding cases.
    /// </summary>
    private TargetConnection() { }
    public sealed record Reachable(string Message, bool Degraded) : TargetConnection;
    public sealed record Unreachable(string Message, string Details) : TargetConnection;
    public sealed record NotConfigured(string SettingLabel) : TargetConnection;
    /// <summary>
    /// A reachable result counts as working even when Degraded is true.
    /// </summary>
    public bool Works => this is Reachable;
}
