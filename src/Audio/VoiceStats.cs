/*
 * Immutable snapshot of voice-link flags, codec and buffer counters.
 */
namespace RemoteDesktop.Core.Audio;

public readonly record struct VoiceStats(bool Transmitting, AudioCodec Codec, int BufferDepth, int Dropped, int Starved, bool SystemAudio, bool Wideband);
