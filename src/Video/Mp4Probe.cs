/*
 * Opens a media file with a Media Foundation source reader and reads streams 0 and 1 to their end,
 * one after the other. It counts video frames and takes the latest video timestamp. For the other
 * stream it takes the end of the last audio sample and the root mean square of the PCM the reader
 * decodes it to. Timestamps come in 100-nanosecond units, so dividing by 1e7 gives seconds.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video;

/// <summary>
/// Read a container back: frame and sample counts, and where the sound and the image each stop.
/// Used to check that picture and sound line up.
/// </summary>
public static class Mp4Probe
{
    /// <param name="AudioRms">every sample, 16-bit; a container carrying nothing counts nothing</param>
    public sealed record Result(int VideoFrames, double AudioSeconds, double LastVideoSeconds, double AudioRms);

    public static Result Read(string path)
    {
        MediaFoundation.Start();
        H264Native.Check(SinkWriterNative.MFCreateSourceReaderFromURL(path, null, out var reader), "MFCreateSourceReaderFromURL");

        try
        {
            int video = 0;
            double audioEnd = 0, last = 0, sum = 0;
            long samples = 0;

            // A stream whose major type is not video is treated as audio.
            for (int stream = 0; stream < 2; stream++)
            {
                // read the stream's major type
                H264Native.Check(reader.GetCurrentMediaType(stream, out var native), "GetCurrentMediaType");
                var major = MediaFoundationNative.MF_MT_MAJOR_TYPE;
                native.GetGUID(ref major, out var kind);
                Marshal.ReleaseComObject(native);
                bool isVideo = kind == MediaFoundationNative.MFMediaType_Video;

                if (!isVideo)
                {
                    // have the source reader decode the audio to PCM
                    H264Native.Check(MediaFoundationNative.MFCreateMediaType(out var pcm), "MFCreateMediaType");
                    var audio = SinkWriterNative.MFMediaType_Audio;
                    var raw = SinkWriterNative.MFAudioFormat_PCM;
                    var subtype = MediaFoundationNative.MF_MT_SUBTYPE;
                    pcm.SetGUID(ref major, ref audio);
                    pcm.SetGUID(ref subtype, ref raw);
                    // A partial type with only major type and subtype set lets the reader choose
                    // the PCM rate and channels; the sums below read its output as 16-bit values.
                    H264Native.Check(reader.SetCurrentMediaType(stream, IntPtr.Zero, pcm), "SetCurrentMediaType(PCM)");
                    Marshal.ReleaseComObject(pcm);
                }

                while (true)
                {
                    int result = reader.ReadSample(stream, 0, out _, out int flags, out long at, out var sample);
                    // A failed read or the end-of-stream flag ends this stream, and the sample is
                    // released before leaving.
                    if (result < 0 || (flags & MediaFoundationNative.MF_SOURCE_READERF_ENDOFSTREAM) != 0)
                    { H264Native.ReleaseSample(sample); break; }
                    // A read with no sample that is not the end is skipped, and the loop reads
                    // again.
                    if (sample is null) continue;

                    sample.GetSampleDuration(out long duration);
                    if (isVideo) { video++; last = Math.Max(last, at / 1e7); }
                    else
                    {
                        audioEnd = Math.Max(audioEnd, (at + duration) / 1e7);
                        var pcm = MemoryMarshal.Cast<byte, short>(H264Native.ReadAll(sample).AsSpan());
                        // Every 16-bit value of every channel counts, so the result is in raw
                        // sample units, up to 32768.
                        for (int i = 0; i < pcm.Length; i++) { sum += (double)pcm[i] * pcm[i]; samples++; }
                    }
                    H264Native.ReleaseSample(sample);
                }
            }
            // With no audio samples the RMS is 0 rather than a division by zero.
            return new Result(video, audioEnd, last, samples > 0 ? Math.Sqrt(sum / samples) : 0);
        }
        finally { Marshal.ReleaseComObject(reader); }
    }
}
