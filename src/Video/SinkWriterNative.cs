/*
 * Declares the mfreadwrite.dll exports that create a Media Foundation sink writer and source
 * reader from a file path, and the attribute and type GUIDs used with them. Both functions return
 * an HRESULT as int, which Mp4Probe passes to H264Native.Check.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video;

/// <summary>
/// Media Foundation sink writer and source reader entry points, and the GUIDs and constants used with them.
/// </summary>
static class SinkWriterNative
{
    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSinkWriterFromURL", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, IMFAttributes attributes, out IMFSinkWriter writer);

    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int MFCreateSourceReaderFromURL(string url, IMFAttributes attributes, out IMFSourceReader reader);

    /// <summary>
    /// Attribute key that lets the reader or writer use hardware transforms.
    /// </summary>
    public static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");

    /// <summary>
    /// Attribute key that chooses the container a sink writer produces; the two values below pick
    /// plain or fragmented MPEG-4.
    /// </summary>
    public static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
    public static readonly Guid MFTranscodeContainerType_MPEG4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");

    public static readonly Guid MFTranscodeContainerType_FMPEG4 = new("9ba876f1-419f-4b77-a1e0-35959d9d4004");

    /// <summary>
    /// Audio major type, then the AAC and PCM subtypes.
    /// </summary>
    public static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00aa00389b71");
    /// <summary>
    /// Attributes describing an audio type; for PCM, block alignment is channels times bytes per
    /// sample, so 2 channels of 16 bits give 4, and at 48000 Hz the average is 192000 bytes per
    /// second.
    /// </summary>
    public static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");

    /// <summary>eAVEncH264VProfile_Main.</summary>
    public const int eAVEncH264VProfile_Main = 77;
}
