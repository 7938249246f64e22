/*
 * Records 16-bit mono PCM from the default waveIn device in 20 ms chunks and passes each chunk to
 * a callback. The constructor opens the device with event notification and queues six buffers. It
 * then starts a background pump thread and only after that starts recording. The pump wakes on the
 * event or every 200 ms and checks each buffer for the done flag. For each done buffer it forwards
 * the recorded bytes, clears the flag and requeues the buffer. Dispose stops and resets the
 * device, waits for the pump, then unprepares headers and closes the device before buffer memory
 * is freed.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Audio;

/// <summary>waveIn — mikrofonu 16 bit mono PCM parçalarıyla okur.</summary>
/// <remarks>
/// Dolan arabellekler olay nesnesiyle haber verilir; DONE biti okuma iş parçacığında yoklanır.
/// </remarks>
public sealed class MicrophoneCapture : IDisposable {
    const int BufferCount = 6;
    readonly Action<byte[]> _onPacket;
    readonly int _packetBytes;
    readonly WaveBuffers _buffers;
    readonly ManualResetEventSlim _stopping;
    readonly AutoResetEvent _ready;
    readonly Thread _worker;
    readonly IntPtr _handle;
    int _disposed;
    public bool Available => _handle != IntPtr.Zero;
    public string? Problem { get; }
    public MicrophoneCapture(Action<byte[]> onPacket, int sampleRate = 8000) {
        _onPacket = onPacket;
        // Gives the bytes in 20 ms of 16-bit mono: at 8000 Hz this is 8000 * 20 / 1000 = 160
        // samples, times 2 = 320 bytes.
        _packetBytes = sampleRate * 20 / 1000 * 2;
        // With no input device the constructor returns before the handle, buffers or thread exist,
        // so Available stays false and no pump runs.
        if (WaveNative.waveInGetNumDevs() <= 0) { Problem = "no-device"; return; }
        _ready = new AutoResetEvent(false);
        _stopping = new ManualResetEventSlim(false);
        var format = WaveNative.WaveFormatEx.Pcm(sampleRate);
        // Device id -1 selects the default wave mapper, and the driver signals _ready each time a
        // queued buffer completes.
        int rc = WaveNative.waveInOpen(out var h, -1, ref format, _ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WaveNative.CALLBACK_EVENT);
        if (rc != 0) { Problem = $"open-failed-{rc}"; _ready.Dispose(); _ready = null; _stopping.Dispose(); _stopping = null; return; }
        _handle = h;
        _buffers = new WaveBuffers(BufferCount, _packetBytes);
        for (int i = 0; i < _buffers.Count; i++) { WaveNative.waveInPrepareHeader(_handle, _buffers.Header(i), Marshal.SizeOf<WaveNative.WaveHdr>()); WaveNative.waveInAddBuffer(_handle, _buffers.Header(i), Marshal.SizeOf<WaveNative.WaveHdr>()); }
        _worker = new Thread(Pump) { IsBackground = true, Name = "DeskWarp mikrofon", Priority = ThreadPriority.AboveNormal };
        _worker.Start();
        WaveNative.waveInStart(_handle);
    }
    void Pump() {
        if (_buffers is null || _ready is null || _stopping is null) return;
        int size = Marshal.SizeOf<WaveNative.WaveHdr>();
        // The same scratch array is passed to every callback call, so a receiver that keeps the
        // data must copy it before the next packet overwrites it.
        var scratch = new byte[_packetBytes];
        while (!_stopping.IsSet) {
            _ready.WaitOne(200);                      // bir arabellek doldu
            // One auto-reset wake can cover several completed buffers, or none after the timeout,
            // so every buffer is checked on each pass.
            for (int i = 0; i < _buffers.Count && !_stopping.IsSet; i++) {
                var hdr = _buffers.Read(i);
                if ((hdr.dwFlags & WaveNative.WHDR_DONE) == 0) continue;
                int recorded = (int)hdr.dwBytesRecorded;
                if (recorded > 0) {
                    _buffers.CopyOut(i, scratch, Math.Min(recorded, scratch.Length));
                    try { _onPacket(scratch); } catch { }
                }
                hdr.dwFlags &= ~WaveNative.WHDR_DONE;
                hdr.dwBytesRecorded = 0;
                _buffers.Write(i, hdr);
                WaveNative.waveInAddBuffer(_handle, _buffers.Header(i), size);
            }
        }
    }
    public void Dispose() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;     // Dispose iki yoldan gelebiliyor
        _stopping?.Set();
        if (_handle != IntPtr.Zero) {
            try { WaveNative.waveInStop(_handle); } catch { }
            try { WaveNative.waveInReset(_handle); } catch { }
        }
        // The pump is joined, for up to two seconds, so it has normally stopped requeueing buffers
        // before their headers are unprepared.
        try { _worker?.Join(TimeSpan.FromSeconds(2)); } catch { }
        if (_handle != IntPtr.Zero && _buffers is not null) {
            int size = Marshal.SizeOf<WaveNative.WaveHdr>();
            // Arabellek belleği serbest bırakılmadan önce başlıklar geri alınır ve aygıt kapatılır.
            for (int i = 0; i < _buffers.Count; i++) { try { WaveNative.waveInUnprepareHeader(_handle, _buffers.Header(i), size); } catch { } }
            try { WaveNative.waveInClose(_handle); } catch { }
        }
        _buffers?.Dispose();
        _ready?.Dispose();
        _stopping?.Dispose();
    }
}
