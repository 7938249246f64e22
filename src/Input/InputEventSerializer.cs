/*
 * Turns InputEvent into JSON and back, writing enums by name and not by number. Deserialize throws
 * FormatException when the JSON is the literal null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Core.Input;

public static class InputEventSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(InputEvent e) => JsonSerializer.Serialize(e, Options);

    public static InputEvent Deserialize(string json) =>
        JsonSerializer.Deserialize<InputEvent>(json, Options)
        ?? throw new FormatException("Geçersiz InputEvent JSON");
}
