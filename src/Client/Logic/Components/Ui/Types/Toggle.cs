using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// A setting the controller decides: left to the user (None), forced on or off, or shown as an
/// option.
/// </summary>
[JsonConverter(typeof(JsonEnumMemberJsonConverter<Toggle>))]
public enum Toggle
{
    None,
    Enabled,
    Disabled,
    Show
}
