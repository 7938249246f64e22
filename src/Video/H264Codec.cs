/*
 * Wraps the platform's H.264 decoder transform to turn Annex B access units into tightly packed
 * NV12 frames. Create sets H.264 input at a size hint and picks the first NV12 output type
 * offered. It reads that type's buffer size, stride and display aperture, then begins streaming.
 * Decode feeds one unit with a rising timestamp and pulls all ready output. On a stream change,
 * PullAll renegotiates the output type, which refreshes the layout fields that Crop reads. Drain
 * flushes frames still held; Dispose ends the stream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video
{
    /// <summary>Çözülmüş NV12 kare: boyutu width·height + width·height/2 bayt.</summary>
    public sealed record DecodedFrame(byte[] Nv12, int Width, int Height);

    /// <summary>
    /// Microsoft H.264 kod çözücü (H264Decoder MFT).
    /// Annex B erişim birimi (SPS+PPS+IDR) → NV12 kare.
    /// </summary>
    public sealed class H264Decoder : IDisposable
    {
        private IMFTransform? _transform;
        /// <summary>
        /// Sample timestamp that advances by one per input, giving samples 0, 1, 2 and so on.
        /// </summary>
        private long _time;
        /// <summary>
        /// Size and row pitch of the buffers the decoder produces. These can be larger than the
        /// visible picture that the crop fields describe.
        /// </summary>
        private int _bufferWidth, _bufferHeight, _stride;
        // Çıkış tipinin görünür alanı (çift sayılara yuvarlanmış)
        private int _cropX, _cropY, _cropWidth, _cropHeight;

        private H264Decoder(IMFTransform transform) => _transform = transform;

        /// <summary>
        /// The hints set only the input frame size. The real output size comes from the negotiated
        /// output type. If configuration throws, the transform is released before the exception is
        /// rethrown.
        /// </summary>
        public static H264Decoder Create(int widthHint = 640, int heightHint = 360)
        {
            MediaFoundation.Start();
            var d = new H264Decoder(H264Native.Create(H264Native.CLSID_MSH264DecoderMFT, "H.264 cozucu"));
            try { d.Configure(widthHint, heightHint); return d; }
            catch { d.Dispose(); throw; }
        }

        private void Configure(int width, int height)
        {
            var t = _transform!;
            // Düşük gecikme: çıkış örnekleri beklemeden verilir
            if (t.GetAttributes(out var attributes) >= 0)
            {
                var lowLatency = H264Native.MF_LOW_LATENCY;
                attributes.SetUINT32(ref lowLatency, 1);
                Marshal.ReleaseComObject(attributes);
            }

            H264Native.Check(MediaFoundationNative.MFCreateMediaType(out var inType), "MFCreateMediaType");
            try
            {
                var majorType = MediaFoundationNative.MF_MT_MAJOR_TYPE;
                var video = MediaFoundationNative.MFMediaType_Video;
                var subType = MediaFoundationNative.MF_MT_SUBTYPE;
                var h264 = H264Native.MFVideoFormat_H264;
                var frameSize = MediaFoundationNative.MF_MT_FRAME_SIZE;
                H264Native.Check(inType.SetGUID(ref majorType, ref video), "SetGUID");
                H264Native.Check(inType.SetGUID(ref subType, ref h264), "SetGUID");
                H264Native.Check(inType.SetUINT64(ref frameSize, H264Native.Pack(width, height)), "SetUINT64");
                H264Native.Check(t.SetInputType(0, inType, 0), "SetInputType");
            }
            finally { Marshal.ReleaseComObject(inType); }
            ConfigureOutput(t);
            // Begin-streaming and start-of-stream are sent only after both the input and output
            // types have been set.
            H264Native.Check(t.ProcessMessage(H264Native.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero), "BEGIN_STREAMING");
            H264Native.Check(t.ProcessMessage(H264Native.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero), "START_OF_STREAM");
        }

        private void ConfigureOutput(IMFTransform transform)
        {
            // The index has no upper bound. The loop stops at the first NV12 type, or when
            // GetOutputAvailableType returns an error, which goes to Check. The continue statement
            // still runs the finally, so every type that is skipped is released.
            for (int index = 0; ; index++)
            {
                H264Native.Check(transform.GetOutputAvailableType(0, index, out var outType), "GetOutputAvailableType (NV12 sunulmadi)");
                try
                {
                    var subType = MediaFoundationNative.MF_MT_SUBTYPE;
                    if (outType.GetGUID(ref subType, out var guid) < 0 || guid != H264Native.MFVideoFormat_NV12) continue;
                    H264Native.Check(transform.SetOutputType(0, outType, 0), "SetOutputType");
                    ReadLayout(outType);
                    return;
                }
                finally { Marshal.ReleaseComObject(outType); }
            }
        }

        /// <summary>Çözülen karenin gerçek boyutunu, stride'ını ve görünür alanını çıkış tipinden okur.</summary>
        private void ReadLayout(IMFMediaType type)
        {
            var frameSize = MediaFoundationNative.MF_MT_FRAME_SIZE;
            H264Native.Check(type.GetUINT64(ref frameSize, out long decoded), "MF_MT_FRAME_SIZE");
            _bufferWidth = (int)(decoded >> 32);
            _bufferHeight = (int)(decoded & 0xFFFFFFFF);
            var defaultStride = MediaFoundationNative.MF_MT_DEFAULT_STRIDE;
            // NV12 luma uses one byte per pixel, so a missing or non-positive declared stride
            // falls back to the buffer width.
            _stride = type.GetUINT32(ref defaultStride, out var declaredStride) >= 0 && declaredStride > 0
                ? declaredStride : _bufferWidth;
            _cropX = 0; _cropY = 0; _cropWidth = _bufferWidth; _cropHeight = _bufferHeight;
            var ap = H264Native.MF_MT_MINIMUM_DISPLAY_APERTURE;
            var blob = Marshal.AllocHGlobal(16);
            try
            {
                if (type.GetBlob(ref ap, blob, 16, IntPtr.Zero) >= 0)
                {
                    // The blob is read as two 4-byte offsets, each a 16-bit fraction followed by a
                    // 16-bit integer part, then a 32-bit width and height. Only the integer parts
                    // are used.
                    int ox = Marshal.ReadInt16(blob, 2), oy = Marshal.ReadInt16(blob, 6);
                    int w = Marshal.ReadInt32(blob, 8), h = Marshal.ReadInt32(blob, 12);
                    // The aperture is used only when it lies entirely inside the buffer; otherwise
                    // the whole buffer counts as visible.
                    if (w > 0 && h > 0 && ox + w <= _bufferWidth && oy + h <= _bufferHeight) { _cropX = ox; _cropY = oy; _cropWidth = w; _cropHeight = h; }
                }
            }
            finally { Marshal.FreeHGlobal(blob); }
            // NV12 chroma covers 2 by 2 pixel blocks, so origin and size are rounded down to even
            // values: a width of 1279 becomes 1278.
            _cropX &= ~1; _cropY &= ~1; _cropWidth &= ~1; _cropHeight &= ~1;
        }

        /// <summary>Tek bir Annex B erişim birimini çözer; henüz kare çıkmadıysa null.</summary>
        public DecodedFrame? Decode(ReadOnlySpan<byte> accessUnit)
        {
            var t = _transform ?? throw new ObjectDisposedException(nameof(H264Decoder));
            IMFSample input = H264Native.NewSample(accessUnit, _time, 0);
            _time = _time + 1;
            DecodedFrame? last = null;
            try
            {
                int hr = t.ProcessInput(0, input, 0);
                // The decoder refuses input while its output is full. Pulling frees it, and any
                // frames pulled here also count toward the result.
                if (hr == H264Native.MF_E_NOTACCEPTING)
                {
                    // Çıktıyı boşalt, aynı girdiyi yeniden ver
                    foreach (var frame in PullAll(t)) last = frame;
                    hr = t.ProcessInput(0, input, 0);
                }
                H264Native.Check(hr, "ProcessInput");
            }
            finally { H264Native.ReleaseSample(input); }

            foreach (var frame in PullAll(t)) last = frame;
            // Only the newest frame from this call is returned and earlier ones are dropped. The
            // result is null while the decoder is still buffering.
            return last;
        }

        /// <summary>Akışı kapatır; geride kalan kareleri verir.</summary>
        public IReadOnlyList<DecodedFrame> Drain()
        {
            var t = _transform;
            if (t == null) return Array.Empty<DecodedFrame>();
            // After the drain command, PullAll collects every frame still held until the decoder
            // asks for more input.
            H264Native.Check(t.ProcessMessage(H264Native.MFT_MESSAGE_COMMAND_DRAIN, IntPtr.Zero), "DRAIN");
            return PullAll(t);
        }

        private System.Collections.Generic.List<DecodedFrame> PullAll(IMFTransform transform)
        {
            var result = new System.Collections.Generic.List<DecodedFrame>();
            while (true)
            {
                int hr = H264Native.TryPull(transform, out var sample);
                if (hr == H264Native.MF_E_TRANSFORM_NEED_MORE_INPUT) break;
                // The decoder changed its output format, for example the frame size. The code
                // renegotiates NV12, rereads the layout, and pulls again.
                if (hr == H264Native.MF_E_TRANSFORM_STREAM_CHANGE)
                { ConfigureOutput(transform); continue; }
                H264Native.Check(hr, "ProcessOutput");
                if (sample == null) break;
                // The frame is copied out before the sample is released, so the returned bytes do
                // not depend on the sample.
                try { result.Add(Crop(H264Native.ReadAll(sample))); }
                finally { H264Native.ReleaseSample(sample); }
            }
            return result;
        }

        /// <summary>Çözülen (stride'lı, geniş) NV12'den görünür alanı ayıklar.</summary>
        private DecodedFrame Crop(byte[] buffer)
        {
            int width = _cropWidth, height = _cropHeight;
            // The size is width * height + width * height / 2, for example 345600 bytes for 640 by
            // 360.
            var nv12 = new byte[Nv12.Size(width, height)];
            // Y düzlemi
            int inLumaSize = _stride * _bufferHeight;
            // Each copied row drops the stride padding and the columns left of _cropX.
            for (int row = 0; row < height; row++)
                Array.Copy(buffer, (_cropY + row) * _stride + _cropX, nv12, row * width, width);
            // UV düzlemi (_cropY ve _cropHeight zaten çift, 420p)
            for (int row = 0; row < height / 2; row++)
                Array.Copy(buffer, inLumaSize + (_cropY / 2 + row) * _stride + _cropX, nv12, width * height + row * width, width);
            return new DecodedFrame(nv12, width, height);
        }

        /// <summary>
        /// Clearing the field first makes later Decode calls throw ObjectDisposedException and
        /// Drain return an empty list; repeat calls do nothing.
        /// </summary>
        public void Dispose()
        {
            var t = _transform;
            _transform = null;
            if (t == null) return;
            try { t.ProcessMessage(H264Native.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero); } catch { }
            try { Marshal.FinalReleaseComObject(t); } catch { }
        }
    }
}
