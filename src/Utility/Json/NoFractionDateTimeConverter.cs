using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// Writes UTC-style timestamps without fractional seconds, but reads any round-trip 'O' string.
/// </summary>
public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime))
        {
            throw new FormatException();
        }

        if (Utf8Parser.TryParse(reader.ValueSpan, out DateTime value, out _, 'O'))
        {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // The 'O' format of a DateTime with Kind Utc is 28 bytes, for example
        // 2024-01-02T03:04:05.1234567Z.
        var buffer = new byte[28];
        var formatted = Utf8Formatter.TryFormat(value, buffer, out _, new StandardFormat('O'));
        if (!formatted)
        {
            throw new FormatException();
        }

        var buffer2 = new byte[20];
        // Keeps the first 19 bytes and the final 'Z' and drops the seven fraction digits, giving
        // 2024-01-02T03:04:05Z.
        Buffer.BlockCopy(buffer, 0, buffer2, 0, 19);
        // This assumes the last byte of the buffer is the zone marker, so it only holds for values
        // formatted to exactly 28 bytes.
        Buffer.BlockCopy(buffer, buffer.Length - 1, buffer2, buffer2.Length - 1, 1);
        writer.WriteStringValue(buffer2);
    }
}
