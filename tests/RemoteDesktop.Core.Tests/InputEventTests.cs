/*
 * Checks that InputEventSerializer round-trips mouse and text events, writing enums by name and
 * keeping non-ASCII text intact, and that a JSON null is reported as a FormatException rather than
 * returned as a null event.
 */
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Core.Tests;

public class InputEventTests
{
    [Fact]
    public void Input_events_round_trip_with_enum_names()
    {
        var click = new InputEvent { Type = InputEventType.MouseButton, X = 0.25, Y = 0.75, Button = MouseButton.Right, IsPressed = true };
        var text = new InputEvent { Type = InputEventType.TextInput, Text = "ğüş" };

        var json = InputEventSerializer.Serialize(click);
        Assert.Contains("\"Right\"", json);
        Assert.Equal(click, InputEventSerializer.Deserialize(json));
        Assert.Equal(text, InputEventSerializer.Deserialize(InputEventSerializer.Serialize(text)));
    }

    [Fact]
    public void Null_input_event_is_a_format_error()
    {
        Assert.Throws<FormatException>(() => InputEventSerializer.Deserialize("null"));
    }
}
