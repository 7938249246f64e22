/*
 * Holds the Media Foundation identifiers, HRESULT checking and sample plumbing shared by
 * H264Encoder and Mp4Writer. NewSample and NewEmptySample build IMFSample objects backed by one
 * memory buffer, ReadAll copies a sample's bytes out, and TryPull makes one ProcessOutput call,
 * supplying the output sample itself unless the transform provides its own. Reference counts are
 * managed by hand: each raw pointer a native call returns is wrapped or queried and then released
 * here, so callers own only the returned wrappers, which they free with ReleaseSample.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video;

// Media Foundation constants and sample helpers for the H.264 transform and
// the MP4 writer.
internal static class H264Native
{
    /// <summary>
    /// Class IDs for Create to activate; the two format GUIDs are media subtypes.
    /// </summary>
    public static readonly Guid CLSID_MSH264EncoderMFT = new("6ca50344-051a-4ded-9779-a43305165e35");
    public static readonly Guid CLSID_MSH264DecoderMFT = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// Attribute keys used with SetUINT32, SetUINT64 and GetUINT32 on media types and samples.
    /// </summary>
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MF_MT_MINIMUM_DISPLAY_APERTURE = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>
    /// Properties set through ICodecAPI.SetValue rather than on a media type.
    /// </summary>
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");

    public const int eAVEncH264VProfile_Base = 66;
    public const int MFVideoInterlace_Progressive = 2;
    public const int eAVEncCommonRateControlMode_CBR = 0;

    /// <summary>
    /// Message codes passed to IMFTransform.ProcessMessage.
    /// </summary>
    public const int MFT_MESSAGE_COMMAND_FLUSH = 0;
    public const int MFT_MESSAGE_COMMAND_DRAIN = 1;
    public const int MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    public const int MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    public const int MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    public const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    /// <summary>
    /// Failure HRESULTs are negative as int; Collect compares NEED_MORE_INPUT directly to end a
    /// pull loop.
    /// </summary>
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    public const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B6);

    /// <summary>
    /// Returns a raw IUnknown pointer, which NewEmptySample wraps and then releases.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateSample(out nint sample);

    /// <summary>
    /// The buffer comes back as a COM wrapper; the sample takes its own reference in AddBuffer.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    public static void Check(int hr, string step)
    {
        // Any negative HRESULT is a failure and becomes an H264Exception carrying the step name
        // and code; zero and positive success codes pass.
        if (hr < 0) throw new H264Exception($"{step}: 0x{hr:X8}", hr);
    }

    /// <summary>
    /// The cast to uint keeps a negative low value from sign-extending into the upper half;
    /// Pack(1920, 1080) puts 1920 in bits 32 to 63 and 1080 in bits 0 to 31.
    /// </summary>
    public static long Pack(int high, int low) => ((long)high << 32) | (uint)low;

    public static unsafe IMFSample NewSample(ReadOnlySpan<byte> data, long time, long duration)
    {
        var sample = NewEmptySample(data.Length);
        Check(sample.GetBufferByIndex(0, out var buffer), "GetBufferByIndex");
        try
        {
            // The pointer is valid only between Lock and Unlock, so the copy stays inside that
            // window.
            Check(buffer.Lock(out var native, out _, out _), "Lock");
            try { data.CopyTo(new Span<byte>((void*)native, data.Length)); }
            finally { buffer.Unlock(); }
            // Records how many bytes of the buffer hold data; a new memory buffer starts with a
            // current length of zero.
            Check(buffer.SetCurrentLength(data.Length), "SetCurrentLength");
        }
        finally { Marshal.ReleaseComObject(buffer); }
        // Times use the same 100-nanosecond units as the durations the callers compute.
        Check(sample.SetSampleTime(time), "SetSampleTime");
        Check(sample.SetSampleDuration(duration), "SetSampleDuration");
        return sample;
    }

    // A sample with one memory buffer of at least one byte.
    public static IMFSample NewEmptySample(int capacity)
    {
        Check(MFCreateSample(out var raw), "MFCreateSample");
        // GetObjectForIUnknown adds its own reference, so the one from MFCreateSample is released
        // at once and the wrapper becomes the sole owner.
        var sample = (IMFSample)Marshal.GetObjectForIUnknown(raw);
        Marshal.Release(raw);
        // A capacity of zero, which a transform may report in cbSize, is raised to one byte.
        Check(MFCreateMemoryBuffer(Math.Max(capacity, 1), out var buffer), "MFCreateMemoryBuffer");
        try { Check(sample.AddBuffer(buffer), "AddBuffer"); }
        finally { Marshal.ReleaseComObject(buffer); }
        return sample;
    }

    public static void ReleaseSample(IMFSample? sample)
    {
        if (sample != null) Marshal.ReleaseComObject(sample);
    }

    public static byte[] ReadAll(IMFSample sample)
    {
        // A sample can hold several buffers; the contiguous view joins them so one copy gets every
        // byte.
        Check(sample.ConvertToContiguousBuffer(out var buffer), "ConvertToContiguousBuffer");
        try
        {
            Check(buffer.Lock(out var native, out _, out var length), "Lock");
            try
            {
                var data = new byte[length];
                // length is the buffer's current length, so only the bytes that hold data are
                // copied.
                Marshal.Copy(native, data, 0, length);
                return data;
            }
            finally { buffer.Unlock(); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }

    public static int TryPull(IMFTransform transform, out IMFSample? output)
    {
        output = null;
        Check(transform.GetOutputStreamInfo(0, out var info), "GetOutputStreamInfo");
        // When the transform allocates its own output samples, pSample must be zero and the filled
        // sample is read back afterwards.
        var allocated = (info.dwFlags & MFT_OUTPUT_STREAM_PROVIDES_SAMPLES) != 0;
        var sample = allocated ? null : NewEmptySample(info.cbSize);
        var raw = sample != null ? RawSample(sample) : nint.Zero;
        var buffers = new MFT_OUTPUT_DATA_BUFFER[1];
        buffers[0].pSample = raw;
        var hr = transform.ProcessOutput(0, 1, buffers, out _);
        // The returned event collection is not used, so its reference is dropped right away.
        if (buffers[0].pEvents != 0) Marshal.Release(buffers[0].pEvents);
        // Drops the extra reference RawSample took; the sample wrapper still holds its own.
        if (raw != 0) Marshal.Release(raw);
        // Failure codes, NEED_MORE_INPUT included, are returned rather than thrown, and any sample
        // allocated here is released.
        if (hr < 0) { ReleaseSample(sample); return hr; }
        if (sample != null) output = sample;
        else if (buffers[0].pSample != 0)
        {
            // A sample the transform supplies arrives as a raw pointer whose reference the caller
            // owns; it is wrapped and that reference released.
            output = (IMFSample)Marshal.GetObjectForIUnknown(buffers[0].pSample);
            Marshal.Release(buffers[0].pSample);
        }
        return hr;
    }

    // QueryInterface hands back its own reference; the caller releases it.
    private static nint RawSample(IMFSample sample)
    {
        var unknown = Marshal.GetIUnknownForObject(sample);
        try
        {
            var iid = IID_IMFSample;
            // ProcessOutput takes an IMFSample pointer, not a bare IUnknown, so the interface is
            // queried explicitly.
            Check(Marshal.QueryInterface(unknown, in iid, out var raw), "QueryInterface(IMFSample)");
            return raw;
        }
        finally { Marshal.Release(unknown); }
    }

    private static readonly Guid IID_IMFSample = new("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4");

    public static IMFTransform Create(Guid clsid, string name)
    {
        // With throwOnError false an unknown class ID gives null and falls through to the
        // exception with code 0.
        var type = Type.GetTypeFromCLSID(clsid, throwOnError: false);
        try
        {
            // A class that activates but is not an IMFTransform also ends at the code-0 exception.
            if (type != null && Activator.CreateInstance(type) is IMFTransform transform) return transform;
        }
        catch (COMException exception)
        { throw new H264Exception($"{name} bulunamadi: 0x{exception.HResult:X8}", exception.HResult); }
        throw new H264Exception(name + " bulunamadi", 0);
    }
}

public sealed class H264Exception(string message, int hresult) : Exception(message)
{
    /// <summary>
    /// The failing HRESULT, or 0 when Create found no usable class.
    /// </summary>
    public int Code { get; } = hresult;
}
