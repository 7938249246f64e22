namespace RemoteDesktop.Core.Codec;

public interface IVideoEncoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>Encodes one BGRA frame; false while the encoder has no NAL unit to hand out yet.</summary>
    bool TryEncode(byte[] bgra, out byte[] nal);
}
