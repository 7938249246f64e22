namespace RemoteDesktop.Core.Codec;

public interface IVideoDecoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>Bir NAL akış birimini çözer; tam kare varsa BGRA (BI_RGB 32bpp) olarak döndürür.</summary>
    bool TryDecode(byte[] nal, out byte[] bgra);
}

/// <summary>
/// Callers must handle null by falling back to another path.
/// </summary>
public interface IVideoDecoderFactory
{
    /// <summary>Çözücü desteklenmiyorsa null.</summary>
    IVideoDecoder? TryCreate(int width, int height);
}
