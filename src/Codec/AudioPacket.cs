namespace RemoteDesktop.Core.Codec;

/// <summary>
/// One inbound session audio packet handed to IAudioPlayer.Enqueue.
/// </summary>
public sealed record AudioPacket(byte[] Data, int SampleRate, int Channels);
