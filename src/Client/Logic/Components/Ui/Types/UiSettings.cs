/*
 * UiSettings has no members. UiSettingsChanged names its fields "type" and "value" and marks them
 * to be skipped when writing their defaults, 0 and false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings
{
}

public class UiSettingsChanged
{
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
