namespace Telvonex.SagePastel.Bridge.Web;

/// <summary>How badly a concern matters to the bridge actually doing its job.</summary>
/// <remarks>A defect in the diagnosis must not be able to masquerade as a defect in the bridge, so
/// anything that only cost information ranks below <see cref="Problem"/>.</remarks>
public enum ConcernLevel
{
    /// <summary>The thing is broken and the bridge is not doing its work.</summary>
    Problem,

    /// <summary>Something is off, but the bridge mostly works.</summary>
    Warning,
}
