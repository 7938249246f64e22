/*
 * Describes what can be shared, either a monitor or a window, with its label or title as Name.
 */
namespace RemoteDesktop.Core.Capture;

public abstract record class ShareTarget(string Name)
{
    public sealed record class Monitor(int Index, System.Drawing.Rectangle Bounds, string Label) : ShareTarget(Label);
    public sealed record class Window(nint Handle, string Title) : ShareTarget(Title);
}
