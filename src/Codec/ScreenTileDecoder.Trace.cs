namespace RemoteDesktop.Core.Codec;

public sealed partial class ScreenTileDecoder
{
    /// <summary>
    /// One trace line per packet: its number, the frame size, whether it ends the frame, the copy
    /// and tile counts, then the cache puts and hits ApplyTile collected.
    /// </summary>
    private void TraceFrame(TilePacket packet)
    {
        _traceSeq++;
        TraceWrite($"#{_traceSeq} {packet.FrameWidth}x{packet.FrameHeight} final={(packet.IsFinal ? 1 : 0)} " +
            $"copies={packet.Copies?.Count ?? 0} tiles={packet.Tiles.Count}{_traceDetail}");
    }
}
