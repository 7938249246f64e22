/*
 * Declares the Media Foundation entry points for startup, shutdown, media types, attributes,
 * device enumeration and source readers, with the attribute keys and constants passed to them.
 * Each function returns its HRESULT as an int and leaves checking to the caller.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video;

// Media Foundation platform calls and attribute keys.
internal static class MediaFoundationNative
{
    /// <summary>
    /// Version and startup flag that MediaFoundation.Start passes together to MFStartup.
    /// </summary>
    public const int MF_VERSION = 0x00020070;
    public const int MFSTARTUP_LITE = 0x1;
    /// <summary>
    /// Special stream index and reader flag values for source reader calls.
    /// </summary>
    public const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = unchecked((int)0xFFFFFFFC);
    public const int MF_SOURCE_READERF_ENDOFSTREAM = 0x00000002;

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    /// <summary>
    /// initialSize is only a starting capacity; Mp4Writer passes 2 for the two attributes it sets.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out IMFMediaType type);

    /// <summary>
    /// The activation objects come back as a raw pointer plus a count rather than a marshalled
    /// array.
    /// </summary>
    [DllImport("mf.dll", ExactSpelling = true)]
    public static extern int MFEnumDeviceSources(IMFAttributes attributes, out nint activateArray, out int count);

    /// <summary>
    /// The media source is passed as a raw pointer; attributes may be null.
    /// </summary>
    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    public static extern int MFCreateSourceReaderFromMediaSource(nint source, IMFAttributes? attributes, out IMFSourceReader reader);

    public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

    /// <summary>
    /// Media type keys and values; H264Encoder and Mp4Writer take major type, subtype and frame
    /// size from here.
    /// </summary>
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid IID_IMFMediaSource = new("279a808d-aec7-40c8-9c6b-a6b492c78a66");
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
}
