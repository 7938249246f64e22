using System.Runtime.InteropServices;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;

namespace RemoteDesktop.Core.Capture;

/// <summary>
/// GDI BitBlt tabanli ekran yakalayici. Bitisik 32 bpp BGR(X) DIB tamponu
/// yonetir; Bitmap dogrudan bu tampon uzerine kurulur (sifir-kopya).
///
/// Hedef: <c>Target</c> = -1 tum bagli monitorlerin birlestirilmis sanal
/// ekrani (sanal masaustu), 0..N-1 ise belirli bir monitor.
/// </summary>
public sealed class ScreenCapturer : IDisposable
{
    /// <summary>Monitor indeksi: tum monitorlerin sanal ekrani.</summary>
    public const int AllMonitors = -1;

    /// <summary>
    /// Taken with GetDC(NULL), so it must go back through ReleaseDC and never DeleteDC.
    /// </summary>
    private IntPtr _screenDc;       // GetDC(NULL) ekran baglami
    private IntPtr _memDc;          // DIB'in secildigi bellek baglami
    private IntPtr _dib;            // DIB section
    /// <summary>
    /// Owned by the DIB section and valid only while _dib exists; the Bitmap points straight into
    /// it.
    /// </summary>
    private IntPtr _bits;           // DIB bellek adresi (tampon)
    /// <summary>
    /// Must be selected back into _memDc before the DIB can be deleted.
    /// </summary>
    private IntPtr _oldBitmap;      // orijinal (stok) bitmap

    /// <summary>
    /// Null between ReleaseBuffers and a successful Rebuild, so the Bitmap property throws then.
    /// </summary>
    private Drawing.Bitmap _bitmap;
    private bool _disposed;

    /// <summary>Yakalanan alan (ekran koordinatlari).</summary>
    public Drawing.Rectangle Bounds { get; private set; }

    /// <summary>Satir uzunlugu; bitisik (unpadded) = Bounds.Width * 4.</summary>
    public int Stride { get; private set; }

    /// <summary>Ham piksel tampon pointer'i (32 bpp BGR(X), bitisik).</summary>
    public IntPtr Bits => _dib != IntPtr.Zero ? _bits : IntPtr.Zero;

    /// <summary>
    /// Yakalama Bitmap'i - DIB tamponu uzerine kurulu, sifir-kopya.
    /// </summary>
    public Drawing.Bitmap Bitmap => _bitmap
        ?? throw new InvalidOperationException("Yakalama hazir degil.");

    /// <summary>
    /// Hedef monitor: -1 = tum monitorlerin sanal ekrani, 0..N-1 tek monitor.
    /// <see cref="SetTarget"/> ile degisir (kaynaklar birakilip yeniden kurulur).
    /// </summary>
    public int Target { get; private set; } = AllMonitors;

    /// <summary>
    /// Yakalayiciyi <paramref name="target"/> hedefine gore kurar.
    /// Bulunamayan bir monitor indeksi birincil monitore duser.
    /// </summary>
    public ScreenCapturer(int target = AllMonitors)
    {
        // Set before Rebuild because TargetBounds reads it; Rebuild may throw on GDI failure.
        Target = target;
        Rebuild();
    }

    /// <summary>
    /// Paylasim hedefini degistirir. Ayni hedef verilirse hicbir sey yapmaz;
    /// farkli hedefte GDI/DIB/Bitmap kaynaklari birakilip yeniden kurulur, bu
    /// yuzden <see cref="Bounds"/> / <see cref="Stride"/> / <see cref="Bits"/>
    /// / <see cref="Bitmap"/> yeniden okunmalidir.
    /// </summary>
    public void SetTarget(int target)
    {
        // An equal target is ignored even if that monitor's resolution has changed; use
        // RefreshIfResolutionChanged for that.
        if (target == Target) return;
        Target = target;
        Rebuild();
    }

    /// <summary>
    /// Hedefin guncel sinirlarini mevcut sinirlarla karsilastirir; degismisse
    /// kaynaklari yeniden kurar.
    /// </summary>
    /// <returns>
    /// Sinirlar ayni kaldiysa <c>false</c>, yeniden kurulduysa <c>true</c>.
    /// </returns>
    public bool RefreshIfResolutionChanged()
    {
        // Position counts as well as size, so moving a monitor also triggers a rebuild.
        if (TargetBounds(Target) == Bounds) return false;
        Rebuild();
        return true;
    }

    /// <summary>
    /// Hedefin sinirlarini hesaplar. Negatif hedef ya da hic monitor
    /// bulunamamasi sanal ekrani, bilinmeyen bir indeks birincil monitoru verir.
    /// </summary>
    private static Drawing.Rectangle TargetBounds(int target)
    {
        if (target < 0)
            return GetVirtualScreen();

        var monitors = Monitors.All();
        if (monitors.Count == 0)
            return GetVirtualScreen();

        // Matches on Monitor.Index, not list position.
        foreach (var m in monitors)
            if (m.Index == target) return m.Bounds;

        // Hedef monitor bulunamazsa birincil monitore dus.
        return monitors[Monitors.PrimaryIndex(monitors)].Bounds;
    }

    private static Drawing.Rectangle GetVirtualScreen()
    {
        var x = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        var y = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        var w = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
        var h = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);

        // Sanal ekran olculeri gecersizse birincil ekran olculerine dus.
        if (w <= 0 || h <= 0)
        {
            w = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN);
            h = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN);
            x = 0;
            y = 0;
        }

        return new Drawing.Rectangle(x, y, w, h);
    }

    /// <summary>Hedef sinirlari + kaynaklari kur; tampon bitisiktir (stride == genislik * 4).</summary>
    private void Rebuild()
    {
        // Releasing first means handles left by a Rebuild that threw are freed here or in Dispose.
        ReleaseBuffers();

        Bounds = TargetBounds(Target);
        // Satirlar arasinda dolgu yok: stride tam genislik * 4.
        Stride = Bounds.Width * 4;

        _screenDc = NativeMethods.GetDC(IntPtr.Zero);
        if (_screenDc == IntPtr.Zero)
            throw new InvalidOperationException("Ekran baglami alinamadi.");

        _memDc = NativeMethods.CreateCompatibleDC(_screenDc);
        if (_memDc == IntPtr.Zero)
            throw new InvalidOperationException("Bellek baglami olusturulamadi.");

        var bmi = new NativeMethods.BITMAPINFO();
        bmi.bmiHeader.biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>();
        bmi.bmiHeader.biWidth = Bounds.Width;
        // Top-down rows put row 0 at the top, matching the positive-stride Bitmap built over the
        // same memory.
        bmi.bmiHeader.biHeight = -Bounds.Height; // negatif yukseklik = ustten asagi satir sirasi
        bmi.bmiHeader.biPlanes = 1;
        bmi.bmiHeader.biBitCount = 32;
        bmi.bmiHeader.biCompression = NativeMethods.BI_RGB;

        _dib = NativeMethods.CreateDIBSection(_screenDc, ref bmi, NativeMethods.DIB_RGB_COLORS,
            out _bits, IntPtr.Zero, 0);
        if (_dib == IntPtr.Zero)
            throw new InvalidOperationException("Goruntu tamponu olusturulamadi.");

        _oldBitmap = NativeMethods.SelectObject(_memDc, _dib);

        // Rows are 32 bpp, so DWORD alignment adds no padding: 1920 pixels wide gives a 7680-byte
        // stride.
        _bitmap = new Drawing.Bitmap(Bounds.Width, Bounds.Height, Stride,
            DrawingImaging.PixelFormat.Format32bppRgb, _bits);
    }

    /// <summary>
    /// Hedef alani tampona kopyalar; istenirse imleci de cizer. Basarisizlikta
    /// kaynaklari yeniden kurmayi dener ve <c>false</c> doner.
    /// </summary>
    public bool Capture(bool drawCursor)
    {
        if (_disposed) return false;
        if (_memDc == IntPtr.Zero || _screenDc == IntPtr.Zero || _bitmap == null) return false;

        // CAPTUREBLT also copies layered windows.
        var ok = NativeMethods.BitBlt(_memDc, 0, 0, Bounds.Width, Bounds.Height,
            _screenDc, Bounds.X, Bounds.Y, NativeMethods.SRCCOPY | NativeMethods.CAPTUREBLT);

        // If the rebuild fails too, it leaves no bitmap, whichever step threw, and later calls
        // return false at the check above.
        if (!ok)
        {
            // Kaynaklari yeniden kur; bu kare atlanir, sonraki denemede tekrar yakalanir.
            try { Rebuild(); }
            catch { }
            return false;
        }

        if (drawCursor) DrawCursor();
        return true;
    }

    private void DrawCursor()
    {
        // GetCursorInfo fails unless cbSize is set.
        var ci = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        if (!NativeMethods.GetCursorInfo(ref ci)) return;
        if ((ci.flags & NativeMethods.CURSOR_SHOWING) == 0 || ci.hCursor == IntPtr.Zero) return;

        // Sistem imlecinin tutamacina dokunmamak icin kopyasi uzerinde calis.
        var copy = NativeMethods.CopyIcon(ci.hCursor);
        if (copy == IntPtr.Zero) return;
        try
        {
            // GetIconInfo creates mask and color bitmaps that the caller must delete.
            if (!NativeMethods.GetIconInfo(copy, out var info)) return;
            try
            {
                // Ekran koordinatlarini yakalanan alanin koordinatlarina cevir.
                var x = ci.ptScreenPos.x - info.xHotspot - Bounds.X;
                // Example: pointer at (500, 300), hotspot (0, 0), Bounds.X = -1920 gives x = 2420
                // in the buffer.
                var y = ci.ptScreenPos.y - info.yHotspot - Bounds.Y;
                NativeMethods.DrawIconEx(_memDc, x, y, copy, 0, 0, 0,
                    IntPtr.Zero, NativeMethods.DI_NORMAL);
            }
            finally
            {
                if (info.hbmMask != IntPtr.Zero) NativeMethods.DeleteObject(info.hbmMask);
                if (info.hbmColor != IntPtr.Zero) NativeMethods.DeleteObject(info.hbmColor);
            }
        }
        finally
        {
            NativeMethods.DestroyIcon(copy);
        }
    }

    private void ReleaseBuffers()
    {
        // The Bitmap wraps the DIB memory, so it is disposed before the DIB is deleted.
        try { _bitmap?.Dispose(); } catch { }
        _bitmap = null;

        // Restoring the stock bitmap comes first because a DIB still selected into a DC cannot be
        // deleted.
        if (_memDc != IntPtr.Zero && _oldBitmap != IntPtr.Zero)
        {
            NativeMethods.SelectObject(_memDc, _oldBitmap);
            _oldBitmap = IntPtr.Zero;
        }
        if (_dib != IntPtr.Zero)
        {
            NativeMethods.DeleteObject(_dib);
            _dib = IntPtr.Zero;
        }
        if (_memDc != IntPtr.Zero)
        {
            NativeMethods.DeleteDC(_memDc);
            _memDc = IntPtr.Zero;
        }
        if (_screenDc != IntPtr.Zero)
        {
            NativeMethods.ReleaseDC(IntPtr.Zero, _screenDc);
            _screenDc = IntPtr.Zero;
        }
        // Bits already reads as zero once _dib is zero; this keeps the field consistent too.
        _bits = IntPtr.Zero;
    }

    public void Dispose()
    {
        // Repeated calls are no-ops.
        if (_disposed) return;
        _disposed = true;
        ReleaseBuffers();
    }
}
