using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

// Lenient readers for the API's loosely-typed fields: the same value may arrive as a
// number, a numeric string, true/false or "1"/"0" depending on the backend route.

/// <summary>Reads an int from a number, a numeric string or a boolean; anything else is 0.</summary>
public sealed class FlexibleIntConverter : JsonConverter<int>
{
    /// <summary>
    /// The cast truncates toward zero: "2.9" gives 2 and -2.9 gives -2.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => (int)(FlexibleReader.Number(ref reader) ?? 0);

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

/// <summary>Like <see cref="FlexibleIntConverter"/>, but null (or unreadable) stays null.</summary>
public sealed class FlexibleIntNullableConverter : JsonConverter<int?>
{
    /// <summary>
    /// Lets Read see JSON null tokens, which come back as null.
    /// </summary>
    public override bool HandleNull => true;

    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FlexibleReader.Number(ref reader) is { } d ? (int)d : null;

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is { } v) writer.WriteNumberValue(v);
        else writer.WriteNullValue();
    }
}

/// <summary>Reads a double from a number, a numeric string or a boolean; null stays null.</summary>
public sealed class FlexibleDoubleNullableConverter : JsonConverter<double?>
{
    public override bool HandleNull => true;

    public override double? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FlexibleReader.Number(ref reader);

    public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
    {
        if (value is { } v) writer.WriteNumberValue(v);
        else writer.WriteNullValue();
    }
}

/// <summary>Reads true/false, a number (non-zero is true) or a string ("true", "1", "yes").</summary>
public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.String:
                var s = reader.GetString()?.Trim().ToLowerInvariant();
                // Anything other than "true", "yes", "on" or a non-zero number is false. "no",
                // "off", "0", "" and "0.0" all give false, while "2" gives true.
                return s is "true" or "yes" or "on"
                    || (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n != 0);
            case JsonTokenType.Number: return reader.GetDouble() != 0;
            default:
                // Objects and arrays are skipped whole, so the reader ends past the value. A null
                // token also lands here and gives false.
                reader.Skip();
                return false;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);
}

/// <summary>Reads a JSON array element by element and drops the elements that fail to
/// parse, so one malformed row never costs the whole list.</summary>
public sealed class LossyListConverter<T> : JsonConverter<List<T>>
{
    public override List<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new List<T>();
        // A null or an object where an array belongs yields an empty list.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return result;
        }
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // ParseValue consumes the whole element, so the next Read moves on to the next
            // element.
            using var element = JsonDocument.ParseValue(ref reader);
            try
            {
                // Passing options keeps the converters on T's properties working for each row. A
                // row that reads as null is dropped.
                if (element.RootElement.Deserialize<T>(options) is { } item) result.Add(item);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                // Skip the bad row; the rest of the list still loads.
            }
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<T> value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value.ToArray(), options);
}

internal static class FlexibleReader
{
    /// <summary>The current token as a number, or null for null, empty or unreadable values.</summary>
    public static double? Number(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number: return reader.GetDouble();
            case JsonTokenType.True: return 1;
            case JsonTokenType.False: return 0;
            case JsonTokenType.String:
                var s = reader.GetString()?.Trim();
                // The numeric parse comes first, so "1e3" gives 1000. Float allows a sign, a
                // decimal point, an exponent and surrounding whitespace, but not thousands
                // separators, so "1,000" falls through to null.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                return s?.ToLowerInvariant() switch { "true" => 1, "false" => 0, _ => null };
            default:
                // Skip moves past a whole object or array so the caller's position stays valid.
                reader.Skip();
                return null;
        }
    }
}
