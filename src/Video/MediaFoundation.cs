/*
 * Starts Media Foundation once per process: the lock and _started flag make repeated or concurrent
 * Start calls run MFStartup only once.
 */
namespace RemoteDesktop.Core.Video;

internal static class MediaFoundation
{
    private static readonly object Gate = new();
    private static bool _started;

    public static void Start()
    {
        lock (Gate)
        {
            if (_started) return;
            MediaFoundationNative.MFStartup(MediaFoundationNative.MF_VERSION, MediaFoundationNative.MFSTARTUP_LITE);
            _started = true;
        }
    }
}
