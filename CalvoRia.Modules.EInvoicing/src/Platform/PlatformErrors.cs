using ErrorOr;

namespace CalvoRia.Modules.EInvoicing.Platform;

/// <summary>
/// Error codes for the e-invoicing platform seam. Names stay <c>EInvoicing.*</c>.
/// </summary>
public static class PlatformErrors
{
    /// <summary>
    /// Callers match on these code strings, so renaming a constant is harmless but changing its
    /// value breaks matching. NotLinkedError uses the Unauthorized error type.
    /// </summary>
    public const string NotLinked = "EInvoicing.NotLinked";
    public const string Unauthorized = "EInvoicing.Unauthorized";
    public const string Forbidden = "EInvoicing.Forbidden";
    public const string Rejected = "EInvoicing.Rejected";
    public const string NotSupported = "EInvoicing.NotSupported";
    public const string Unreachable = "EInvoicing.Unreachable";

    /// <summary>
    /// The error returned while no council is linked to the e-invoicing platform.
    /// </summary>
    public static Error NotLinkedError()
        => Error.Unauthorized(NotLinked, "No council is linked to the e-invoicing platform. Link one on Integrations → E-Invoicing → Connection.");
}
