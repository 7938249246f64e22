/*
 * One flat record has fields for pointer position, mouse buttons, wheel, keys and text, and Type
 * names the kind of event.
 */
namespace RemoteDesktop.Core.Input;

public record InputEvent
{
    public InputEventType Type { get; init; }

    public double X { get; init; }
    public double Y { get; init; }

    public MouseButton Button { get; init; }
    public bool IsPressed { get; init; }

    public int WheelDelta { get; init; }

    public int KeyCode { get; init; }

    public string? Text { get; init; }
}
