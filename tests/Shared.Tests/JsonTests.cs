/*
 * Pins down the JSON helpers in Shared.Utility.Json. These are the ToJson and ToObject extensions
 * with their default naming and error wrapping, JsonEnumMemberJsonConverter's use of
 * JsonPropertyName on enum members, NoFractionDateTimeConverter's second-precision output, and
 * SafeJson.TryNormalize. The private Person and Mode types exist only as inputs for these checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Tests;

public class JsonTests
{
    private class Person
    {
        public string? FirstName { get; set; }
    }

    private enum Mode
    {
        /// <summary>
        /// This attribute sets the member's JSON text; None has no attribute, so its C# name is
        /// written instead.
        /// </summary>
        [JsonPropertyName("udp-tcp")] UdpTcp,
        None
    }

    private static readonly JsonSerializerOptions EnumOptions = new()
    {
        Converters = { new JsonEnumMemberJsonConverter<Mode>() }
    };

    [Fact]
    public void Serializer_UsesCamelCaseOnlyWithoutCustomOptions()
    {
        Assert.Equal("{\"firstName\":\"Ada\"}", new Person { FirstName = "Ada" }.ToJson());
        Assert.Equal("Ada", "{\"firstName\":\"Ada\"}".ToObject<Person>().FirstName);
        // Passing Serializer.IndentedJson as options drops the camel-case naming, so the property
        // keeps its C# name.
        Assert.Contains("\"FirstName\"", new Person { FirstName = "Ada" }.ToJson(Serializer.IndentedJson));
    }

    [Fact]
    public void Serializer_WrapsJsonErrorsAsFormatExceptionWithInput()
    {
        var exception = Assert.Throws<FormatException>(() => "{not json".ToObject<Person>());
        Assert.Contains("{not json", exception.Message);
        // The FormatException keeps the original JsonException as its inner exception, along with
        // the failing input in its message.
        Assert.IsAssignableFrom<JsonException>(exception.InnerException);
    }

    [Fact]
    public void EnumConverter_WritesPropertyNamesAndReadsIgnoringCase()
    {
        Assert.Equal("\"udp-tcp\"", JsonSerializer.Serialize(Mode.UdpTcp, EnumOptions));
        Assert.Equal("\"None\"", JsonSerializer.Serialize(Mode.None, EnumOptions));
        Assert.Equal(Mode.UdpTcp, JsonSerializer.Deserialize<Mode>("\"UDP-TCP\"", EnumOptions));
        Assert.Equal(Mode.None, JsonSerializer.Deserialize<Mode>("\"none\"", EnumOptions));
        // The member name of an attributed value is rejected even though matching ignores case;
        // only its attribute name is accepted.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Mode>("\"UdpTcp\"", EnumOptions));
    }

    [Fact]
    public void NoFractionDateTimeConverter_DropsFractionsAndReadsRoundTrip()
    {
        var options = new JsonSerializerOptions { Converters = { new NoFractionDateTimeConverter() } };
        var value = new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
        Assert.Equal("\"2024-01-02T03:04:05Z\"", JsonSerializer.Serialize(value, options));
        // Reading keeps a fraction that is present in the input; only writing drops it. The result
        // is turned to UTC before the comparison.
        Assert.Equal(value, JsonSerializer.Deserialize<DateTime>("\"2024-01-02T03:04:05.6780000Z\"", options).ToUniversalTime());
        // A round trip loses the 678 ms: 03:04:05.678 is written as 03:04:05 and is read back
        // without a fraction.
        Assert.Equal(value.AddMilliseconds(-678), JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(value, options), options));

        var local = value.ToLocalTime();
        // A local time is written with its offset, in the form yyyy-MM-ddTHH:mm:sszzz, for example
        // ending in +01:00.
        Assert.Equal($"{local:yyyy-MM-ddTHH:mm:sszzz}", JsonSerializer.Deserialize<string>(JsonSerializer.Serialize(local, options)));
        // Unspecified kind gets neither a Z nor an offset.
        Assert.Equal("\"2024-01-02T03:04:05\"", JsonSerializer.Serialize(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), options));
    }

    [Fact]
    public void SafeJson_NormalizesValidJsonAndRejectsTheRest()
    {
        Assert.Equal("{\"a\":[1,2]}", SafeJson.TryNormalize("{ \"a\" : [ 1, 2 ] }"));
        // Input of only whitespace and truncated JSON both give null instead of throwing.
        Assert.Null(SafeJson.TryNormalize("  "));
        Assert.Null(SafeJson.TryNormalize("{\"a\":"));
    }
}
