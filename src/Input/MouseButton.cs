/*
 * Names the three mouse buttons the input code tells apart: left, right and middle.
 */
namespace RemoteDesktop.Core.Input;

public enum MouseButton { Left, Right, Middle }
