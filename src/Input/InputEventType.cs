/*
 * Input event kinds, numbered in declaration order from MouseMove 0 to TextInput 4.
 */
namespace RemoteDesktop.Core.Input;

public enum InputEventType { MouseMove, MouseButton, MouseWheel, KeyPress, TextInput }
