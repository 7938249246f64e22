/*
 * Captures microphone audio through the Windows voice capture DMO, with echo cancellation or only
 * noise suppression and gain, and hands it out as fixed 20 ms 16-bit mono PCM packets. It also
 * reports WinMM device counts, so callers can tell whether voice is possible. The constructor
 * starts a dedicated MTA thread and waits for it to finish setting up. That thread configures the
 * DMO, then polls ProcessOutput and slices the bytes into packets until Dispose raises the stop
 * flag. All COM objects and unmanaged memory are created, used and released on that one thread.
 */
using RemoteDesktop.Core;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Audio;

/// <summary>WinMM uzerinden ses aygiti sayimi.</summary>
public static class AudioDevices
{
    /// <summary>Kullanılabilir mikrofon sayisi.</summary>
    public static int InputCount => Safe(WaveNative.waveInGetNumDevs);

    /// <summary>Kullanılabilir hoparlör sayisi.</summary>
    public static int OutputCount => Safe(WaveNative.waveOutGetNumDevs);

    /// <summary>Sesli iletisim icin hem giris hem cikis aygiti var mi.</summary>
    public static bool VoicePossible => InputCount > 0 && OutputCount > 0;

    /// <summary>
    /// Any exception from the WinMM probe counts as zero devices, so the properties never throw and
    /// VoicePossible becomes false.
    /// </summary>
    private static int Safe(Func<int> probe)
    {
        try { return probe(); } catch { return 0; }
    }
}

/// <summary>
/// Mikrofonu Windows ses yakalama DMO'su (CWMAudioAEC) ile yakalar; istege
/// bagli akustik yanki giderme uygular ve 20 ms'lik 16-bit mono PCM paketleri
/// ayri bir is parcaciginda verir.
/// </summary>
public sealed class EchoCancelledCapture : IDisposable
{
    /// <summary>
    /// Called on the worker thread with a fresh array of exactly _packetBytes bytes per packet.
    /// </summary>
    private readonly Action<byte[]> _onPacket;
    /// <summary>
    /// For example, 16000 Hz gives 320 samples per 20 ms, times 2 bytes, so 640 bytes.
    /// </summary>
    private readonly int _packetBytes;
    private readonly Thread _worker;
    /// <summary>
    /// Written by Dispose and read on the worker thread on each loop pass, so it is volatile.
    /// </summary>
    private volatile bool _stopping;

    /// <summary>Yakalama ornekleme hizi.</summary>
    public int SampleRate { get; }

    /// <summary>DMO hazirlandi ve yakalama calisiyor.</summary>
    public bool Available { get; private set; }

    /// <summary>Artik yanki bastirma (AES) etkinlestirilebildi mi.</summary>
    public bool ResidualSuppression { get; private set; }

    /// <summary>Hazirlama ya da yakalama hatasinin mesaji.</summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// Set by the worker once setup ends, whether it succeeded or not, so the constructor can stop
    /// waiting.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);

    /// <param name="cancelEcho">
    /// true: tek kanal yanki giderme (AEC) ve mumkunse artik yanki bastirma;
    /// false: yalnizca gurultu bastirma/otomatik kazanc.
    /// </param>
    public EchoCancelledCapture(int sampleRate, Action<byte[]> onPacket, bool cancelEcho = true)
    {
        _cancelEcho = cancelEcho;
        SampleRate = sampleRate;
        _onPacket = onPacket;
        // 20 ms, 16-bit mono
        _packetBytes = sampleRate * 20 / 1000 * 2;
        // A background thread does not keep the process alive, and the apartment state has to be
        // set before Start.
        _worker = new Thread(Run) { IsBackground = true, Name = "yanki-engelleme" };
        _worker.SetApartmentState(ApartmentState.MTA);
        _worker.Start();
        // If setup takes more than 5 seconds, the constructor returns anyway and Available stays
        // false until the worker sets it.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Assigned before the thread starts, so Run always sees the chosen mode.
    /// </summary>
    private readonly bool _cancelEcho;

    /// <summary>
    /// Setup errors and loop errors both end up in Problem, and the finally block releases whatever
    /// was created, in reverse order.
    /// </summary>
    private void Run()
    {
        IMediaObject? dmo = null; NativeMediaBuffer? buffer = null; nint bufferRaw = 0; nint format = 0;
        try
        {
            dmo = (IMediaObject)Activator.CreateInstance(Type.GetTypeFromCLSID(VoiceCaptureNative.CLSID_CWMAudioAEC, true)!)!;
            var props = (IPropertyStore)dmo;
            // The two required properties go through Check, while the AES properties below only
            // compare the HRESULT with zero, so their failure just leaves ResidualSuppression
            // false.
            VoiceCaptureNative.Check(props.SetValue(VoiceCaptureNative.SystemMode,
                PropVariant.Int(_cancelEcho ? (int)SystemSubMode.SingleChannelAec : (int)SystemSubMode.SingleChannelNsAgc)), "SYSTEM_MODE");
            // Loop only calls ProcessOutput and never supplies input buffers, which depends on
            // this source mode.
            VoiceCaptureNative.Check(props.SetValue(VoiceCaptureNative.DmoSourceMode, PropVariant.Bool(true)), "DMO_SOURCE_MODE");
            // Yanki giderme acikken artik yanki bastirmayi (AES) dene; desteklenmezse yakalama yine surer.
            if (_cancelEcho && props.SetValue(VoiceCaptureNative.FeatureMode, PropVariant.Bool(true)) >= 0)
                ResidualSuppression = props.SetValue(VoiceCaptureNative.FeatureAes, PropVariant.Int(1)) >= 0;

            // Cikis formati: PCM 16-bit mono.
            format = Marshal.AllocHGlobal(18);
            // Writes an 18-byte WAVEFORMATEX: tag, channels, rate, byte rate, block align, bits,
            // and a zero extra-size field.
            Marshal.WriteInt16(format, 0, (short)WaveTag.Pcm);
            Marshal.WriteInt16(format, 2, 1);                    // kanal
            Marshal.WriteInt32(format, 4, SampleRate);
            Marshal.WriteInt32(format, 8, SampleRate * 2);       // bayt/sn
            Marshal.WriteInt16(format, 12, 2);                   // blok
            Marshal.WriteInt16(format, 14, 16);                  // bit
            Marshal.WriteInt16(format, 16, 0);
            var output = new DMO_MEDIA_TYPE
            {
                majortype = VoiceCaptureNative.MEDIATYPE_Audio,
                subtype = VoiceCaptureNative.MEDIASUBTYPE_PCM,
                bFixedSizeSamples = 1, lSampleSize = 2,
                formattype = VoiceCaptureNative.FORMAT_WaveFormatEx,
                cbFormat = 18, pbFormat = format
            };
            // The output type has to be accepted before streaming resources can be allocated.
            VoiceCaptureNative.Check(dmo.SetOutputType(0, output, 0), "SetOutputType");
            VoiceCaptureNative.Check(dmo.AllocateStreamingResources(), "AllocateStreamingResources");

            // Capacity is one second of 16-bit mono audio, for example 32000 bytes at 16000 Hz.
            buffer = new NativeMediaBuffer(SampleRate * 2);
            // The COM pointer is placed in each output descriptor and released in the finally
            // block below.
            bufferRaw = Marshal.GetComInterfaceForObject(buffer, typeof(IMediaBuffer));
            Available = true;
        }
        catch (Exception ex) { Problem = ex.Message; }
        finally { _ready.Set(); }

        // A failure during capture also clears Available, so callers can see that capture stopped.
        try { if (Available) Loop(dmo!, buffer!, bufferRaw); }
        catch (Exception ex) { Problem = ex.Message; Available = false; }
        finally
        {
            if (bufferRaw != 0) Marshal.Release(bufferRaw);
            buffer?.Dispose();
            if (dmo is not null)
            {
                try { dmo.FreeStreamingResources(); } catch { }
                try { Marshal.FinalReleaseComObject(dmo); } catch { }
            }
            if (format != 0) Marshal.FreeHGlobal(format);
        }
    }

    /// <summary>
    /// Each pass empties the buffer, pulls whatever the DMO has ready, and emits every full packet.
    /// Leftover bytes carry over to the next pass.
    /// </summary>
    private void Loop(IMediaObject dmo, NativeMediaBuffer buffer, nint bufferRaw)
    {
        // Starts with room for four packets and grows if a single read would overflow it.
        var pending = new byte[_packetBytes * 4];
        int pendingLength = 0;
        var output = new DMO_OUTPUT_DATA_BUFFER[1];

        while (!_stopping)
        {
            // Resets the length so that buffer.Length afterwards counts only this call's bytes.
            buffer.SetLength(0);
            output[0] = new DMO_OUTPUT_DATA_BUFFER { pBuffer = bufferRaw };
            int er;
            VoiceCaptureNative.Check(dmo.ProcessOutput(0, 1, output, out er), "ProcessOutput");

            if (buffer.Length > 0)
            {
                if (pendingLength + buffer.Length > pending.Length)
                    Array.Resize(ref pending, pendingLength + buffer.Length);
                buffer.CopyTo(pending.AsSpan(pendingLength));
                pendingLength += buffer.Length;
                int offset = 0;
                // With 640-byte packets, 160 pending bytes plus 1200 new ones give two packets,
                // and the remaining 80 bytes move to the front.
                while (pendingLength - offset >= _packetBytes)
                {
                    // pending is reused, so each callback gets its own copy.
                    _onPacket(pending.AsSpan(offset, _packetBytes).ToArray());
                    offset += _packetBytes;
                }
                Array.Copy(pending, offset, pending, 0, pendingLength - offset);
                pendingLength -= offset;
            }
            // DMO_OUTPUT_DATA_BUFFERF_INCOMPLETE: bekleyen veri var, beklemeden devam et
            if ((output[0].dwStatus & 0x01000000) != 0 && !_stopping) continue;
            // Waits briefly only when the DMO reports nothing more pending.
            Thread.Sleep(10);
        }
    }

    /// <summary>Yakalamayi durdurur.</summary>
    public void Dispose()
    {
        // The loop notices the flag on its next pass. Join waits at most 2 seconds before _ready
        // is disposed.
        _stopping = true;
        _worker.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }
}
