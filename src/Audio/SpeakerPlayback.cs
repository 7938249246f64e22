/*
 * Plays 16-bit mono PCM through the default waveOut device in 20 ms chunks pulled from a fill
 * callback. The constructor opens the device with event notification and queues four buffers of
 * silence so playback starts at once. It then starts a background pump thread. The pump wakes on
 * the event or every 200 ms, and for each buffer with the done flag it asks the callback for fresh
 * samples, copies them in and writes the buffer back. Dispose resets the device and waits for the
 * pump, then unprepares headers and closes the device before freeing buffers.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Audio;

/// <summary>waveOut — biriken sesi hoparlöre çalar.</summary>
/// <remarks>
/// Arabellek, bir parça oynatıldığı anda yeniden doldurulur ve kuyruğa yazılır.
/// </remarks>
public sealed class SpeakerPlayback : IDisposable {
    const int BufferCount = 4;
    readonly Func<byte[], bool> _fill;
    readonly int _packetBytes;
    readonly WaveBuffers _buffers;
    readonly ManualResetEventSlim _stopping;
    readonly AutoResetEvent _ready;
    readonly Thread _worker;
    readonly IntPtr _handle;
    int _disposed;
    public bool Available => _handle != IntPtr.Zero;
    public string? Problem { get; }
    public SpeakerPlayback(Func<byte[], bool> fill, int sampleRate = 8000) {
        _fill = fill;
        // This is 20 ms of 16-bit mono, for example 160 samples or 320 bytes at 8000 Hz.
        _packetBytes = sampleRate * 20 / 1000 * 2;
        // With no output device the constructor returns early: the handle stays zero, Available is
        // false and no pump thread is started.
        if (WaveNative.waveOutGetNumDevs() <= 0) { Problem = "no-device"; return; }
        _ready = new AutoResetEvent(false);
        _stopping = new ManualResetEventSlim(false);
        var format = WaveNative.WaveFormatEx.Pcm(sampleRate);
        int rc = WaveNative.waveOutOpen(out var h, -1, ref format, _ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WaveNative.CALLBACK_EVENT);
        if (rc != 0) { Problem = $"open-failed-{rc}"; _ready.Dispose(); _ready = null; _stopping.Dispose(); _stopping = null; return; }
        _handle = h;
        _buffers = new WaveBuffers(BufferCount, _packetBytes);
        // Önce sessizlikle doldurulup sırayla yazılır.
        int size = Marshal.SizeOf<WaveNative.WaveHdr>();
        var silence = new byte[_packetBytes];
        for (int i = 0; i < _buffers.Count; i++) {
            _buffers.CopyIn(i, silence, silence.Length);
            WaveNative.waveOutPrepareHeader(_handle, _buffers.Header(i), size);
            WaveNative.waveOutWrite(_handle, _buffers.Header(i), size);
        }
        _worker = new Thread(Pump) { IsBackground = true, Name = "DeskWarp hoparlor", Priority = ThreadPriority.AboveNormal };
        _worker.Start();
    }
    void Pump() {
        if (_buffers is null || _ready is null || _stopping is null) return;
        int size = Marshal.SizeOf<WaveNative.WaveHdr>();
        var scratch = new byte[_packetBytes];
        while (!_stopping.IsSet) {
            _ready.WaitOne(200);
            for (int i = 0; i < _buffers.Count && !_stopping.IsSet; i++) {
                var hdr = _buffers.Read(i);
                if ((hdr.dwFlags & WaveNative.WHDR_DONE) == 0) continue;
                // The array is zeroed before each fill. A callback that writes only part of it, or
                // throws, therefore leaves the rest as silence, and its bool result is not read.
                Array.Clear(scratch);
                try { _fill(scratch); } catch { }     // Boşsa sessizlik oynatılır
                _buffers.CopyIn(i, scratch, scratch.Length);
                hdr.dwFlags &= ~WaveNative.WHDR_DONE;
                _buffers.Write(i, hdr);
                WaveNative.waveOutWrite(_handle, _buffers.Header(i), size);
            }
        }
    }
    public void Dispose() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopping?.Set();
        // Reset hands all queued buffers back from the device, so the device no longer holds them
        // when the headers are unprepared below.
        if (_handle != IntPtr.Zero) { try { WaveNative.waveOutReset(_handle); } catch { } }
        // The pump is joined, for up to two seconds, so it has normally stopped writing buffers
        // before they are unprepared and freed.
        try { _worker?.Join(TimeSpan.FromSeconds(2)); } catch { }
        if (_handle != IntPtr.Zero && _buffers is not null) {
            int size = Marshal.SizeOf<WaveNative.WaveHdr>();
            for (int i = 0; i < _buffers.Count; i++) { try { WaveNative.waveOutUnprepareHeader(_handle, _buffers.Header(i), size); } catch { } }
            try { WaveNative.waveOutClose(_handle); } catch { }
        }
        _buffers?.Dispose();
        _ready?.Dispose();
        _stopping?.Dispose();
    }
}
