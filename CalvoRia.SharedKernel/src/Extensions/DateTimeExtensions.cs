namespace CalvoRia.SharedKernel.Extensions;

/// <summary>
/// Conversions between the Unix-millisecond columns the entities store and <see cref="DateTimeOffset"/>.
/// </summary>
public static class DateTimeExtensions
{
    public static long UtcNowMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static DateTimeOffset FromUnixTimeMilliseconds(this long milliseconds)
        => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);

    public static DateTimeOffset? FromUnixTimeMilliseconds(this long? milliseconds)
        => milliseconds.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds.Value) : null;
}
