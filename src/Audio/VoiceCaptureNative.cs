/*
 * Interop definitions for driving a voice-capture media object with echo-cancellation settings:
 * its class id, property keys and values, media type GUIDs, and an unmanaged output buffer exposed
 * through IMediaBuffer. Each property key pairs one shared format GUID with a small index. Values
 * are written as PropVariant structures of type VT_I4 or VT_BOOL.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Audio;

internal static class VoiceCaptureNative {
    public const int SINGLE_CHANNEL_AEC = 0, SINGLE_CHANNEL_NSAGC = 5;
    public const ushort VT_I4 = 3, VT_BOOL = 11;
    public const int DMO_OUTPUT_DATA_BUFFERF_INCOMPLETE = 0x01000000;
    public static readonly Guid CLSID_CWMAudioAEC = new("745057c7-f353-4f2d-a7ee-58434477730e");
    static readonly Guid AecProperties = new("6f52c567-0360-4bd2-9617-ccbf1421c939");
    public static PropertyKey SystemMode => new(AecProperties, 2);      // MODE
    public static PropertyKey DmoSourceMode => new(AecProperties, 3);   // DMO_SOURCE_MODE
    public static PropertyKey FeatureMode => new(AecProperties, 5);     // FEATURE_MODE
    public static PropertyKey FeatureAes => new(AecProperties, 10);
    public static readonly Guid MEDIATYPE_Audio = new("73647561-0000-0010-8000-00aa00389b71");
    public static readonly Guid MEDIASUBTYPE_PCM = new("00000001-0000-0010-8000-00aa00389b71");
    public static readonly Guid FORMAT_WaveFormatEx = new("05589f81-c356-11ce-bf01-00aa0055595a");
    /// <summary>
    /// Only negative HRESULTs throw, so nonzero success codes pass. The exception message names the
    /// step and gives the code in hex.
    /// </summary>
    public static void Check(int hr, string step) { if (hr < 0) throw new COMException($"{step}: 0x{hr:X8}", hr); }
}

/// <summary>Özellik anahtarı: biçim kimliği ve özellik numarası.</summary>
internal readonly struct PropertyKey {
    public readonly Guid FormatId;
    public readonly int PropertyId;
    public PropertyKey(Guid fmtid, int pid) { FormatId = fmtid; PropertyId = pid; }
}

/// <summary>Özellik değişkeni. Alanlar ofset 8'de: vt + 3 ayırıcı + ilk 8 bayt union.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PropVariant {
    [FieldOffset(0)] public ushort Type;
    [FieldOffset(8)] public int IntValue;
    [FieldOffset(8)] public short BoolValue;
    public static PropVariant Int(int value) => new() { Type = VoiceCaptureNative.VT_I4, IntValue = value };
    /// <summary>
    /// True is stored as -1, the VARIANT_BOOL convention, and false as 0.
    /// </summary>
    public static PropVariant Bool(bool value) => new() { Type = VoiceCaptureNative.VT_BOOL, BoolValue = (short)(value ? -1 : 0) };
}

/// <summary>DMO çıkışı için yönetilmeyen bellekte tutulan arabellek.</summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class NativeMediaBuffer : IMediaBuffer, IDisposable {
    IntPtr _data;
    readonly int _capacity;
    public int Length { get; private set; }
    public NativeMediaBuffer(int capacity) { _capacity = capacity; _data = Marshal.AllocHGlobal(capacity); }
    /// <summary>
    /// A length outside 0..capacity is refused with a failure HRESULT and leaves Length unchanged.
    /// </summary>
    public int SetLength(int length) => (length < 0 || length > _capacity) ? unchecked((int)0x80070057) : SetLengthCore(length);
    int SetLengthCore(int length) { Length = length; return 0; }
    public int GetMaxLength(out int length) { length = _capacity; return 0; }
    /// <summary>
    /// Either out pointer may be null and is then skipped. The pointer written out lets native code
    /// write straight into _data.
    /// </summary>
    public int GetBufferAndLength(IntPtr buffer, IntPtr length) {
        if (buffer != IntPtr.Zero) Marshal.WriteIntPtr(buffer, _data);
        if (length != IntPtr.Zero) Marshal.WriteInt32(length, Length);
        return 0;
    }
    /// <summary>
    /// Copies only the first Length bytes; the target must be at least that long or the span copy
    /// throws.
    /// </summary>
    public unsafe void CopyTo(Span<byte> target) => new ReadOnlySpan<byte>((void*)_data, Length).CopyTo(target);
    /// <summary>
    /// A second call does nothing because _data is cleared after freeing.
    /// </summary>
    public void Dispose() { if (_data == IntPtr.Zero) return; Marshal.FreeHGlobal(_data); _data = IntPtr.Zero; }
}
