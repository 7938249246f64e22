/*
 * Enumerates Media Foundation video capture devices and opens one as a source reader that delivers
 * RGB32 frames. Open activates the chosen device and asks the reader for RGB32 at the requested
 * size, falling back to RGB32 at any size. It then reads back the frame size and stride the reader
 * actually chose. ReadJpeg and ReadBgra both depend on those values: ReadJpeg wraps a frame in a
 * bitmap and passes it to JpegCodec with an integer downscale factor, and ReadBgra copies rows
 * top-down into a caller buffer. Open returns null on failure and records the failed step in the
 * static LastError.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Video
{
    /// <summary>
    /// Index is the device's position in the MFEnumDeviceSources array. Open enumerates the devices
    /// again and picks the device at this same position.
    /// </summary>
    public readonly record struct CameraDevice(int Index, string Name);

    /// <summary>Bağlı kamerayı MFCreateSourceReaderFromMediaSource ile açar, RGB32 alır.</summary>
    public sealed class CameraCapture : IDisposable
    {
        private const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = unchecked((int)0xFFFFFFFC);
        private const int MF_SOURCE_READERF_ENDOFSTREAM = 0x00000002;
        /// <summary>
        /// The value is static, so all instances share it and it holds the most recent failure from
        /// Open or Configure. List never writes it, and a successful Open does not clear it.
        /// </summary>
        public static string LastError { get; private set; } = string.Empty;
        /// <summary>
        /// Returning false lets Configure write return Fail(...) in one step. An hr of zero records
        /// only the step text; otherwise the code is added in hex, so Fail("SetGUID", 255) gives
        /// "SetGUID (0x000000FF)".
        /// </summary>
        private static bool Fail(string step, int hr)
        {
            LastError = hr == 0 ? step : $"{step} (0x{hr:X8})";
            return false;
        }

        private IMFSourceReader? _reader;
        /// <summary>
        /// Raw IUnknown pointer to the activated media source. Open hands its own reference over to
        /// the instance, and Dispose releases it.
        /// </summary>
        private IntPtr _source;
        /// <summary>
        /// Kept after Open so that Dispose can call ShutdownObject on the activated device.
        /// </summary>
        private IMFActivate? _activate;
        private bool _disposed;
        /// <summary>
        /// Row pitch in bytes as reported by the reader. A negative value means the rows are stored
        /// bottom-up, which ReadBgra and Encode both check.
        /// </summary>
        private readonly int _stride;
        /// <summary>
        /// Integer divisor applied only on the JPEG path. ReadBgra always copies at full camera
        /// size.
        /// </summary>
        private readonly int _scale;

        public int Width { get; }
        public int Height { get; }

        private CameraCapture(IMFSourceReader reader, IntPtr source, IMFActivate activate, int width, int height, int stride, int targetWidth)
        {
            _reader = reader; _source = source; _activate = activate;
            Width = width; Height = height; _stride = stride;
            // Examples: with a camera width of 640 and a target of 320, the scale is 2; with 1280
            // and 500 it is 2, because integer division truncates; with 160 and 320 the division
            // gives 0 and Max raises it to 1. A target of zero or less turns scaling off.
            _scale = targetWidth > 0 ? System.Math.Max(1, width / targetWidth) : 1;
        }
        /// <summary>
        /// These are the camera size divided by the same integer factor that Encode passes to
        /// JpegCodec, so an odd width such as 641 at scale 2 gives 320.
        /// </summary>
        public int SentWidth => Width / _scale;
        public int SentHeight => Height / _scale;

        private static void EnsureStarted() => MediaFoundation.Start();

        /// <summary>
        /// Any failure, including an exception, ends enumeration and returns whatever was collected
        /// so far, possibly an empty list. Each array entry is released and the array itself is
        /// freed.
        /// </summary>
        public static IReadOnlyList<CameraDevice> List()
        {
            var devices = new List<CameraDevice>();
            try
            {
                EnsureStarted();
                if (MediaFoundationNative.MFCreateAttributes(out var attributes, 1) != 0) return devices;
                try
                {
                    var sourceType = MediaFoundationNative.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE;
                    var videoCapture = MediaFoundationNative.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID;
                    if (attributes.SetGUID(ref sourceType, ref videoCapture) != 0) return devices;
                    if (MediaFoundationNative.MFEnumDeviceSources(attributes, out var array, out var count) != 0) return devices;
                    try
                    {
                        for (var i = 0; i < count; i++)
                        {
                            // The array holds count IUnknown pointers, each carrying a reference
                            // that the caller owns. The inner finally releases it after the
                            // wrapper has taken its own reference.
                            var ptr = Marshal.ReadIntPtr(array, i * IntPtr.Size);
                            if (ptr == IntPtr.Zero) continue;
                            try
                            {
                                var activate = (IMFActivate)Marshal.GetObjectForIUnknown(ptr);
                                var friendly = MediaFoundationNative.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME;
                                // When the friendly name is missing, the fallback name is numbered
                                // from 1 (i = 0 gives "Kamera 1"), while Index stays zero-based.
                                var name = activate.GetAllocatedString(ref friendly, out var value, out _) == 0 ? value : $"Kamera {i + 1}";
                                devices.Add(new CameraDevice(i, name));
                                Marshal.ReleaseComObject(activate);
                            }
                            finally { Marshal.Release(ptr); }
                        }
                    }
                    finally { Marshal.FreeCoTaskMem(array); }
                }
                finally { Marshal.ReleaseComObject(attributes); }
            }
            catch { }
            return devices;
        }

        /// <summary>
        /// width and height are only a request. The final Width and Height come from the reader,
        /// and width also sets the downscale target for JPEG output.
        /// </summary>
        public static CameraCapture? Open(int index = 0, int width = 320, int height = 240)
        {
            try
            {
                EnsureStarted();
                var hrAttrs = MediaFoundationNative.MFCreateAttributes(out var attributes, 1);
                if (hrAttrs != 0) { Fail("MFCreateAttributes", hrAttrs); return null; }
                // Declared outside the try so that the outer finally can release the source if any
                // later step fails.
                IntPtr source = IntPtr.Zero;
                try
                {
                    var sourceType = MediaFoundationNative.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE;
                    var videoCapture = MediaFoundationNative.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID;
                    var hrGuid = attributes.SetGUID(ref sourceType, ref videoCapture);
                    if (hrGuid != 0) { Fail("SetGUID", hrGuid); return null; }
                    var hrEnum = MediaFoundationNative.MFEnumDeviceSources(attributes, out var array, out var count);
                    if (hrEnum != 0) { Fail("MFEnumDeviceSources", hrEnum); return null; }

                    try
                    {
                        if (index < 0 || index >= count) { Fail("aygit yok", 0); return null; }

                        var ptr = Marshal.ReadIntPtr(array, index * IntPtr.Size);
                        if (ptr == IntPtr.Zero) { Fail("aygit bos", 0); return null; }

                        var activate = (IMFActivate)Marshal.GetObjectForIUnknown(ptr);
                        // Set only once a capture object owns the activation object, so the
                        // finally below skips the shutdown and release on success.
                        var keep = false;
                        try
                        {
                            var iidSource = MediaFoundationNative.IID_IMFMediaSource;
                            // On success, source receives a pointer to the device's media source
                            // carrying a reference that this method must either release or hand
                            // over.
                            var result = activate.ActivateObject(ref iidSource, out source);
                            if (result != 0 || source == IntPtr.Zero) { Fail("ActivateObject", result); return null; }

                            var hrReaderAttrs = MediaFoundationNative.MFCreateAttributes(out var readerAttributes, 1);
                            if (hrReaderAttrs != 0) { Fail("MFCreateAttributes", hrReaderAttrs); return null; }
                            try
                            {
                                var att = MediaFoundationNative.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
                                // Enabling video processing lets the reader convert the camera's
                                // native format into the RGB32 that Configure requests.
                                readerAttributes.SetUINT32(ref att, 1);
                                var hrReader = MediaFoundationNative.MFCreateSourceReaderFromMediaSource(source, readerAttributes, out var reader);
                                if (hrReader != 0) { Fail("MFCreateSourceReaderFromMediaSource", hrReader); return null; }

                                // Configure has already recorded the reason in LastError, so only
                                // the reader needs releasing here.
                                if (!Configure(reader, width, height)) { Marshal.FinalReleaseComObject(reader); return null; }
                                // The reader may have accepted the fallback type with no size, so
                                // the size and stride are read back instead of trusting the
                                // request.
                                if (!ReadActualFormat(reader, out var w, out var h, out var stride))
                                {
                                    Marshal.FinalReleaseComObject(reader); Fail("ReadActualFormat", 0); return null;
                                }

                                var capture = new CameraCapture(reader, source, activate, w, h, stride, width);
                                // Zeroing the local variable hands the source reference to the
                                // instance. Without it, the outer finally would release a pointer
                                // that the capture object still uses.
                                source = IntPtr.Zero;
                                keep = true;
                                return capture;
                            }
                            finally { Marshal.ReleaseComObject(readerAttributes); }
                        }
                        finally
                        {
                            if (!keep)
                            {
                                try { activate.ShutdownObject(); } catch { }
                                try { Marshal.FinalReleaseComObject(activate); } catch { }
                            }
                        }
                    }
                    finally
                    {
                        // Every array entry is released, including the chosen one. The wrapper
                        // made by GetObjectForIUnknown holds its own reference, so the capture
                        // object keeps a live activation object.
                        for (var i = 0; i < count; i++)
                        {
                            var unknown = Marshal.ReadIntPtr(array, i * IntPtr.Size);
                            if (unknown != IntPtr.Zero) Marshal.Release(unknown);
                        }
                        Marshal.FreeCoTaskMem(array);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(attributes);
                    // Nonzero here only when a step after ActivateObject failed, so the source
                    // never reached an instance.
                    if (source != IntPtr.Zero) Marshal.Release(source);
                }
            }
            catch (Exception ex) { Fail(ex.GetType().Name + ": " + ex.Message, 0); return null; }
        }

        /// <summary>
        /// The frame size packs width in the high 32 bits and height in the low 32, so 640 by 360
        /// is read as (640 &lt;&lt; 32) | 360. When the stride attribute is missing or zero, a
        /// packed stride of width * 4 is assumed, for example 2560 at width 640. A negative
        /// declared stride is kept as it is.
        /// </summary>
        private static bool ReadActualFormat(IMFSourceReader reader, out int width, out int height, out int stride)
        {
            width = height = stride = 0;
            if (reader.GetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, out var type) != 0) return false;
            try
            {
                var frameSize = MediaFoundationNative.MF_MT_FRAME_SIZE;
                if (type.GetUINT64(ref frameSize, out var size) != 0) return false;
                width = (int)(size >> 32);
                height = (int)(size & 0xFFFFFFFF);
                if (width <= 0 || height <= 0) return false;
                var defaultStride = MediaFoundationNative.MF_MT_DEFAULT_STRIDE;
                stride = type.GetUINT32(ref defaultStride, out var declaredStride) == 0 && declaredStride != 0
                    ? declaredStride : width * 4;
                return true;
            }
            finally { Marshal.ReleaseComObject(type); }
        }

        /// <summary>
        /// Tries RGB32 at the requested size first. If the reader rejects that, it retries with
        /// RGB32 and no frame size, so the reader picks the size. The first video stream is then
        /// selected for reading.
        /// </summary>
        private static bool Configure(IMFSourceReader reader, int width, int height)
        {
            try
            {
                int hr = MediaFoundationNative.MFCreateMediaType(out var type);
                if (hr != 0) return Fail("MFCreateMediaType", hr);
                try
                {
                    var majorType = MediaFoundationNative.MF_MT_MAJOR_TYPE;
                    var video = MediaFoundationNative.MFMediaType_Video;
                    hr = type.SetGUID(ref majorType, ref video);
                    if (hr != 0) return Fail("SetGUID(major)", hr);

                    var subType = MediaFoundationNative.MF_MT_SUBTYPE;
                    var rgb32 = MediaFoundationNative.MFVideoFormat_RGB32;
                    hr = type.SetGUID(ref subType, ref rgb32);
                    if (hr != 0) return Fail("SetGUID(subtype)", hr);

                    var frameSize = MediaFoundationNative.MF_MT_FRAME_SIZE;
                    // For 320 by 240 this gives (320 << 32) | 240. The cast to uint keeps the
                    // height from sign-extending into the width half.
                    var size = ((long)width << 32) | (uint)height;
                    type.SetUINT64(ref frameSize, unchecked((long)size));

                    hr = reader.SetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, type);
                    if (hr != 0)
                    {
                        // İstenen boyut kabul edilmezse boyutsuz RGB32 dene
                        if (MediaFoundationNative.MFCreateMediaType(out var fallback) != 0) return false;
                        try
                        {
                            var fmajor = MediaFoundationNative.MF_MT_MAJOR_TYPE;
                            var fvideo = MediaFoundationNative.MFMediaType_Video;
                            fallback.SetGUID(ref fmajor, ref fvideo);
                            var fsub = MediaFoundationNative.MF_MT_SUBTYPE;
                            var fns = MediaFoundationNative.MFVideoFormat_RGB32;
                            fallback.SetGUID(ref fsub, ref fns);
                            hr = reader.SetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, fallback);
                        }
                        finally { Marshal.ReleaseComObject(fallback); }
                    }
                    // hr holds the result of whichever attempt ran last: the sized type, or the
                    // sizeless fallback.
                    if (hr != 0) return Fail("SetCurrentMediaType", hr);
                    reader.SetStreamSelection(MF_SOURCE_READER_FIRST_VIDEO_STREAM, true);
                    return true;
                }
                finally { Marshal.ReleaseComObject(type); }
            }
            catch (Exception ex) { Fail(ex.GetType().Name + ": " + ex.Message, 0); return false; }
        }

        /// <summary>Bir kare yakalar ve JPEG'e çevirir; alınamadıysa (henüz kare yok) null.</summary>
        public byte[]? ReadJpeg(int quality = 55)
        {
            // Returns null when the object is disposed, when ReadSample fails or delivers no
            // sample, at end of stream, or on any exception. Callers treat null as no frame this
            // time. The reader has no callback, so ReadSample blocks until it returns.
            if (_disposed || _reader == null) return null;
            try
            {
                int hr = _reader.ReadSample(MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out _, out var flags, out _, out var sample);
                if (hr != 0 || sample == null) return null;
                try
                {
                    // Checked inside the try so that a sample arriving with the end-of-stream flag
                    // is still released.
                    if ((flags & MF_SOURCE_READERF_ENDOFSTREAM) != 0) return null;
                    hr = sample.ConvertToContiguousBuffer(out var buffer);
                    if (hr != 0) return null;
                    try
                    {
                        hr = buffer.Lock(out var scan, out _, out var length);
                        if (hr != 0) return null;
                        // Encode wraps the locked memory in a bitmap without copying it. Encode
                        // must therefore finish, and dispose that bitmap, before Unlock runs in
                        // the finally.
                        try { return Encode(scan, length, quality); }
                        finally { buffer.Unlock(); }
                    }
                    finally { Marshal.ReleaseComObject(buffer); }
                }
                finally { Marshal.ReleaseComObject(sample); }
            }
            catch { return null; }
        }

        /// <summary>Kameranın kendi boyutunda, ölçeksiz ham BGRA kare okur.</summary>
        public bool ReadBgra(byte[] destination)
        {
            // destination must hold at least Width * Height * 4 bytes, for example 1,228,800 for
            // 640 by 480. The frame is copied at camera size, with no scaling.
            if (_disposed || _reader == null || destination.Length < Width * Height * 4) return false;
            try
            {
                int hr = _reader.ReadSample(MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out _, out var flags, out _, out var sample);
                if (hr != 0 || sample == null) return false;
                try
                {
                    if ((flags & MF_SOURCE_READERF_ENDOFSTREAM) != 0) return false;
                    hr = sample.ConvertToContiguousBuffer(out var buffer);
                    if (hr != 0) return false;
                    try
                    {
                        hr = buffer.Lock(out var scan, out _, out var length);
                        if (hr != 0) return false;
                        try
                        {
                            var stride = Math.Abs(_stride);
                            // Rejects buffers shorter than stride * Height, so that Marshal.Copy
                            // never reads past the locked region.
                            if (stride < Width * 4 || length < stride * Height) return false;
                            bool bottomUp = _stride < 0;
                            // For a bottom-up source, destination row y comes from source row
                            // Height - 1 - y, so with Height 480, row 0 comes from row 479. Any
                            // stride padding beyond Width * 4 bytes is dropped.
                            for (var y = 0; y < Height; y++)
                                Marshal.Copy(scan + (bottomUp ? Height - 1 - y : y) * stride,
                                    destination, y * Width * 4, Width * 4);
                            return true;
                        }
                        finally { buffer.Unlock(); }
                    }
                    finally { Marshal.ReleaseComObject(buffer); }
                }
                finally { Marshal.ReleaseComObject(sample); }
            }
            catch { return false; }
        }

        /// <summary>
        /// Wraps the locked frame in a bitmap instead of copying it. When _scale is above 1,
        /// JpegCodec.Encode also receives the divisor. Returns null when the buffer is too short
        /// for Height rows at the stride.
        /// </summary>
        private byte[]? Encode(IntPtr scan, int length, int quality)
        {
            // Ham RGB32; aşağıdan-yukarı kaynak (stride negatif) bitmap'e aktarımda düzeltiliyor
            var stride = Math.Abs(_stride);
            if (stride < Width * 4 || length < stride * Height) return null;
            bool bottomUp = _stride < 0;
            // Bottom-up data is made upright by starting at the last row and using a negative
            // stride, for example scan + 2560 * 479 for a 2560-byte stride at height 480.
            IntPtr origin = bottomUp ? scan + stride * (Height - 1) : scan;
            int bmpStride = bottomUp ? -stride : stride;
            using var bitmap = new System.Drawing.Bitmap(Width, Height, bmpStride,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb, origin);
            return JpegCodec.Encode(bitmap,
                new System.Drawing.Rectangle(0, 0, Width, Height), quality, _scale);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. The reader is released first, then the
        /// device is shut down, then the source and activation references are released. Each step
        /// swallows its own exception so that the steps after it still run.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { if (_reader != null) Marshal.FinalReleaseComObject(_reader); } catch { }
            _reader = null;
            try { _activate?.ShutdownObject(); } catch { }
            try { if (_source != IntPtr.Zero) Marshal.Release(_source); } catch { }
            _source = IntPtr.Zero;
            try { if (_activate != null) Marshal.FinalReleaseComObject(_activate); } catch { }
            _activate = null;
        }
    }
}
