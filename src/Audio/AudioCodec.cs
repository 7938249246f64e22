namespace RemoteDesktop.Core.Audio;

/// <summary>
/// The codec the voice channel is sending with (VoiceStats.Codec).
/// </summary>
public enum AudioCodec
{
    Pcm,
    Opus
}
