using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Почтовый ящик с последним кадром экрана для фонового отправщика: хранится только самый
/// свежий кадр, более старые перезаписываются. Байты ящика под локом — чужих ссылок не
/// держит; destination отправщика пересоздается только при смене размера.
/// </summary>
public sealed class FrameMailbox
{
    private readonly object _gate = new();

    // Буфер под локом — не ссылка наружу: Publish и Take копируют байты под тем же локом,
    // а буфер пересоздаётся только при смене размера.
    private byte[]? _bgra;
    private int _width;
    private int _height;
    private IReadOnlyList<ScreenRect> _dirty = [];
    private IReadOnlyList<ScreenMove> _moves = [];
    private bool _reset;
    private bool _ready;
    private bool _closed;

    public void Publish(CapturedFrame frame, bool reset)
    {
        lock (_gate)
        {
            if (_closed) return;
            var size = frame.Bgra.Length;
            if (_bgra == null || _bgra.Length != size)
                _bgra = new byte[size];
            // The caller's pixels are copied, so the capturer can reuse its own buffer as soon as
            // Publish returns.
            Buffer.BlockCopy(frame.Bgra, 0, _bgra, 0, size);
            _width = frame.Width;
            _height = frame.Height;
            // Dirty and move lists are kept by reference, not copied; a newer frame replaces them
            // even if the older one was never taken.
            _dirty = frame.Dirty;
            _moves = frame.Moves;
            // Reset is OR-ed so a reset request is not lost when a later frame without reset
            // overwrites an unsent one.
            _reset |= reset;
            _ready = true;
            Monitor.Pulse(_gate);
        }
    }

    /// <summary>Блокируется, пока кадра нет; после Close и без кадра возвращает null. Destination
    /// отдаётся владельцу цикла отправки, рост — только при смене размера.</summary>
    public CapturedFrame? Take(ref byte[]? dest, out bool reset)
    {
        lock (_gate)
        {
            while (!_ready && !_closed)
                Monitor.Wait(_gate);
            // Reached only after Close with no frame waiting; a frame published before Close is
            // still handed out.
            if (!_ready)
            {
                reset = false;
                return null;
            }
            var size = _bgra!.Length;
            if (dest == null || dest.Length != size)
                dest = new byte[size];
            Buffer.BlockCopy(_bgra, 0, dest, 0, size);
            reset = _reset;
            _reset = false;
            _ready = false;
            return new CapturedFrame(_width, _height, dest, _dirty, _moves);
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            Monitor.PulseAll(_gate);
        }
    }
}
