using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// Writes round-trip 'O' timestamps without fractional seconds, and reads them with or without the
/// fraction.
/// </summary>
public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime))
        {
            throw new FormatException();
        }

        if (reader.TryGetDateTime(out var value))
        {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // The 'O' format is at most 33 bytes: 27 up to the seven fraction digits, then 'Z' (Kind
        // Utc), an offset such as +01:00 (Kind Local) or nothing (Kind Unspecified).
        var buffer = new byte[33];
        var formatted = Utf8Formatter.TryFormat(value, buffer, out var written, new StandardFormat('O'));
        if (!formatted)
        {
            throw new FormatException();
        }

        var withoutFraction = new byte[written - 8];
        // Keeps the first 19 bytes and the zone after the fraction and drops the point and the
        // seven fraction digits, giving 2024-01-02T03:04:05Z.
        Buffer.BlockCopy(buffer, 0, withoutFraction, 0, 19);
        Buffer.BlockCopy(buffer, 27, withoutFraction, 19, written - 27);
        writer.WriteStringValue(withoutFraction);
    }
}
