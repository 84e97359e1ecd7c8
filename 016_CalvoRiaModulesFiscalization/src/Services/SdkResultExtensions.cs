using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// The <c>Match&lt;TOut&gt;(onValue, onErrors)</c> the day-management adapter calls on the SDK's
/// <see cref="Result{T}"/>, which offers none: the value branch on success, the errors otherwise.
/// </summary>
internal static class SdkResultExtensions
{
    public static TOut Match<TOut>(this Result<FiscalDayOpened> result, Func<FiscalDayOpened, TOut> onValue, Func<IReadOnlyList<Error>, TOut> onErrors) => Fold(result, onValue, onErrors);
    public static TOut Match<TOut>(this Result<FiscalDayClosed> result, Func<FiscalDayClosed, TOut> onValue, Func<IReadOnlyList<Error>, TOut> onErrors) => Fold(result, onValue, onErrors);
    public static TOut Match<TOut>(this Result<FiscalDayStatusResult> result, Func<FiscalDayStatusResult, TOut> onValue, Func<IReadOnlyList<Error>, TOut> onErrors) => Fold(result, onValue, onErrors);
    public static TOut Match<TOut>(this Result<DeviceConfig> result, Func<DeviceConfig, TOut> onValue, Func<IReadOnlyList<Error>, TOut> onErrors) => Fold(result, onValue, onErrors);

    private static TOut Fold<T, TOut>(Result<T> result, Func<T, TOut> onValue, Func<IReadOnlyList<Error>, TOut> onErrors)
        => result.IsSuccess ? onValue(result.Value) : onErrors(result.Errors);
}
