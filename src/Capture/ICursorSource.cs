namespace RemoteDesktop.Core.Capture;

/// <summary>
/// A null result means no change, so callers keep the last shape.
/// </summary>
public interface ICursorSource : IDisposable
{
    /// <summary>Kürsör şekli değiştiyse yeni şekli döndürür; aksi halde null.</summary>
    CursorShape? PollChanged();
}
