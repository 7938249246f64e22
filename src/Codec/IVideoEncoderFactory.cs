/*
 * Creates a video encoder for a width and height; a null result means no encoder is available.
 */
namespace RemoteDesktop.Core.Codec;

public interface IVideoEncoderFactory
{
    IVideoEncoder? TryCreate(int width, int height);
}
