/*
 * Converts DateTime values to and from the fiscal server's JSON date text. Writing uses the fixed
 * pattern with the invariant culture, which drops fractions of a second and ignores Kind. Reading
 * tries that pattern first.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Serialization;

/// <summary>ZIMRA dates travel as local CAT time without offset: yyyy-MM-ddTHH:mm:ss.</summary>
public sealed class ZimraDateTimeConverter : JsonConverter<DateTime>
{
    private const string Format = "yyyy-MM-ddTHH:mm:ss";

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString()!;
        // An exact match comes back with Kind Unspecified. The fallback accepts any invariant
        // round-trip text and keeps a UTC or offset Kind when the text carries one.
        return DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact)
            ? exact
            : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
}
