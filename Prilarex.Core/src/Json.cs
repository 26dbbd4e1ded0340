/*
 * Holds the shared JSON settings: web defaults, strict numbers, enums written by name, and
 * decimals written as invariant-culture strings. The nullable converter reuses the plain converter
 * for reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilarex.Core;

/// <summary>The wire format. Decimals travel as strings, never floats.</summary>
public static class Json
{
    private static JsonSerializerOptions Create() => new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.Strict,
        Converters =
        {
            new DecimalStringConverter(),
            new NullableDecimalStringConverter(),
            new JsonStringEnumConverter(),
        }
    };

    /// <summary>
    /// Built once and shared. Licence signs and parses its bodies with these options, so any change
    /// here changes the signed bytes and breaks existing signatures.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();

    public sealed class DecimalStringConverter : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            // A JSON number such as 1.5 is rejected, so a decimal can never arrive through a
            // float.
            if (r.TokenType != JsonTokenType.String)
                throw new JsonException("Exact decimals must be JSON strings.");
            // NumberStyles.Number accepts "1,234.50" as 1234.50, but "1e3" throws FormatException.
            return decimal.Parse(r.GetString()!, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
        }
        public override void Write(Utf8JsonWriter w, decimal v, JsonSerializerOptions o)
            => w.WriteStringValue(v.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public sealed class NullableDecimalStringConverter : JsonConverter<decimal?>
    {
        /// <summary>
        /// Any token that is not null goes to the plain reader, so a number token still throws.
        /// </summary>
        public override decimal? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
            => r.TokenType == JsonTokenType.Null ? null : new DecimalStringConverter().Read(ref r, typeof(decimal), o);
        public override void Write(Utf8JsonWriter w, decimal? v, JsonSerializerOptions o)
        {
            if (v is null) w.WriteNullValue();
            else w.WriteStringValue(v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
