/*
 * Wraps one Media Foundation H.264 encoder transform so raw NV12 frames go in and encoded frames
 * come out. Create starts Media Foundation, instantiates the transform and runs Configure, which
 * sets codec options, then the output and input media types, then the streaming messages; Encode
 * must come after all of that. Each Encode stamps the frame with a running timestamp, feeds it in
 * and pulls whatever output is ready through Collect, so it may return null while the transform
 * holds frames back. Drain pulls what is left, and Dispose ends streaming and releases the
 * transform, after which Encode throws.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video;

// H.264 encode through the Media Foundation Microsoft H.264 Encoder MFT:
// NV12 in, CBR, low latency, baseline profile, a key frame every
// keyFrameSeconds.
public sealed class H264Encoder : IDisposable
{
    /// <summary>
    /// Null once disposed; Encode and Drain test it to detect disposal.
    /// </summary>
    private IMFTransform? _transform;
    /// <summary>
    /// The same COM object as _transform seen through ICodecAPI, or null when the transform does
    /// not expose that interface.
    /// </summary>
    private ICodecAPI? _codec;
    /// <summary>
    /// Per-frame duration in 100-nanosecond units; 30 fps gives 10,000,000 / 30 = 333,333.
    /// </summary>
    private readonly long _duration;
    /// <summary>
    /// Timestamp of the next input, advanced by _duration on each Encode, so timing assumes a
    /// steady frame rate.
    /// </summary>
    private long _time;
    /// <summary>
    /// Set by RequestKeyFrame and cleared by the next Encode.
    /// </summary>
    private bool _keyRequested;

    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public int Bitrate { get; }

    private H264Encoder(IMFTransform transform, int width, int height, int fps, int bitrate)
    {
        _transform = transform;
        _codec = transform as ICodecAPI;
        Width = width;
        Height = height;
        Fps = fps;
        Bitrate = bitrate;
        // fps must be nonzero or this division throws DivideByZeroException.
        _duration = 10_000_000L / fps;
    }

    public static H264Encoder Create(int width, int height, int fps, int bitrate, int keyFrameSeconds = 4)
    {
        // Odd sizes are rejected before any native work, since NV12 stores chroma at half
        // resolution in both directions.
        if (width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException("Genislik ve yukseklik cift olmali.");

        MediaFoundation.Start();
        var transform = H264Native.Create(H264Native.CLSID_MSH264EncoderMFT, "H.264 kodlayici");
        var encoder = new H264Encoder(transform, width, height, fps, bitrate);
        // If configuration fails, the half-built encoder is disposed so the transform is released
        // before the exception propagates.
        try { encoder.Configure(keyFrameSeconds); return encoder; }
        catch { encoder.Dispose(); throw; }
    }

    private void Configure(int keyFrameSeconds)
    {
        var transform = _transform!;
        // Codec options are set before the media types; SetCodec does nothing when ICodecAPI is
        // absent.
        SetCodec(H264Native.CODECAPI_AVEncCommonRateControlMode, (uint)H264Native.eAVEncCommonRateControlMode_CBR);
        SetCodec(H264Native.MF_LOW_LATENCY, true);
        // GOP length in frames: 30 fps with the default 4 seconds gives 120.
        SetCodec(H264Native.CODECAPI_AVEncMPVGOPSize, (uint)(Fps * keyFrameSeconds));

        // Output before input: the encoder cannot infer H.264 from NV12.
        H264Native.Check(MediaFoundationNative.MFCreateMediaType(out var output), "MFCreateMediaType");
        try
        {
            SetGuid(output, MediaFoundationNative.MF_MT_MAJOR_TYPE, MediaFoundationNative.MFMediaType_Video);
            SetGuid(output, MediaFoundationNative.MF_MT_SUBTYPE, H264Native.MFVideoFormat_H264);
            SetSize(output, MediaFoundationNative.MF_MT_FRAME_SIZE, Width, Height);
            SetSize(output, H264Native.MF_MT_FRAME_RATE, Fps, 1);
            SetSize(output, H264Native.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            SetInt(output, H264Native.MF_MT_AVG_BITRATE, Bitrate);
            SetInt(output, H264Native.MF_MT_INTERLACE_MODE, H264Native.MFVideoInterlace_Progressive);
            SetInt(output, H264Native.MF_MT_MPEG2_PROFILE, H264Native.eAVEncH264VProfile_Base);
            H264Native.Check(transform.SetOutputType(0, output, 0), "SetOutputType");
        }
        finally { Marshal.ReleaseComObject(output); }

        H264Native.Check(MediaFoundationNative.MFCreateMediaType(out var input), "MFCreateMediaType");
        try
        {
            SetGuid(input, MediaFoundationNative.MF_MT_MAJOR_TYPE, MediaFoundationNative.MFMediaType_Video);
            SetGuid(input, MediaFoundationNative.MF_MT_SUBTYPE, H264Native.MFVideoFormat_NV12);
            SetSize(input, MediaFoundationNative.MF_MT_FRAME_SIZE, Width, Height);
            SetSize(input, H264Native.MF_MT_FRAME_RATE, Fps, 1);
            SetSize(input, H264Native.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            SetInt(input, H264Native.MF_MT_INTERLACE_MODE, H264Native.MFVideoInterlace_Progressive);
            H264Native.Check(transform.SetInputType(0, input, 0), "SetInputType");
        }
        finally { Marshal.ReleaseComObject(input); }

        // BEGIN_STREAMING and then START_OF_STREAM tell the transform samples are coming; Encode
        // relies on both having been sent.
        H264Native.Check(transform.ProcessMessage(H264Native.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0), "BEGIN_STREAMING");
        H264Native.Check(transform.ProcessMessage(H264Native.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0), "START_OF_STREAM");
    }

    // Forces a key frame on the next input.
    public void RequestKeyFrame() => _keyRequested = true;

    public EncodedFrame? Encode(ReadOnlySpan<byte> nv12)
    {
        var transform = _transform ?? throw new ObjectDisposedException(nameof(H264Encoder));
        // A longer buffer is accepted and trimmed to the exact frame size below; a shorter one
        // throws.
        if (nv12.Length < Nv12.Size(Width, Height))
            throw new ArgumentException("NV12 tamponu kisa.");

        if (_keyRequested)
        {
            _keyRequested = false;
            // The forced key frame applies to the sample submitted just below; without ICodecAPI
            // the flag is still cleared and nothing is forced.
            SetCodec(H264Native.CODECAPI_AVEncVideoForceKeyFrame, 1u);
        }

        var sample = H264Native.NewSample(nv12[..Nv12.Size(Width, Height)], _time, _duration);
        // The timestamp advances before ProcessInput, so an input that fails still uses up a time
        // slot.
        _time += _duration;
        try { H264Native.Check(transform.ProcessInput(0, sample, 0), "ProcessInput"); }
        finally { H264Native.ReleaseSample(sample); }
        return Collect(transform);
    }

    // Returns the frames the encoder still holds.
    public IReadOnlyList<EncodedFrame> Drain()
    {
        var frames = new List<EncodedFrame>();
        var transform = _transform;
        // After Dispose there is nothing to drain, so an empty list comes back.
        if (transform == null) return frames;
        // After DRAIN the transform hands out its held frames until it reports it needs more
        // input, at which point Collect returns null and the loop ends.
        H264Native.Check(transform.ProcessMessage(H264Native.MFT_MESSAGE_COMMAND_DRAIN, 0), "DRAIN");
        while (Collect(transform, oneSample: true) is { } frame) frames.Add(frame);
        return frames;
    }

    /// <summary>
    /// Pulls output until the encoder asks for more input and joins every pulled sample into one
    /// EncodedFrame. KeyFrame is true if any of those samples carries CleanPoint. A drain pulls one
    /// sample a call, since each held frame comes out as its own sample.
    /// </summary>
    private static EncodedFrame? Collect(IMFTransform transform, bool oneSample = false)
    {
        List<byte[]>? nals = null;
        var keyFrame = false;
        while (true)
        {
            // TryPull returns the HRESULT instead of throwing, so NEED_MORE_INPUT can end the loop
            // as a normal outcome.
            var hr = H264Native.TryPull(transform, out var sample);
            if (hr == H264Native.MF_E_TRANSFORM_NEED_MORE_INPUT) break;
            H264Native.Check(hr, "ProcessOutput");
            // A success code with no sample also ends the pull.
            if (sample == null) break;
            try
            {
                (nals ??= []).Add(H264Native.ReadAll(sample));
                var extension = H264Native.MFSampleExtension_CleanPoint;
                // If the attribute cannot be read, GetUINT32 fails and keyFrame stays as it was
                // instead of throwing.
                if (sample.GetUINT32(ref extension, out var clean) >= 0 && clean != 0) keyFrame = true;
            }
            finally { H264Native.ReleaseSample(sample); }
            if (oneSample) break;
        }
        // A single sample's bytes are used as they are; several are concatenated in pull order, so
        // samples of 10 and 5 bytes give one 15-byte array.
        return nals == null ? null : new EncodedFrame(nals.Count == 1 ? nals[0] : nals.SelectMany(p => p).ToArray(), keyFrame);
    }

    private void SetCodec(Guid api, object value)
    {
        // Without ICodecAPI the encoder runs on its defaults.
        if (_codec == null) return;
        _codec.SetValue(ref api, ref value);
    }

    private static void SetGuid(IMFMediaType type, Guid key, Guid value)
    {
        H264Native.Check(type.SetGUID(ref key, ref value), "SetGUID");
    }

    private static void SetInt(IMFMediaType type, Guid key, int value)
    {
        H264Native.Check(type.SetUINT32(ref key, value), "SetUINT32");
    }

    private static void SetSize(IMFMediaType type, Guid key, int high, int low)
    {
        // Pack puts high in the upper 32 bits, so frame size is stored as width and height and
        // frame rate as fps over 1.
        H264Native.Check(type.SetUINT64(ref key, H264Native.Pack(high, low)), "SetUINT64");
    }

    public void Dispose()
    {
        var transform = _transform;
        // Fields are cleared first, so a second Dispose returns at once and later Encode calls see
        // a disposed encoder.
        _transform = null;
        _codec = null;
        if (transform == null) return;
        // Errors from ending streaming or releasing are swallowed, so Dispose does not throw.
        try { transform.ProcessMessage(H264Native.MFT_MESSAGE_NOTIFY_END_STREAMING, 0); } catch { }
        try { Marshal.FinalReleaseComObject(transform); } catch { }
    }
}

/// <summary>
/// Data holds the bytes from one Collect call; KeyFrame marks that at least one of the joined
/// samples was a clean point.
/// </summary>
public sealed record EncodedFrame(byte[] Data, bool KeyFrame);
