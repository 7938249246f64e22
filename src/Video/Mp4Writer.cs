/*
 * Records video and mono audio into an MP4 file, letting a Media Foundation sink writer encode the
 * raw input. Create tries a fragmented container first and reopens the path as a plain one if that
 * fails; Open gives each stream its encoded output type and then its raw input type before
 * BeginWriting. After that, WriteVideo and WriteAudio wrap each buffer as a timestamped sample for
 * its stream, Finish finalizes the file at most once, and Dispose finishes if needed and releases
 * the writer.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video;

// Writes NV12 video and 16-bit mono PCM into an .MP4 file through the Media
// Foundation Sink Writer, which encodes them as H.264 and AAC.
public sealed class Mp4Writer : IDisposable
{
    /// <summary>
    /// Sample rate of both the PCM input and the AAC output, and the divisor for audio sample
    /// durations.
    /// </summary>
    public const int AudioRate = 48_000;

    private IMFSinkWriter? _writer;
    /// <summary>
    /// Stream indexes from AddStream, passed back on every WriteSample.
    /// </summary>
    private readonly int _video;
    private readonly int _audio;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Per-frame duration in 100-nanosecond units; 25 fps gives 400,000.
    /// </summary>
    private readonly long _frameDuration;
    /// <summary>
    /// Keeps Finalize_ from being attempted more than once.
    /// </summary>
    private bool _finished;

    // True when the file is fragmented MP4; false when Create() fell back to
    // a plain .mp4.
    public bool Fragmented { get; }

    private Mp4Writer(IMFSinkWriter writer, int video, int audio, int width, int height, int fps, bool fragmented)
    {
        _writer = writer;
        _video = video;
        _audio = audio;
        _width = width;
        _height = height;
        _frameDuration = 10_000_000L / fps;
        Fragmented = fragmented;
    }

    public static Mp4Writer Create(string path, int width, int height, int fps, int videoBitrate,
        int audioBytesPerSecond = 12000)
    {
        if (width % 2 != 0 || height % 2 != 0) throw new ArgumentException("Cift boyut gerekli.");
        MediaFoundation.Start();

        // Fragmented MP4 first, a plain MP4 if that fails.
        try { return Open(path, width, height, fps, videoBitrate, audioBytesPerSecond, true); }
        catch (H264Exception)
        {
            // The failed attempt may have left a partial file; delete errors are ignored so the
            // plain attempt still runs. Only H264Exception triggers this retry; other exceptions
            // propagate.
            try { File.Delete(path); } catch { }
            return Open(path, width, height, fps, videoBitrate, audioBytesPerSecond, false);
        }
    }

    private static Mp4Writer Open(string path, int width, int height, int fps, int videoBitrate,
        int audioBytesPerSecond, bool fragmented)
    {
        Check(MediaFoundationNative.MFCreateAttributes(out var attributes, 2), "MFCreateAttributes");
        IMFSinkWriter? writer = null;
        try
        {
            var guid = SinkWriterNative.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS;
            // Lets the sink writer use hardware encoders.
            attributes.SetUINT32(ref guid, 1);
            guid = SinkWriterNative.MF_TRANSCODE_CONTAINERTYPE;
            var container = fragmented
                ? SinkWriterNative.MFTranscodeContainerType_FMPEG4
                : SinkWriterNative.MFTranscodeContainerType_MPEG4;
            attributes.SetGUID(ref guid, ref container);
            // This call creates the file at path; the container type attribute picks fragmented or
            // plain MP4.
            Check(SinkWriterNative.MFCreateSinkWriterFromURL(path, 0, attributes, out writer), "MFCreateSinkWriterFromURL");

            var video = VideoType(H264Native.MFVideoFormat_H264, width, height, fps);
            Set(video, H264Native.MF_MT_AVG_BITRATE, videoBitrate);
            Set(video, H264Native.MF_MT_MPEG2_PROFILE, 77);
            // The stream is added with its encoded type, then given the raw type it accepts, so
            // the sink writer places an encoder between them.
            Check(writer.AddStream(video, out var videoStream), "AddStream(video)");
            Marshal.ReleaseComObject(video);
            var input = VideoType(H264Native.MFVideoFormat_NV12, width, height, fps);
            Check(writer.SetInputMediaType(videoStream, input, null), "SetInputMediaType(video)");
            Marshal.ReleaseComObject(input);

            var aac = AudioType(SinkWriterNative.MFAudioFormat_AAC);
            // The default of 12,000 bytes per second is 96,000 bits per second of AAC.
            Set(aac, SinkWriterNative.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, audioBytesPerSecond);
            Check(writer.AddStream(aac, out var audioStream), "AddStream(audio)");
            Marshal.ReleaseComObject(aac);
            var pcm = AudioType(SinkWriterNative.MFAudioFormat_PCM);
            // 16-bit mono is 2 bytes per sample frame, and 48,000 × 2 = 96,000 bytes per second.
            Set(pcm, SinkWriterNative.MF_MT_AUDIO_BLOCK_ALIGNMENT, 2);
            Set(pcm, SinkWriterNative.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 96000);
            Check(writer.SetInputMediaType(audioStream, pcm, null), "SetInputMediaType(audio)");
            Marshal.ReleaseComObject(pcm);

            // Samples may be written only after BeginWriting succeeds.
            Check(writer.BeginWriting(), "BeginWriting");
            return new Mp4Writer(writer, videoStream, audioStream, width, height, fps, fragmented);
        }
        catch
        {
            // The writer passes to the new Mp4Writer only on success; on any failure it is
            // released here, while attributes are released either way.
            if (writer != null) Marshal.ReleaseComObject(writer);
            throw;
        }
        finally { Marshal.ReleaseComObject(attributes); }
    }

    private static IMFMediaType VideoType(Guid subtype, int width, int height, int fps)
    {
        // Both the H.264 output and the NV12 input come from here, so they agree on frame size,
        // rate, progressive scan and square pixels.
        Check(MediaFoundationNative.MFCreateMediaType(out var type), "MFCreateMediaType");
        SetGuid(type, MediaFoundationNative.MF_MT_MAJOR_TYPE, MediaFoundationNative.MFMediaType_Video);
        SetGuid(type, MediaFoundationNative.MF_MT_SUBTYPE, subtype);
        Set(type, H264Native.MF_MT_INTERLACE_MODE, H264Native.MFVideoInterlace_Progressive);
        // Width goes in the upper 32 bits and height in the lower.
        Set64(type, MediaFoundationNative.MF_MT_FRAME_SIZE, H264Native.Pack(width, height));
        Set64(type, H264Native.MF_MT_FRAME_RATE, H264Native.Pack(fps, 1));
        Set64(type, H264Native.MF_MT_PIXEL_ASPECT_RATIO, H264Native.Pack(1, 1));
        return type;
    }

    private static IMFMediaType AudioType(Guid subtype)
    {
        Check(MediaFoundationNative.MFCreateMediaType(out var type), "MFCreateMediaType");
        SetGuid(type, MediaFoundationNative.MF_MT_MAJOR_TYPE, SinkWriterNative.MFMediaType_Audio);
        SetGuid(type, MediaFoundationNative.MF_MT_SUBTYPE, subtype);
        Set(type, SinkWriterNative.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        Set(type, SinkWriterNative.MF_MT_AUDIO_SAMPLES_PER_SECOND, AudioRate);
        Set(type, SinkWriterNative.MF_MT_AUDIO_NUM_CHANNELS, 1);
        return type;
    }

    public void WriteVideo(ReadOnlySpan<byte> nv12, long time)
    {
        // Unlike H264Encoder.Encode, the buffer must be exactly one frame; longer ones are
        // rejected too.
        if (nv12.Length != Nv12.Size(_width, _height)) throw new ArgumentException("NV12 boyutu yanlis.");
        Write(_video, nv12, time, _frameDuration);
    }

    public void WriteAudio(ReadOnlySpan<short> pcm, long time)
    {
        // Duration follows from the sample count: 480 samples × 10,000,000 / 48,000 = 100,000
        // ticks, or 10 ms. The shorts are written in the machine's byte order.
        Write(_audio, MemoryMarshal.AsBytes(pcm), time, pcm.Length * 10_000_000L / AudioRate);
    }

    private void Write(int stream, ReadOnlySpan<byte> data, long time, long duration)
    {
        // After Dispose _writer is null and writes throw ObjectDisposedException.
        var writer = _writer ?? throw new ObjectDisposedException(nameof(Mp4Writer));
        var sample = H264Native.NewSample(data, time, duration);
        // Our reference to the sample is released whether or not the write succeeds.
        try { Check(writer.WriteSample(stream, sample), "WriteSample"); }
        finally { H264Native.ReleaseSample(sample); }
    }

    public void Finish()
    {
        if (_finished || _writer == null) return;
        // The flag is set before Finalize_, so a finalize that fails is not retried by Dispose.
        _finished = true;
        Check(_writer.Finalize_(), "Finalize");
    }

    public void Dispose()
    {
        if (_writer == null) return;
        // Finish errors are swallowed here so disposal still releases the writer.
        try { Finish(); } catch { }
        Marshal.ReleaseComObject(_writer);
        _writer = null;
    }

    private static void Set(IMFMediaType type, Guid key, int value) => Check(type.SetUINT32(ref key, value), "SetUINT32");
    private static void Set64(IMFMediaType type, Guid key, long value) => Check(type.SetUINT64(ref key, value), "SetUINT64");
    private static void SetGuid(IMFMediaType type, Guid key, Guid value) => Check(type.SetGUID(ref key, ref value), "SetGUID");
    /// <summary>
    /// Every native failure here surfaces as H264Exception, the type Create's fallback catches.
    /// </summary>
    private static void Check(int hr, string step) => H264Native.Check(hr, step);
}
