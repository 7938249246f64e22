/*
 * Captures what the default render endpoint is playing through WASAPI shared-mode loopback and
 * turns it into 20 ms packets of 16-bit mono samples at the requested rate. The constructor starts
 * a background MTA thread. On that thread Capture initialises COM, then walks the enumerator, the
 * default endpoint, the audio client and the capture client, recording the first failing step in
 * Problem. Pump then polls for packets and feeds each one to Convert, which downmixes, averages
 * down to the target rate and fires the callback whenever a packet fills. All COM objects are
 * released on that same thread before CoUninitialize.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Audio;

/// <summary>Varsayılan hoparlör akışını okuyan WASAPI loopback; sesi mono 16 bit parçalara indirir.</summary>
public sealed class SystemAudioCapture : IDisposable {
    const uint COINIT_MULTITHREADED = 0, CLSCTX_ALL = 23;
    const int eRender = 0, eConsole = 0;
    const int AUDCLNT_SHAREMODE_SHARED = 0;
    const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x20000, AUDCLNT_BUFFERFLAGS_SILENT = 2;
    const long BufferDuration = 2000000;     // 200 ms, 100 ns biriminde
    const ushort WAVE_FORMAT_EXTENSIBLE = 0xFFFE;
    readonly Action<short[]> _onPacket;
    readonly Thread _worker;
    readonly ManualResetEventSlim _stopping = new(false);
    /// <summary>
    /// Holds one packet, which is 160 samples at 8000 Hz. The same array is handed to every
    /// callback, so a receiver must copy it to keep it.
    /// </summary>
    readonly short[] _packet;
    readonly int _rate;
    /// <summary>
    /// Resampler state that carries over between Convert calls. _packetFill is the next write
    /// index, _phase accumulates the rate ratio, and _sum/_count collect the input frames averaged
    /// into the next output sample.
    /// </summary>
    int _packetFill;
    double _phase, _sum;
    int _count;
    int _disposed;
    public bool Running { get; private set; }
    public string? Problem { get; private set; }
    public SystemAudioCapture(Action<short[]> onPacket, int sampleRate = 8000) {
        _onPacket = onPacket; _rate = sampleRate;
        _packet = new short[sampleRate * 20 / 1000];
        _worker = new Thread(Capture) { IsBackground = true, Name = "DeskWarp sistem sesi", Priority = ThreadPriority.AboveNormal };
        _worker.SetApartmentState(ApartmentState.MTA);
        _worker.Start();
    }
    void Capture() {
        WasapiNative.CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
        WasapiNative.IAudioClient? client = null;
        WasapiNative.IAudioCaptureClient? capture = null;
        IntPtr formatPtr = IntPtr.Zero;
        // Kept here so the finally releases them too, before CoUninitialize.
        object? enumeratorObject = null, deviceObject = null;
        try {
            var clsid = WasapiNative.MMDeviceEnumeratorClsid;
            var enumeratorIid = typeof(WasapiNative.IMMDeviceEnumerator).GUID;
            int hr = WasapiNative.CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_ALL, ref enumeratorIid, out var enumerator);
            enumeratorObject = enumerator;
            // Fail stores the step name and the HRESULT as eight hex digits, and the early return
            // still runs the finally block.
            if (hr != 0) { Fail("enumerator", hr); return; }
            hr = ((WasapiNative.IMMDeviceEnumerator)enumerator).GetDefaultAudioEndpoint(eRender, eConsole, out var device);
            deviceObject = device;
            if (hr != 0) { Fail("endpoint", hr); return; }
            var id = WasapiNative.IAudioClientIid;
            hr = device.Activate(ref id, CLSCTX_ALL, IntPtr.Zero, out var clientObject);
            if (hr != 0) { Fail("activate", hr); return; }
            client = (WasapiNative.IAudioClient)clientObject;
            hr = client.GetMixFormat(out formatPtr);
            if (hr != 0) { Fail("mixformat", hr); return; }
            var format = Marshal.PtrToStructure<WasapiNative.WaveFormatEx>(formatPtr);
            bool isFloat = IsFloat(format, formatPtr);
            // Loopback on a render endpoint makes the capture client return the mixed output
            // stream. The engine's own mix format is passed unchanged, so Convert must decode
            // whatever sample type and channel count it reports.
            hr = client.Initialize(AUDCLNT_SHAREMODE_SHARED, AUDCLNT_STREAMFLAGS_LOOPBACK, BufferDuration, 0, formatPtr, IntPtr.Zero);
            if (hr != 0) { Fail("initialize", hr); return; }
            var serviceId = WasapiNative.IAudioCaptureClientIid;
            hr = client.GetService(ref serviceId, out var captureObject);
            if (hr != 0) { Fail("service", hr); return; }
            capture = (WasapiNative.IAudioCaptureClient)captureObject;
            hr = client.Start();
            if (hr != 0) { Fail("start", hr); return; }
            Running = true;
            Pump(capture, format, isFloat);
        } catch (Exception ex) { Problem = ex.GetType().Name; } finally {
            Running = false;
            try { client?.Stop(); } catch { }
            // The mix format came from GetMixFormat, which allocates it with the COM task
            // allocator, so CoTaskMemFree releases it.
            if (formatPtr != IntPtr.Zero) WasapiNative.CoTaskMemFree(formatPtr);
            if (capture is not null) Marshal.ReleaseComObject(capture);
            if (client is not null) Marshal.ReleaseComObject(client);
            if (deviceObject is not null) Marshal.ReleaseComObject(deviceObject);
            if (enumeratorObject is not null) Marshal.ReleaseComObject(enumeratorObject);
            WasapiNative.CoUninitialize();
        }
    }
    void Pump(WasapiNative.IAudioCaptureClient capture, WasapiNative.WaveFormatEx format, bool isFloat) {
        int channels = Math.Max(1, (int)format.nChannels), bytesPerSample = Math.Max(1, format.wBitsPerSample / 8);
        // ratio is output frames per input frame; for example, 8000 / 48000 = 1/6.
        double ratio = (double)_rate / format.nSamplesPerSec;
        while (!_stopping.IsSet) {
            if (capture.GetNextPacketSize(out uint frames) != 0) return;
            // With nothing queued, the thread waits 10 ms on the stop event, so Dispose wakes it
            // at once.
            if (frames == 0) { _stopping.Wait(10); continue; }
            while (frames > 0 && !_stopping.IsSet) {
                if (capture.GetBuffer(out IntPtr data, out uint available, out uint flags, out _, out _) != 0 || available == 0) break;
                bool silent = (flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0;
                Convert(data, (int)available, channels, bytesPerSample, isFloat, silent, ratio);
                capture.ReleaseBuffer(available);
                if (capture.GetNextPacketSize(out frames) != 0) return;
            }
        }
    }
    void Convert(IntPtr data, int frames, int channels, int bytesPerSample, bool isFloat, bool silent, double ratio) {
        for (int i = 0; i < frames; i++) {
            double mono = 0;
            if (!silent) {
                for (int c = 0; c < channels; c++) {
                    IntPtr p = data + (i * channels + c) * bytesPerSample;
                    mono += isFloat ? ReadFloat(p, bytesPerSample) : ReadPcm(p, bytesPerSample);
                }
                mono /= channels;
            }
            // Silent buffers still advance the resampler with zeros. At ratio 1/6, _phase reaches
            // 1 on every sixth frame; those six mono values are averaged into one output sample
            // and _phase drops back by 1.
            _sum += mono; _count++; _phase += ratio;
            if (_phase < 1) continue;
            _phase -= 1;
            double value = _count > 0 ? _sum / _count : 0;
            _sum = 0; _count = 0;
            // Samples arrive in about -1..1 and are clamped after scaling, so an overshooting
            // float cannot wrap when cast to short.
            _packet[_packetFill++] = (short)Math.Clamp(value * short.MaxValue, short.MinValue, short.MaxValue);
            // The fill index resets before the callback runs, and callback exceptions are
            // swallowed so capture continues.
            if (_packetFill >= _packet.Length) { _packetFill = 0; try { _onPacket(_packet); } catch { } }
        }
    }
    static double ReadFloat(IntPtr address, int bytesPerSample) => bytesPerSample < 4 ? 0 : Marshal.PtrToStructure<float>(address);
    /// <summary>
    /// Integer PCM is normalised to about -1..1, and 8-bit is unsigned with 128 as zero. Any other
    /// width, such as 24-bit, reads as 0.
    /// </summary>
    static double ReadPcm(IntPtr address, int bytesPerSample) => bytesPerSample switch {
        2 => Marshal.ReadInt16(address) / (double)short.MaxValue,
        4 => Marshal.ReadInt32(address) / 2147483647.0,
        1 => (Marshal.ReadByte(address) - 128) / 128.0,
        _ => 0
    };
    static bool IsFloat(WasapiNative.WaveFormatEx format, IntPtr formatPtr) {
        if (format.wFormatTag == 3) return true;
        if (format.wFormatTag == 1) return false;
        // In the extensible format the 16-byte subformat GUID starts at byte 24, after the 18-byte
        // base, the 2-byte valid-bits field and the 4-byte channel mask. A cbSize of at least 22
        // shows that extension is present.
        if (format.wFormatTag == WAVE_FORMAT_EXTENSIBLE && format.cbSize >= 22) {
            try {
                var bytes = new byte[16];
                Marshal.Copy(formatPtr + 24, bytes, 0, bytes.Length);
                return new Guid(bytes) == WasapiNative.KsDataFormatSubtypeIeeeFloat;
            } catch { }
        }
        // When the tag settles nothing, 32-bit samples are taken as float.
        return format.wBitsPerSample == 32;
    }
    void Fail(string step, int hr) => Problem = $"{step}-0x{hr:X8}";
    public void Dispose() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopping.Set();
        // The worker gets up to two seconds to leave Pump and release its COM objects before the
        // stop event is disposed.
        try { _worker.Join(TimeSpan.FromSeconds(2)); } catch { }
        _stopping.Dispose();
    }
}
