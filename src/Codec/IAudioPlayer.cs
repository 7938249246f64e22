using System;

namespace RemoteDesktop.Core.Codec;

/// <summary>
/// Audible playback sink for inbound session audio.
/// </summary>
public interface IAudioPlayer : IDisposable
{
    /// <summary>
    /// Receives each inbound session audio packet for audible playback.
    /// </summary>
    void Enqueue(AudioPacket packet);
}
