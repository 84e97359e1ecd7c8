namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// ZIMRA error codes that mean a submission could not be signed because
/// the device has no fiscal day in a usable state. The literal codes
/// live here, once, with consumers matching on these constant
/// references.
/// </summary>
public static class FiscalDayErrorCodes
{
    /// <summary>
    /// The device has no open fiscal day.
    /// </summary>
    public const string NoOpenDay = "FISCAL_DAY_NO_OPEN_DAY";

    /// <summary>
    /// A fiscal day exists but is not open.
    /// </summary>
    public const string NotOpen = "FISCAL_DAY_NOT_OPEN";

    /// <summary>
    /// The fiscal day has expired.
    /// </summary>
    public const string Expired = "FISCAL_DAY_FISCAL_DAY_EXPIRED";

    /// <summary>
    /// Whether a server error code means "this device is not fiscalized
    /// for signing right now" — i.e. the no-open-day class, where
    /// auto-open should be tried. Used by callers that classify a
    /// <see cref="Error"/> by its ZIMRA code.
    /// </summary>
    /// <param name="code">The ZIMRA error code, or null.</param>
    public static bool IsSigningRefusedForDayState(string? code)
        => code is NoOpenDay or NotOpen or Expired;
}
