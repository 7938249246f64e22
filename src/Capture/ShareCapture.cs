/*
 * Renders a monitor or a top-level window into a fixed-size, top-down 32-bit DIB canvas and copies
 * the pixels out on request. The constructor resolves the target's screen rectangle, sizes the
 * canvas with CanvasSize and creates the screen and canvas contexts. Each Capture resolves the
 * rectangle again, fills a source DIB that is recreated whenever the target's size changes, draws
 * the cursor, fits the shadow-free area into the canvas and copies the bits. Static helpers list
 * monitors and windows and build thumbnails through a short-lived instance. They also fetch icons,
 * restore minimized windows and set capture exclusion. Dispose releases every GDI handle once.
 */
using RemoteDesktop.Core;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Core.Capture;

/// <summary>
/// Bir hedefi (monitor/pencere) sabit boyutlu bir tuvale basar.
/// Pencere icerigi PrintWindow(PW_RENDERFULLCONTENT — Win8.1+) ile alinir;
/// bu basarisiz olursa pencerenin ekrandaki alani kopyalanir. Hedef kapanirsa
/// <see cref="Gone"/> isaretlenir. Tuval ham 32 bit BGRA'dir.
/// </summary>
public sealed class ShareCapture : IDisposable
{
    /// <summary>
    /// Default canvas bounds. Thumbnail passes its own smaller bounds.
    /// </summary>
    public const int MaxWidth = 1920, MaxHeight = 1080;
    private readonly ShareTarget _target;
    /// <summary>
    /// Taken from GetDC(0). Used both as the BitBlt source and as the reference for CreateDib, and
    /// released in Dispose.
    /// </summary>
    private nint _screenDc;
    /// <summary>
    /// Source DIB sized like the target. _sourceOld holds the bitmap that was selected before, so
    /// it can be put back before the DIB is deleted.
    /// </summary>
    private nint _sourceDc, _sourceDib, _sourceOld, _sourceBits;
    private Size _sourceSize;
    /// <summary>
    /// Canvas DIB of Width by Height. Its bits are read directly by Capture.
    /// </summary>
    private nint _canvasDc, _canvasDib, _canvasOld, _canvasBits;
    private bool _disposed;

    public int Width { get; }
    public int Height { get; }

    /// <summary>Hedef kapandi (pencere yok ya da monitor sokuldu).</summary>
    public bool Gone { get; private set; }

    /// <summary>
    /// The canvas size is fixed here from the target's size at construction and does not follow
    /// later resizes. Those are fitted inside it instead.
    /// </summary>
    public ShareCapture(ShareTarget target, int maxWidth = MaxWidth, int maxHeight = MaxHeight)
    {
        _target = target;
        var source = SourceRect() ?? throw new InvalidOperationException(
            "Paylasilacak pencere ya da ekran bulunamadi.");
        (Width, Height) = CanvasSize(source.Size, maxWidth, maxHeight);
        _screenDc = NativeMethods.GetDC(0);
        if (_screenDc == 0) throw new InvalidOperationException("Ekran baglami alinamadi.");
        (_canvasDc, _canvasDib, _canvasOld, _canvasBits) = CreateDib(Width, Height);
        // A window target gets one capture now, so the source buffer already holds an image. A
        // monitor waits for the first Capture call.
        if (target is ShareTarget.Window)
            CaptureSource(source, out _); // kaynak tamponunu ilk goruntuyle hazirla
    }

    /// <summary>Kaynagi sinirlar icine oranli sigdiran (buyutmeyen), cift sayili tuval olcusu.</summary>
    public static (int Width, int Height) CanvasSize(Size source, int maxWidth, int maxHeight)
    {
        // Math.Max(1, …) keeps a zero-sized source from dividing by zero.
        double fit = Math.Min(maxWidth / (double)Math.Max(1, source.Width), maxHeight / (double)Math.Max(1, source.Height));
        // Capping the scale at 1 means small sources are never enlarged.
        double scale = Math.Min(1, fit);
        // The & ~1 clears the lowest bit to get an even size, with at least 2. For example,
        // 2560x1440 within 1920x1080 scales by 0.75 to 1920x1080, while 1001x701 keeps scale 1 and
        // becomes 1000x700.
        int w = Math.Max(2, (int)(source.Width * scale) & ~1);
        int h = Math.Max(2, (int)(source.Height * scale) & ~1);
        return (w, h);
    }

    /// <summary>
    /// Hedefi tuvale basar ve tuvali <paramref name="bgra"/> icine kopyalar.
    /// Hedef kapandiysa <see cref="Gone"/> isaretlenir ve false doner.
    /// </summary>
    public bool Capture(byte[] bgra)
    {
        if (_disposed) return false;
        // Once set, Gone is never cleared, so every later call returns false at once.
        if (Gone) return false;
        if (SourceRect() is not { } source) { Gone = true; return false; } // pencere yok/ekrandan sokuldu
        // A minimized window returns false without setting Gone, so capture resumes after it is
        // restored.
        if (_target is ShareTarget.Window w && IsIconic(w.Handle)) return false; // simge durumu: kare alinmaz
        if (!CaptureSource(source, out var crop)) return false;

        // Kirpilmis (golgesiz) alan tuvale oranli sigdirilir, bosluk siyahla dolar.
        double fit = Math.Min(Width / (double)crop.Width, Height / (double)crop.Height);
        // For example, a 1900x1000 crop on a 1920x1080 canvas gives fit ≈ 1.0105, w2 = 1920, h2 =
        // 1011, dx = 0 and dy = 34. The bands are filled with black and the image is stretched.
        int w2 = Math.Max(1, (int)Math.Round(crop.Width * fit)), h2 = Math.Max(1, (int)Math.Round(crop.Height * fit));
        int dx = (Width - w2) / 2, dy = (Height - h2) / 2;
        if (w2 != Width || h2 != Height) // oranli/kirpilmis gorunumde kenarlar siyah, eski tuval kalintisi kalmaz
            PatBlt(_canvasDc, 0, 0, Width, Height, BLACKNESS);
        // A plain copy is used only when the fitted size equals the crop, for example a monitor
        // whose canvas already matches its size.
        if (w2 == crop.Width && h2 == crop.Height)
            NativeMethods.BitBlt(_canvasDc, dx, dy, w2, h2, _sourceDc, crop.X, crop.Y, SRCCOPY);
        else
        {
            SetStretchBltMode(_canvasDc, HALFTONE); // olceklemede bozulmayi azalt
            SetBrushOrgEx(_canvasDc, 0, 0, 0);
            StretchBlt(_canvasDc, dx, dy, w2, h2, _sourceDc, crop.X, crop.Y, crop.Width, crop.Height, SRCCOPY);
        }
        // Makes sure GDI drawing has finished before the DIB memory is read directly.
        GdiFlush();
        // bgra must hold at least Width*Height*4 bytes. Rows are top-down with no padding, since
        // 32-bit rows are already aligned.
        Marshal.Copy(_canvasBits, bgra, 0, Width * Height * 4);
        return true;
    }

    // ---- Kaynak yakalama ----------------------------------------------------

    private Rectangle? SourceRect() => _target switch
    {
        ShareTarget.Monitor m => Monitors.All().Where(x => x.Index == m.Index)
            .Select(x => (Rectangle?)x.Bounds).FirstOrDefault(),
        ShareTarget.Window w when IsWindow(w.Handle)
            && GetWindowRect(w.Handle, out var r)
            => Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom),
        _ => null,
    };

    /// <summary>
    /// Hedefi kaynak tamponuna alir ve imleci ustune cizer. Pencerede
    /// <paramref name="crop"/> DWM genisletilmis cerceve siniridir (golgesiz);
    /// monitorde crop=tamami.
    /// </summary>
    private bool CaptureSource(Rectangle source, out Rectangle crop)
    {
        // Returns false with an empty crop if the rectangle is empty or both copy methods fail.
        crop = Rectangle.Empty;
        if (source.Width <= 0 || source.Height <= 0) return false;
        // The source DIB is rebuilt only when the size changes, for example after a window is
        // resized. Otherwise it is reused.
        if (_sourceSize != source.Size)
        {
            ReleaseSource();
            (_sourceDc, _sourceDib, _sourceOld, _sourceBits) = CreateDib(source.Width, source.Height);
            _sourceSize = source.Size;
        }
        if (_target is ShareTarget.Window w)
        {
            // PrintWindow is tried first. If it fails, the copy takes whatever is shown on screen
            // in the window's rectangle.
            if (!PrintWindow(w.Handle, _sourceDc, PW_RENDERFULLCONTENT)
                && !NativeMethods.BitBlt(_sourceDc, 0, 0, source.Width, source.Height, _screenDc,
                    source.X, source.Y, SRCCOPY | CAPTUREBLT))
                return false;
            crop = new Rectangle(Point.Empty, source.Size);
            // A zero return (S_OK) gives the frame bounds without the shadow that GetWindowRect
            // includes. If the call fails or the intersection is empty, the crop stays the whole
            // source.
            if (DwmGetWindowAttribute(w.Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT ext,
                    Marshal.SizeOf<RECT>()) == 0)
            {
                // The bounds are clipped to the source and made relative to its top-left corner.
                var outer = Rectangle.FromLTRB(ext.Left, ext.Top, ext.Right, ext.Bottom);
                outer.Intersect(source);
                if (outer.Width > 0 && outer.Height > 0)
                    crop = new Rectangle(outer.X - source.X, outer.Y - source.Y, outer.Width, outer.Height);
            }
            // The cursor is drawn into the source before scaling, so it is scaled together with
            // the image.
            DrawCursor(_sourceDc, source);
            return true;
        }
        if (!NativeMethods.BitBlt(_sourceDc, 0, 0, source.Width, source.Height, _screenDc,
                source.X, source.Y, SRCCOPY | CAPTUREBLT))
            return false;
        crop = new Rectangle(Point.Empty, source.Size);
        DrawCursor(_sourceDc, source);
        return true;
    }

    private static void DrawCursor(nint dc, Rectangle source)
    {
        var ci = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        // Nothing is drawn if the cursor is hidden, has no handle, or lies outside the captured
        // rectangle.
        if (!NativeMethods.GetCursorInfo(ref ci) || (ci.flags & NativeMethods.CURSOR_SHOWING) == 0
            || ci.hCursor == 0 || !source.Contains(ci.ptScreenPos.x, ci.ptScreenPos.y)) return;
        // Works on a copy of the cursor, which is destroyed in the outer finally.
        nint icon = NativeMethods.CopyIcon(ci.hCursor);
        if (icon == 0) return;
        try
        {
            // GetIconInfo creates mask and color bitmaps that the caller has to delete, which the
            // inner finally does.
            if (!NativeMethods.GetIconInfo(icon, out var ii)) return;
            try
            {
                // Converts to source-relative coordinates. A cursor at (500,300) with hotspot
                // (0,0) and source origin (400,200) is drawn at (100,100). Zero width and height
                // use the icon's default size.
                NativeMethods.DrawIconEx(dc, ci.ptScreenPos.x - ii.xHotspot - source.X,
                    ci.ptScreenPos.y - ii.yHotspot - source.Y, icon, 0, 0, 0, 0, NativeMethods.DI_NORMAL);
            }
            finally
            {
                if (ii.hbmMask != 0) NativeMethods.DeleteObject(ii.hbmMask);
                if (ii.hbmColor != 0) NativeMethods.DeleteObject(ii.hbmColor);
            }
        }
        finally { NativeMethods.DestroyIcon(icon); }
    }

    // ---- GDI yardimcilari ---------------------------------------------------

    private (nint dc, nint dib, nint old, nint bits) CreateDib(int width, int height)
    {
        // Returns the context, the DIB, the bitmap that was selected before, and a pointer to the
        // pixel memory.
        nint dc = NativeMethods.CreateCompatibleDC(_screenDc);
        if (dc == 0) throw new InvalidOperationException("Bellek baglami olusturulamadi.");
        var info = new NativeMethods.BITMAPINFO();
        info.bmiHeader.biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>();
        info.bmiHeader.biWidth = width;
        info.bmiHeader.biHeight = -height; // ust-asagi satir duzeni
        info.bmiHeader.biPlanes = 1;
        info.bmiHeader.biBitCount = 32;
        // Usage 0 selects RGB colors. bits points at memory that Capture reads directly.
        nint dib = NativeMethods.CreateDIBSection(_screenDc, ref info, 0, out var bits, 0, 0);
        // If the DIB cannot be created, the memory context is deleted before throwing, so nothing
        // is left behind.
        if (dib == 0) { NativeMethods.DeleteDC(dc); throw new InvalidOperationException("Goruntu tamponu olusturulamadi."); }
        return (dc, dib, NativeMethods.SelectObject(dc, dib), bits);
    }

    /// <summary>
    /// Puts the old bitmap back before deleting the DIB, because GDI will not delete a bitmap that
    /// is still selected. Zeroing the handles makes a second call do nothing.
    /// </summary>
    private static void Release(ref nint dc, ref nint dib, ref nint old)
    {
        if (dc != 0 && old != 0) NativeMethods.SelectObject(dc, old);
        if (dib != 0) NativeMethods.DeleteObject(dib);
        if (dc != 0) NativeMethods.DeleteDC(dc);
        dc = dib = old = 0;
    }

    /// <summary>
    /// Clearing _sourceSize makes the next CaptureSource allocate a new source DIB.
    /// </summary>
    private void ReleaseSource()
    {
        Release(ref _sourceDc, ref _sourceDib, ref _sourceOld);
        _sourceBits = 0;
        _sourceSize = Size.Empty;
    }

    /// <summary>
    /// The _disposed flag makes this run only once, and Capture returns false afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReleaseSource();
        Release(ref _canvasDc, ref _canvasDib, ref _canvasOld);
        if (_screenDc != 0)
        {
            NativeMethods.ReleaseDC(0, _screenDc);
        }
        _screenDc = 0;
    }

    // ---- Hedef listeleme & onizleme ----------------------------------------

    /// <summary>Bagli monitorler (ana olan once, sol->sag), etiketli.</summary>
    public static List<ShareTarget.Monitor> MonitorTargets(Func<int, Rectangle, string> label)
        => Monitors.All()
            .OrderByDescending(m => m.Primary).ThenBy(m => m.Bounds.X)
            .Select((m, i) => new ShareTarget.Monitor(m.Index, m.Bounds, label(i + 1, m.Bounds)))
            .ToList();

    /// <summary>
    /// Paylasilabilir ust duzey pencereler: gorunur, sahipsiz, arac penceresi
    /// olmayan, gizlenmemis, basligi bos olmayan ve bu surece ait olmayanlar.
    /// </summary>
    public static List<ShareTarget.Window> WindowTargets()
    {
        // Each filter returns true, which skips the window but keeps EnumWindows going.
        var result = new List<ShareTarget.Window>();
        uint self = (uint)Environment.ProcessId;
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;
            // Owned windows such as dialogs are skipped.
            if (GetWindow(hwnd, GW_OWNER) != 0) return true;
            if ((GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0) return true;
            // Windows that DWM reports as cloaked are skipped even if they count as visible. The
            // check applies only when the call succeeds.
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return true;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == self) return true;                       // kendi pencerelerimiz listelenmez
            int len = GetWindowTextLength(hwnd);
            if (len == 0) return true;                          // basliksiz pencereler atlanir
            // One extra character of room for the terminating null.
            var sb = new StringBuilder(len + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            if (string.IsNullOrWhiteSpace(sb.ToString())) return true; // yalniz bosluktan olusan basliklar bos sayilir
            result.Add(new ShareTarget.Window(hwnd, sb.ToString()));
            return true;
        }, 0);
        return result;
    }

    /// <summary>Hedefin kücültülmüş önizlemesi (liste/küçük resim için, dispose edilmesi cagiranin işi).</summary>
    public static Bitmap? Thumbnail(ShareTarget target, int width, int height)
    {
        // Any failure, including a target that cannot be found, returns null instead of throwing.
        try
        {
            // The requested size serves as the bounds, so the thumbnail keeps the target's aspect
            // ratio and may be smaller.
            using var cap = new ShareCapture(target, width, height);
            var bgra = new byte[cap.Width * cap.Height * 4];
            if (!cap.Capture(bgra)) return null; // hedef kapaliysa onizleme de yok
            // The 32bppRgb format ignores the fourth byte, so alpha values do not matter.
            var bmp = new Bitmap(cap.Width, cap.Height, PixelFormat.Format32bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, cap.Width, cap.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Copied row by row because the bitmap's Stride may differ from Width*4.
                for (int y = 0; y < cap.Height; y++)
                    Marshal.Copy(bgra, y * cap.Width * 4, data.Scan0 + y * data.Stride, cap.Width * 4);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>Hedef simge durumunda bir pencere mi.</summary>
    public static bool IsMinimized(ShareTarget target)
        => target is ShareTarget.Window w && IsIconic(w.Handle);

    /// <summary>Pencerenin buyuk simgesi (yoksa sinif simgesi), bitmap olarak.</summary>
    public static Bitmap? WindowIcon(ShareTarget target)
    {
        if (target is not ShareTarget.Window w) return null;
        nint icon = 0;
        // Times out after 200 ms and aborts if the window is hung, so the caller is not blocked. A
        // nonzero return means the message was answered.
        if (SendMessageTimeout(w.Handle, WM_GETICON, ICON_BIG,
                0, SMTO_ABORTIFHUNG, 200, out nint big) != 0)
            icon = big;
        // Falls back to the window class icon when the window returns none.
        if (icon == 0) icon = GetClassLongPtr(w.Handle, GCLP_HICON);
        if (icon == 0) return null;
        try { using var ico = Icon.FromHandle(icon); return ico.ToBitmap(); } // kopya bitmap; handle pencereye aittir
        catch { return null; }
    }

    /// <summary>Simge durumundaki pencereyi geri yukler.</summary>
    public static void Restore(ShareTarget target)
    {
        // Only a minimized window is restored. Others are left as they are.
        if (target is ShareTarget.Window w && IsIconic(w.Handle))
            ShowWindow(w.Handle, SW_RESTORE);
    }

    /// <summary>
    /// Pencereyi ekran yakalamalarindan dislar (<paramref name="exclude"/> true)
    /// ya da yeniden gorunur kilar.
    /// </summary>
    public static bool ExcludeFromCapture(nint hwnd, bool exclude)
        => SetWindowDisplayAffinity(hwnd, exclude ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);

    // ---- P/Invoke -----------------------------------------------------------

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Field order has to match the Win32 RECT layout for marshaling.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeout(nint hwnd, int message, nint wParam, nint lParam,
        uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern nint GetClassLongPtr(nint hwnd, int index);

    /// <summary>
    /// Overload for attributes that return a rectangle, used for the extended frame bounds.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    /// <summary>
    /// Overload for attributes that return an int, used for the cloaked state.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(nint dest, int x, int y, int w, int h,
        nint src, int sx, int sy, int sw, int sh, uint rop);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    private static extern bool PatBlt(nint hdc, int x, int y, int w, int h, uint rop);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    private const uint PW_RENDERFULLCONTENT = 0x00000002;  // Win8.1+ tam pencere icerigi
    private const int HALFTONE = 4;         // SetStretchBltMode
    private const uint BLACKNESS = 0x00000042; // PatBlt — tuvali siyahla doldurur
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;
    private const uint GW_OWNER = 4;
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Declared as long so it can be masked against the 64-bit extended style value.
    /// </summary>
    private const long WS_EX_TOOLWINDOW = 0x80L;
    private const int SW_RESTORE = 9;
    private const uint WDA_NONE = 0x00000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    private const int DWMWA_CLOAKED = 14;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int WM_GETICON = 0x007F;
    private const int ICON_BIG = 1;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int GCLP_HICON = -14;

}
