/*
 * Holds the viewer's copy of the remote screen as a GDI+ bitmap: incoming JPEG regions are drawn
 * into it and the UI paints from it. Every member takes SyncRoot, so decoding into the bitmap and
 * painting it never overlap. DrawJpeg and Render do nothing until Reset has run, and Dispose
 * returns the surface to that empty state. ViewerClientGdi exposes Render and CloneScreen on a
 * ViewerClient whose Surface is this type.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Session;

public sealed class GdiScreenSurface : IScreenSurface, IDisposable
{
    public object SyncRoot { get; } = new();
    private Bitmap? _screen;
    private Graphics? _screenGraphics;

    public Size Size
    {
        get { lock (SyncRoot) return _screen is null ? Size.Empty : _screen.Size; }
    }

    public void Reset(int width, int height)
    {
        lock (SyncRoot)
        {
            _screenGraphics?.Dispose();
            _screen?.Dispose();
            // Reset replaces any previous buffer. SourceCopy below makes each decoded JPEG
            // overwrite the pixels under it rather than blend with them.
            _screen = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            _screenGraphics = Graphics.FromImage(_screen);
            _screenGraphics.CompositingMode = CompositingMode.SourceCopy;
            _screenGraphics.Clear(Color.Black);
        }
    }

    public void DrawJpeg(byte[] data, Rectangle destination)
    {
        lock (SyncRoot)
        {
            if (_screenGraphics is null) return;
            JpegCodec.DrawInto(data, 0, data.Length, _screenGraphics, destination);
        }
    }

    public void Render(Graphics graphics, Rectangle destination, bool smooth)
    {
        lock (SyncRoot)
        {
            if (_screen is null) return;
            // At 1:1 size, nearest-neighbour is used even when smooth is set, since no resampling
            // is needed.
            if (destination.Width == _screen.Width && destination.Height == _screen.Height)
            {
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                graphics.DrawImage(_screen, destination, 0, 0, _screen.Width, _screen.Height, GraphicsUnit.Pixel);
                return;
            }
            graphics.InterpolationMode = smooth ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(_screen, destination, 0, 0, _screen.Width, _screen.Height, GraphicsUnit.Pixel);
        }
    }

    public Bitmap? CloneScreen()
    {
        // The copy is independent and taken under the lock, so the caller can use it while frames
        // keep arriving and must dispose it.
        lock (SyncRoot)
            return _screen is null ? null : new Bitmap(_screen);
    }

    public void Dispose()
    {
        lock (SyncRoot)
        {
            _screenGraphics?.Dispose();
            _screen?.Dispose();
            _screenGraphics = null;
            _screen = null;
        }
    }
}

public static class ViewerClientGdi
{
    public static void Render(this ViewerClient client, Graphics graphics, Rectangle destination, bool smooth)
        => Gdi(client).Render(graphics, destination, smooth);

    public static Bitmap? CloneScreen(this ViewerClient client)
        => Gdi(client).CloneScreen();

    /// <summary>
    /// Throws when Surface is null or is another IScreenSurface type.
    /// </summary>
    private static GdiScreenSurface Gdi(ViewerClient client)
        => client.Surface as GdiScreenSurface ?? throw new InvalidOperationException("Masaustu oturumu GdiScreenSurface ile kurulmali.");
}
