namespace RemoteDesktop.Core.Input;

public enum MouseButton { Left, Right, Middle }

/// <summary>
/// The type tells which payload fields apply.
/// </summary>
public enum InputEventType { MouseMove, MouseButton, MouseWheel, KeyPress, TextInput }
